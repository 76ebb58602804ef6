/*
 * Plugs the headset call-control feature into the desktop's module system. Initialize creates the
 * shared options and manager instances and then subscribes to the login and logout pre-events.
 * Login registers the manager's interaction and agent handlers and starts its client connection.
 * Logout unsubscribes both events and, under the same privilege check, unregisters handlers and
 * stops the connection. The instances are created before subscribing because the handlers read
 * them, and once logout has run neither handler fires again for this module instance.
 */
using System;
using System.Diagnostics;

using Genesyslab.Desktop.Infrastructure;
using Genesyslab.Desktop.Infrastructure.Commands;
using Genesyslab.Desktop.Infrastructure.Configuration;
using Genesyslab.Desktop.Infrastructure.Events;
using Genesyslab.Desktop.Infrastructure.ViewManager;
using Genesyslab.Desktop.Modules.Windows.Event;
using Genesyslab.Desktop.Modules.Core.Model.Interactions;
using Genesyslab.Desktop.Modules.Core.Model.Agents;

using Microsoft.Practices.Unity;
using Microsoft.Practices.Composite.Events;
using Microsoft.Practices.Composite.Wpf.Events;

using Genesyslab.Platform.Commons.Logging;

namespace Genesyslab.Desktop.Modules.PeltezaCallControl
{
    public class PeltezaCallControlModule : IModule
    {
        private const string ModuleName = "HeadsetABC";

        private readonly IUnityContainer container;
        private readonly IViewManager viewManager;
        private readonly IViewEventManager viewEventManager;
        private readonly ICommandManager commandManager;
        private readonly IConfigManager configManager;
        private readonly IInteractionManager interactionManager;
        private readonly IEventAggregator eventAggregator;
        private readonly IAgent agent;
        private readonly ILogger log;

        /// <summary>
        /// Kept so the logout handler can remove both subscriptions.
        /// </summary>
        private SubscriptionToken subscriptionTokenLoginEvent;
        private SubscriptionToken subscriptionTokenLogoutEvent;

        public PeltezaCallControlModule(IUnityContainer container, IViewManager viewManager,
            IViewEventManager viewEventManager, ICommandManager commandManager,
            IConfigManager configManager, IInteractionManager interactionManager,
          IEventAggregator eventAggregator, IAgent agent, ILogger log)
        {
            this.container = container;
            this.viewManager = viewManager;
            this.viewEventManager = viewEventManager;
            this.commandManager = commandManager;
            this.configManager = configManager;
            this.interactionManager = interactionManager;
            this.eventAggregator = eventAggregator;
            this.agent = agent;
            // The child logger gives this module's entries their own category. The IsDebugEnabled
            // check below still reads the parent logger passed in.
            this.log = log.CreateChildLogger("PeltezaCallControlModule");
            if (log.IsDebugEnabled)
            {
                this.log.Debug("FenlanixGenesysPlugin: PeltezaCallControlModule()");
            }
        }

        public void Initialize()
        {
            if (log.IsDebugEnabled)
            {
                log.Debug("FenlanixGenesysPlugin: Initialize");
            }

            // Both singletons are created before the subscriptions because the handlers read
            // PeltezaCallControlOptions.Default and PeltezaCallControlManager.Default. Here log is
            // the child logger field, which the manager also receives.
            PeltezaCallControlOptions.CreateInstance(configManager);
            PeltezaCallControlManager.CreateInstance(container,
                                         commandManager, interactionManager, agent, log);

            // Handlers run on the publishing thread, and keepSubscriberReferenceAlive is true, so
            // the aggregator holds strong references to this module until Unsubscribe.
            subscriptionTokenLoginEvent = eventAggregator.GetEvent<LoginPreEvent>().Subscribe(LoginEventHandler, ThreadOption.PublisherThread, true);
            subscriptionTokenLogoutEvent = eventAggregator.GetEvent<LogoutPreEvent>().Subscribe(LogoutEventHandler, ThreadOption.PublisherThread, true);
            InitializeOnStart();
        }

        /// <summary>
        /// Runs on the thread that publishes LoginPreEvent. The Info line is always written, and
        /// the Debug line only at debug level.
        /// </summary>
        private void LoginEventHandler(object o)
        {
            log.Info("FenlanixGenesysPlugin: LoginEventHandler");
            if (log.IsDebugEnabled)
            {
                log.Debug("FenlanixGenesysPlugin: LoginEventHandler");
            }
            InitializeOnLogin();
        }

        private void LogoutEventHandler(object o)
        {
            log.Info("FenlanixGenesysPlugin: LogoutEventHandler");
            if (log.IsDebugEnabled)
            {
                log.Debug("FenlanixGenesysPlugin: LogoutEventHandler");
            }
            //Unsubscribe events
            eventAggregator.GetEvent<LoginPreEvent>().Unsubscribe(subscriptionTokenLoginEvent);
            // Both subscriptions are removed here, so after one logout a later login no longer
            // reaches InitializeOnLogin for this instance.
            eventAggregator.GetEvent<LogoutPreEvent>().Unsubscribe(subscriptionTokenLogoutEvent);
            TerminateOnLogout();
        }

        private void InitializeOnStart()
        {
            if (log.IsDebugEnabled)
            {
                log.Debug("FenlanixGenesysPlugin: Initialize HeadsetABC - On Start");
            }
            PeltezaCallControlOptions.Default.CanUse();
        }

        private void InitializeOnLogin()
        {
            if (log.IsDebugEnabled)
            {
                log.Debug("FenlanixGenesysPlugin: Initialize HeadsetABC - On Login");
            }

            // Nothing is registered and no connection opens unless the agent holds the canUse
            // privilege.
            if (PeltezaCallControlOptions.Default.CanUse())
            {
                //Register event handlers
                PeltezaCallControlManager.Default.RegisterInteractionEventHandler(); //For events for voice interaction create/remove
                PeltezaCallControlManager.Default.RegisterAgentFirstMediaVoicePropertyChangedEventHandler();// For events  interaction state change
                PeltezaCallControlManager.Default.RegisterAgentMediaCapacityEventHandler(); //For events Agent MediaCapacity
                PeltezaCallControlManager.Default.RegisterAgentLoggedOnEvent();

                //Start client connection
                PeltezaCallControlManager.Default.StartClientConnection();
            }
        }

        private void TerminateOnLogout()
        {
            log.Info("FenlanixGenesysPlugin: TerminateOnLogout");
            if (log.IsDebugEnabled)
            {
                log.Debug("FenlanixGenesysPlugin: Terminate HeadsetABC - On Logout");
            }

            // Same privilege check as at login, so teardown runs under the same condition that
            // setup used.
            if (PeltezaCallControlOptions.Default.CanUse())
            {
                log.Info("FenlanixGenesysPlugin: Stop client connection");

                PeltezaCallControlManager.Default.UnregisterInteractionEventHandler();
                PeltezaCallControlManager.Default.UnregisterAgentMediaCapacityEventHandler();
                PeltezaCallControlManager.Default.UnregisterAgentFirstMediaVoicePropertyChangedEventHandler();

                PeltezaCallControlManager.Default.StopClientConnection();
            }
        }
    }
}
