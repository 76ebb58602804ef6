// Stand-in for the Genesys WDE SDK, not the real thing: only the host's members that the module calls,
// and plain classes that the example host and the tests create and drive by hand.
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Genesyslab.Desktop.Infrastructure
{
    public interface IModule
    {
        void Initialize();
    }
}

namespace Genesyslab.Desktop.Infrastructure.Events
{
    public class EventArgs<T> : EventArgs
    {
        public EventArgs(T value)
        {
            Value = value;
        }

        public T Value { get; }
    }
}

namespace Genesyslab.Desktop.Infrastructure.Commands
{
    public interface IChainOfCommand
    {
        void Execute(IDictionary<string, object> parameters);
    }

    public interface ICommandManager
    {
        IChainOfCommand GetChainOfCommandByName(string name);
    }

    /// <summary>Runs no softphone: each chain executed is told to Executed, with its parameters.</summary>
    public class CommandManager : ICommandManager
    {
        public event Action<string, IDictionary<string, object>> Executed;

        public IChainOfCommand GetChainOfCommandByName(string name) => new ChainOfCommand { Run = parameters => Executed?.Invoke(name, parameters) };

        private class ChainOfCommand : IChainOfCommand
        {
            public Action<IDictionary<string, object>> Run;

            public void Execute(IDictionary<string, object> parameters) => Run(parameters);
        }
    }
}

namespace Genesyslab.Desktop.Infrastructure.Configuration
{
    /// <summary>Answers whether the agent holds a task privilege.</summary>
    public interface IConfigManager
    {
        bool this[string task] { get; }
    }

    public class ConfigManager : IConfigManager
    {
        public readonly HashSet<string> Privileges = new HashSet<string>();

        public bool this[string task] => Privileges.Contains(task);
    }

    public class Options
    {
        public Options(IConfigManager configManager)
        {
            Task = configManager;
        }

        public IConfigManager Task { get; }
    }
}

namespace Genesyslab.Desktop.Infrastructure.ViewManager
{
    public interface IViewManager
    {
    }

    public interface IViewEventManager
    {
    }
}

namespace Genesyslab.Desktop.Modules.Windows.Event
{
    using Microsoft.Practices.Composite.Wpf.Events;

    public class LoginPreEvent : CompositeWpfEvent<object>
    {
    }

    public class LogoutPreEvent : CompositeWpfEvent<object>
    {
    }
}

namespace Genesyslab.Desktop.Modules.Core.Model.Interactions
{
    using Genesyslab.Desktop.Infrastructure.Events;

    public enum InteractionStateType
    {
        Ringing,
        Dialing,
        Connected,
        Held,
        Ended,
    }

    public interface IInteraction
    {
    }

    public interface IInteractionVoice : IInteraction
    {
        InteractionStateType State { get; }
        string PhoneNumber { get; }
    }

    public interface IInteractionManager
    {
        event EventHandler<EventArgs<IInteraction>> InteractionEvent;
    }

    public class InteractionVoice : IInteractionVoice
    {
        public InteractionStateType State { get; set; }
        public string PhoneNumber { get; set; }
    }

    public class InteractionManager : IInteractionManager
    {
        public event EventHandler<EventArgs<IInteraction>> InteractionEvent;

        /// <summary>Moves the call to the state and tells InteractionEvent, as the softphone would.</summary>
        public void SetState(InteractionVoice call, InteractionStateType state)
        {
            call.State = state;
            InteractionEvent?.Invoke(this, new EventArgs<IInteraction>(call));
        }
    }
}

namespace Genesyslab.Desktop.Modules.Core.Model.Agents
{
    public interface IMediaVoice : INotifyPropertyChanged
    {
        string Status { get; }
    }

    public interface IAgent
    {
        IMediaVoice FirstMediaVoice { get; }
        event EventHandler MediaCapacityChanged;
        event EventHandler LoggedOn;
    }

    public class MediaVoice : IMediaVoice
    {
        private string status = "Ready";

        public event PropertyChangedEventHandler PropertyChanged;

        public string Status
        {
            get => status;
            set
            {
                status = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Status)));
            }
        }
    }

    public class Agent : IAgent
    {
        public IMediaVoice FirstMediaVoice { get; } = new MediaVoice();
        public event EventHandler MediaCapacityChanged;
        public event EventHandler LoggedOn;

        public void ChangeMediaCapacity() => MediaCapacityChanged?.Invoke(this, EventArgs.Empty);

        public void LogOn() => LoggedOn?.Invoke(this, EventArgs.Empty);
    }
}

namespace Genesyslab.Desktop.Modules.SIPEndpointCommunication
{
    using Genesyslab.Desktop.Modules.Core.Model.Interactions;

    public class SIPEndpoint : INotifyPropertyChanged
    {
        private bool isMicrophoneMuted;

        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsMicrophoneMuted
        {
            get => isMicrophoneMuted;
            set
            {
                isMicrophoneMuted = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsMicrophoneMuted)));
            }
        }
    }

    public interface ISIPEndpointCommunication
    {
        SIPEndpoint FindSIPEndpoint(IInteraction interaction);
    }

    /// <summary>Gives each call its own endpoint, made when it is first asked for.</summary>
    public class SIPEndpointCommunication : ISIPEndpointCommunication
    {
        private readonly Dictionary<IInteraction, SIPEndpoint> endpoints = new Dictionary<IInteraction, SIPEndpoint>();

        public SIPEndpoint FindSIPEndpoint(IInteraction interaction)
        {
            if (!endpoints.ContainsKey(interaction))
            {
                endpoints[interaction] = new SIPEndpoint();
            }
            return endpoints[interaction];
        }
    }
}
