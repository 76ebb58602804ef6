// Stand-in for the logging, Unity and Composite Application Library types that WDE hands its modules;
// not the real libraries: only the members the module calls, and plain classes to create them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Genesyslab.Platform.Commons.Logging
{
    public interface ILogger
    {
        ILogger CreateChildLogger(string name);
        bool IsDebugEnabled { get; }
        void Debug(object message);
        void DebugFormat(string format, params object[] args);
        void Info(object message);
        void Error(object message);
        void Error(object message, Exception exception);
    }

    /// <summary>Writes each entry to the console, debug entries only when debug is enabled.</summary>
    public class ConsoleLogger : ILogger
    {
        private readonly string name;

        public ConsoleLogger(string name, bool isDebugEnabled)
        {
            this.name = name;
            IsDebugEnabled = isDebugEnabled;
        }

        public bool IsDebugEnabled { get; }

        public ILogger CreateChildLogger(string childName) => new ConsoleLogger(name + "." + childName, IsDebugEnabled);

        public void Debug(object message)
        {
            if (IsDebugEnabled)
            {
                Write("DEBUG", message);
            }
        }

        public void DebugFormat(string format, params object[] args) => Debug(string.Format(format, args));

        public void Info(object message) => Write("INFO", message);

        public void Error(object message) => Write("ERROR", message);

        public void Error(object message, Exception exception) => Write("ERROR", message + " " + exception.Message);

        private void Write(string level, object message) => Console.WriteLine(level + " " + name + ": " + message);
    }
}

namespace Microsoft.Practices.Unity
{
    public interface IUnityContainer
    {
        T Resolve<T>();
    }

    public class UnityContainer : IUnityContainer
    {
        private readonly Dictionary<Type, object> instances = new Dictionary<Type, object>();

        /// <summary>
        /// Unlike Unity, whose RegisterInstance returns the container and whose Resolve can build
        /// an unregistered concrete type, this stub's RegisterInstance returns nothing, and Resolve
        /// throws KeyNotFoundException for any type not registered.
        /// </summary>
        public void RegisterInstance<T>(T instance) => instances[typeof(T)] = instance;

        public T Resolve<T>() => (T)instances[typeof(T)];
    }
}

namespace Microsoft.Practices.Composite.Events
{
    public class SubscriptionToken
    {
    }

    public interface IEventAggregator
    {
        TEventType GetEvent<TEventType>() where TEventType : new();
    }

    /// <summary>Keeps one event object of each type.</summary>
    public class EventAggregator : IEventAggregator
    {
        private readonly Dictionary<Type, object> events = new Dictionary<Type, object>();

        public TEventType GetEvent<TEventType>() where TEventType : new()
        {
            if (!events.ContainsKey(typeof(TEventType)))
            {
                events[typeof(TEventType)] = new TEventType();
            }
            return (TEventType)events[typeof(TEventType)];
        }
    }
}

namespace Microsoft.Practices.Composite.Wpf.Events
{
    using Microsoft.Practices.Composite.Events;

    public enum ThreadOption
    {
        PublisherThread,
    }

    /// <summary>Publish runs each subscriber on the publishing thread, as PublisherThread asks.</summary>
    public class CompositeWpfEvent<TPayload>
    {
        private readonly Dictionary<SubscriptionToken, Action<TPayload>> subscribers = new Dictionary<SubscriptionToken, Action<TPayload>>();

        /// <summary>
        /// Both options are ignored here, and the action is always held by a strong reference; the
        /// Composite Application Library keeps only a weak reference when
        /// keepSubscriberReferenceAlive is false.
        /// </summary>
        public SubscriptionToken Subscribe(Action<TPayload> action, ThreadOption threadOption, bool keepSubscriberReferenceAlive)
        {
            SubscriptionToken token = new SubscriptionToken();
            subscribers[token] = action;
            return token;
        }

        public void Unsubscribe(SubscriptionToken token) => subscribers.Remove(token);

        public void Publish(TPayload payload)
        {
            foreach (Action<TPayload> action in subscribers.Values.ToList())
            {
                action(payload);
            }
        }
    }
}
