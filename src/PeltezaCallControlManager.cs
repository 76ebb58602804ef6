/*
 * Bridges the agent desktop's voice calls to an external headset connector reached through a
 * GenesysWSClient. Desktop events are turned into request messages by Send: interaction state
 * changes, SIP microphone mute, voice status, media capacity and logon. Connector messages arrive
 * in MessageReceived and become named desktop commands on the call found by its CallID. The calls
 * and callStates dictionaries are the shared state tying both directions together, holding a call
 * from its first interaction event until it ends. CreateInstance must run before Default is used,
 * and StartClientConnection must run before anything is sent, since Send needs the client it
 * creates.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;

using Genesyslab.Desktop.Infrastructure.Commands;
using Genesyslab.Desktop.Infrastructure.Events;
using Genesyslab.Desktop.Modules.Core.Model.Interactions;
using Genesyslab.Desktop.Modules.Core.Model.Agents;
using Genesyslab.Desktop.Modules.SIPEndpointCommunication;

using Microsoft.Practices.Unity;
using Microsoft.Win32;

using Genesyslab.Platform.Commons.Logging;

namespace Genesyslab.Desktop.Modules.PeltezaCallControl
{
    /// <summary>
    /// Links the softphone to the headset connector: tells the connector of calls, presence and mute,
    /// and runs the connector's requests as desktop commands. Reached through the Default singleton
    /// that Initialize creates.
    /// </summary>
    public class PeltezaCallControlManager : ISDKEventHandler
    {
        /// <summary>
        /// Pause in ConnectAgain's worker between a failed attempt and the next Connect; with the
        /// attempt cap, total waiting is at most WAIT_FOR_CONNECTION_LOOP_COUNT times this.
        /// </summary>
        private const int WaitForConnectionMilliseconds = 2000;
        private const int WaitBeforeDisconnectMilliseconds = 500;

        /// <summary>
        /// Set only by CreateInstance, so it is null until that has run.
        /// </summary>
        public static PeltezaCallControlManager Default { get; private set; }

        private readonly IUnityContainer container;
        private readonly ICommandManager commandManager;
        private readonly IInteractionManager interactionManager;
        private readonly IAgent agent;
        private readonly ILogger log;

        // Each call gets its CallID when first seen; its last state tells which change it went through.
        private readonly Dictionary<IInteractionVoice, CallDetails> calls = new Dictionary<IInteractionVoice, CallDetails>();
        private readonly Dictionary<IInteractionVoice, InteractionStateType> callStates = new Dictionary<IInteractionVoice, InteractionStateType>();
        /// <summary>
        /// Counter behind the CallIDs: it starts at 0 and is raised before use, so the first call
        /// gets 1 and an ID of 0 never names a tracked call.
        /// </summary>
        private int lastCallID;
        /// <summary>
        /// Number of the call most recently seen for the first time, incoming or outgoing; it stays
        /// set after that call ends, so RedialLastUser can still use it.
        /// </summary>
        private string lastPhoneNumber;

        /// <summary>
        /// Replaced by every Connect, so Send and StopClientConnection use the latest attempt's
        /// client.
        /// </summary>
        private GenesysWSClient client;
        private ServerApplicationType serverApplicationType;
        /// <summary>
        /// Counts attempts since the last start; reset to 0 on SocketConnected, so a later drop
        /// gets the full number of retries again.
        /// </summary>
        private int connectionAttempts;
        /// <summary>
        /// Set by StopClientConnection and checked both before queuing a retry and again after its
        /// wait, so a stop during the wait cancels that reconnect.
        /// </summary>
        private bool stopped;

        private PeltezaCallControlManager(IUnityContainer container, ICommandManager commandManager,
            IInteractionManager interactionManager, IAgent agent, ILogger log)
        {
            this.container = container;
            this.commandManager = commandManager;
            this.interactionManager = interactionManager;
            this.agent = agent;
            this.log = log;
        }

        public static void CreateInstance(IUnityContainer container, ICommandManager commandManager,
            IInteractionManager interactionManager, IAgent agent, ILogger log)
        {
            Default = new PeltezaCallControlManager(container, commandManager, interactionManager, agent, log);
        }

        /// <summary>
        /// Each Register method has a matching Unregister; the handlers are instance methods, so
        /// they must be removed through the same instance that added them.
        /// </summary>
        public void RegisterInteractionEventHandler()
        {
            interactionManager.InteractionEvent += InteractionEventHandler;
        }

        public void UnregisterInteractionEventHandler()
        {
            interactionManager.InteractionEvent -= InteractionEventHandler;
        }

        public void RegisterAgentFirstMediaVoicePropertyChangedEventHandler()
        {
            agent.FirstMediaVoice.PropertyChanged += FirstMediaVoicePropertyChanged;
        }

        public void UnregisterAgentFirstMediaVoicePropertyChangedEventHandler()
        {
            agent.FirstMediaVoice.PropertyChanged -= FirstMediaVoicePropertyChanged;
        }

        public void RegisterAgentMediaCapacityEventHandler()
        {
            agent.MediaCapacityChanged += AgentMediaCapacityChanged;
        }

        public void UnregisterAgentMediaCapacityEventHandler()
        {
            agent.MediaCapacityChanged -= AgentMediaCapacityChanged;
        }

        public void RegisterAgentLoggedOnEvent()
        {
            agent.LoggedOn += AgentLoggedOn;
        }

        public void StartClientConnection()
        {
            log.Info("FenlanixGenesysPlugin: Start client connection");
            // Clearing the flag and the counter lets a restart after StopClientConnection retry
            // from the first attempt, which is also the one that launches the connector.
            stopped = false;
            connectionAttempts = 0;
            Connect();
        }

        public void StopClientConnection()
        {
            stopped = true;
            // Logging out is sent before the request to end the connection, both over the
            // still-open client.
            Send(WSMsgEvent.SPLoggedOut);
            Send(WSMsgEvent.TerminateConnection);
            // A connector drops what it has not handled yet once the socket closes: give it that time.
            Thread.Sleep(WaitBeforeDisconnectMilliseconds);
            client.Disconnect();
        }

        /// <summary>
        /// A client clears its observers after ListenerClosed, so each attempt takes a new one.
        /// </summary>
        private void Connect()
        {
            client = new GenesysWSClient(Constants.WS_SERVER_URI, log);
            // Adding the observer before Connect lets the SocketConnected message, which starts
            // the handshake, reach MessageReceived.
            client.AddObserver(this);
            client.Connect();
        }

        /// <summary>
        /// Runs off the client's callback: the first failed attempt starts the installed connector, and
        /// each tries again after a wait, WAIT_FOR_CONNECTION_LOOP_COUNT times at most.
        /// </summary>
        private void ConnectAgain()
        {
            if (stopped)
            {
                return;
            }
            if (connectionAttempts >= Constants.WAIT_FOR_CONNECTION_LOOP_COUNT)
            {
                log.Error("FenlanixGenesysPlugin: No connection to the headset connector");
                return;
            }
            // The attempt number is copied before queuing, so the worker sees its own value even
            // if another ListenerClosed raises the counter meanwhile; with a cap of 3, attempts 1
            // to 3 run and a fourth ListenerClosed only logs.
            int attempt = ++connectionAttempts;
            ThreadPool.QueueUserWorkItem(state =>
            {
                if (attempt == 1)
                {
                    StartServerApplication();
                }
                Thread.Sleep(WaitForConnectionMilliseconds);
                if (!stopped)
                {
                    Connect();
                }
            });
        }

        private void StartServerApplication()
        {
            // The two arrays are parallel: index i pairs a registry path with its executable name
            // and with the enum value chosen below.
            string[] regPaths = { Constants.ALDEZA_SDK_REG_PATH, Constants.HEADSETUP_PRO_REG_PATH, Constants.EPOSCONNECT_REG_PATH };
            string[] names = { Constants.ALDEZA_SDK, Constants.HEADSETUP_PRO, Constants.PELLABEX_CONNECT };
            for (int i = 0; i < regPaths.Length; i++)
            {
                // Paths are tried in array order and the first key holding SDK_DEST_DIR wins; a
                // missing key gives null through the null-conditional read and is skipped.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(regPaths[i]))
                {
                    string destinationDir = key?.GetValue(Constants.SDK_DEST_DIR) as string;
                    if (destinationDir == null)
                    {
                        continue;
                    }
                    // Relies on the enum values after eApplicationSDK following the array order: a
                    // match at i = 2 gives eApplicationSDK + 2.
                    serverApplicationType = ServerApplicationType.eApplicationSDK + i;
                    string path = destinationDir + Constants.BACKSLASH + names[i] + Constants.EXTENSION;
                    log.Info("FenlanixGenesysPlugin: Starting " + path);
                    try
                    {
                        // A failed start is only logged and still returns, so later registry paths
                        // are not tried; the retry loop in ConnectAgain goes on either way.
                        Process.Start(path);
                    }
                    catch (Exception err)
                    {
                        log.Error("FenlanixGenesysPlugin: Starting the headset connector failed", err);
                    }
                    return;
                }
            }
            log.Error("FenlanixGenesysPlugin: No headset connector is installed");
        }

        public void MessageReceived(WSMsgData msgRcvd_)
        {
            // Looked up before the switch for every message; a CallID of 0 or one belonging to an
            // ended call finds no entry, so call is null and ExecuteOnCall only logs.
            IInteractionVoice call = FindCall(c => calls[c]._iCallID == msgRcvd_._callDetails._iCallID);
            switch (msgRcvd_._enMessageEvent)
            {
                case WSMsgEvent.SocketConnected:
                    connectionAttempts = 0;
                    // Handshake order is socket up, then EstablishConnection; only a reply with
                    // error code 0 leads to login and the first presence.
                    Send(WSMsgEvent.EstablishConnection);
                    break;
                case WSMsgEvent.EstablishConnection:
                    if (msgRcvd_._iErrorCode != 0)
                    {
                        log.Error("FenlanixGenesysPlugin: EstablishConnection refused, ReturnCode " + msgRcvd_._iErrorCode);
                        break;
                    }
                    Send(WSMsgEvent.SPLoggedIn);
                    Send(WSMsgEvent.SetPresence);
                    break;
                case WSMsgEvent.ListenerClosed:
                    // Every ListenerClosed, whether from a failed first attempt or a later drop,
                    // takes the same retry path.
                    ConnectAgain();
                    break;
                case WSMsgEvent.InCallAccepted:
                    ExecuteOnCall("InteractionVoiceAnswerCall", call);
                    break;
                case WSMsgEvent.InCallRejected:
                // Rejecting an incoming call, ending a call and rejecting an outgoing call all
                // release the call matched by CallID.
                case WSMsgEvent.CallEnded:
                case WSMsgEvent.OutCallRejected:
                    ExecuteOnCall("InteractionVoiceReleaseCall", call);
                    break;
                case WSMsgEvent.CallHold:
                    ExecuteOnCall("InteractionVoiceHoldCall", call);
                    break;
                case WSMsgEvent.HeldCallResumed:
                    ExecuteOnCall("InteractionVoiceRetrieveCall", call);
                    break;
                case WSMsgEvent.OffHook:
                    // OffHook and OnHook ignore the message's CallID and act on the first tracked
                    // call in the given state; with several such calls, the pick depends on the
                    // dictionary's key order.
                    ExecuteOnCall("InteractionVoiceAnswerCall", FindCall(c => c.State == InteractionStateType.Ringing));
                    break;
                case WSMsgEvent.OnHook:
                    ExecuteOnCall("InteractionVoiceReleaseCall", FindCall(c => c.State == InteractionStateType.Connected));
                    break;
                case WSMsgEvent.RedialLastUser:
                    Redial();
                    break;
                case WSMsgEvent.MuteSoftphone:
                case WSMsgEvent.UnmuteSoftphone:
                    // One case serves both messages: the flag is true only for MuteSoftphone.
                    MuteSoftphone(msgRcvd_._enMessageEvent == WSMsgEvent.MuteSoftphone);
                    break;
                default:
                    log.Info("FenlanixGenesysPlugin: Nothing to do for " + msgRcvd_._enMessageEvent);
                    break;
            }
        }

        private IInteractionVoice FindCall(Func<IInteractionVoice, bool> match)
        {
            // Searches only calls still tracked and returns null when none match.
            return calls.Keys.FirstOrDefault(match);
        }

        private void ExecuteOnCall(string commandName, IInteractionVoice call)
        {
            if (call == null)
            {
                log.Info("FenlanixGenesysPlugin: No call for " + commandName);
                return;
            }
            // The call is handed to the command chain as its CommandParameter.
            commandManager.GetChainOfCommandByName(commandName).Execute(new Dictionary<string, object> { { "CommandParameter", call } });
        }

        private void Redial()
        {
            if (lastPhoneNumber == null)
            {
                log.Info("FenlanixGenesysPlugin: No call to redial");
                return;
            }
            // Dials from the agent's first voice media to the saved number, passed as Destination.
            commandManager.GetChainOfCommandByName("MediaVoiceMakeCall").Execute(new Dictionary<string, object>
                { { "CommandParameter", agent.FirstMediaVoice }, { "Destination", lastPhoneNumber } });
        }

        private void MuteSoftphone(bool mute)
        {
            IInteractionVoice call = FindCall(c => c.State == InteractionStateType.Connected);
            // Mute needs both a connected call and the SIP endpoint option, because the microphone
            // is reached through the endpoint found for that call.
            if (call == null || !PeltezaCallControlOptions.Default.IsUsingGenesysSIPEndpoint())
            {
                log.Info("FenlanixGenesysPlugin: Mute needs a connected call on the Genesys SIP endpoint");
                return;
            }
            container.Resolve<ISIPEndpointCommunication>().FindSIPEndpoint(call).IsMicrophoneMuted = mute;
        }

        private void InteractionEventHandler(object sender, EventArgs<IInteraction> e)
        {
            // Non-voice interactions are ignored.
            IInteractionVoice call = e.Value as IInteractionVoice;
            if (call == null)
            {
                return;
            }

            CallDetails callDetails;
            if (!calls.TryGetValue(call, out callDetails))
            {
                // A call's ID and direction are fixed the first time it is seen and reused on
                // every later event.
                callDetails._iCallID = ++lastCallID;
                // A call first seen Ringing counts as incoming; one first seen in any other state,
                // such as Dialing, counts as outgoing.
                callDetails._enCallDir = call.State == InteractionStateType.Ringing ? CallDirection.eCallDirIncoming : CallDirection.eCallDirOutgoing;
                calls[call] = callDetails;
                lastPhoneNumber = call.PhoneNumber;
                if (PeltezaCallControlOptions.Default.IsUsingGenesysSIPEndpoint())
                {
                    // Subscribed once per tracked call and removed again on Ended, so an endpoint
                    // reports mute changes only while its call is tracked.
                    container.Resolve<ISIPEndpointCommunication>().FindSIPEndpoint(call).PropertyChanged += SIPEndpointPropertyChanged;
                }
            }
            // Interaction events also come for changes other than the state: those send nothing.
            InteractionStateType previousState;
            bool seenBefore = callStates.TryGetValue(call, out previousState);
            // Example: two events for a Ringing call send IncomingCall once; the second finds
            // Ringing stored and returns.
            if (seenBefore && previousState == call.State)
            {
                return;
            }
            callStates[call] = call.State;

            switch (call.State)
            {
                case InteractionStateType.Ringing:
                    Send(WSMsgEvent.IncomingCall, callDetails);
                    break;
                case InteractionStateType.Dialing:
                    Send(WSMsgEvent.OutgoingCall, callDetails);
                    break;
                case InteractionStateType.Connected:
                    // Held to Connected sends HeldCallResumed; an incoming call going from Ringing
                    // to Connected sends InCallAccepted; an outgoing call reaching Connected sends
                    // nothing.
                    if (seenBefore && previousState == InteractionStateType.Held)
                    {
                        Send(WSMsgEvent.HeldCallResumed, callDetails);
                    }
                    else if (callDetails._enCallDir == CallDirection.eCallDirIncoming)
                    {
                        Send(WSMsgEvent.InCallAccepted, callDetails);
                    }
                    break;
                case InteractionStateType.Held:
                    Send(WSMsgEvent.CallHold, callDetails);
                    break;
                case InteractionStateType.Ended:
                    Send(WSMsgEvent.CallEnded, callDetails);
                    // Dropping both entries ends tracking: later connector messages with this
                    // CallID find no call, and IDs are not reused since lastCallID only grows.
                    calls.Remove(call);
                    callStates.Remove(call);
                    if (PeltezaCallControlOptions.Default.IsUsingGenesysSIPEndpoint())
                    {
                        container.Resolve<ISIPEndpointCommunication>().FindSIPEndpoint(call).PropertyChanged -= SIPEndpointPropertyChanged;
                    }
                    break;
            }
        }

        private void SIPEndpointPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(SIPEndpoint.IsMicrophoneMuted))
            {
                // The sender is cast to SIPEndpoint, matching the objects subscribed in
                // InteractionEventHandler.
                Send(((SIPEndpoint)sender).IsMicrophoneMuted ? WSMsgEvent.MuteHeadset : WSMsgEvent.UnmuteHeadset);
            }
        }

        private void FirstMediaVoicePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a change of Status alters the presence sent, so other property changes send
            // nothing.
            if (e.PropertyName == nameof(IMediaVoice.Status))
            {
                Send(WSMsgEvent.SetPresence);
            }
        }

        private void AgentMediaCapacityChanged(object sender, EventArgs e)
        {
            // Any capacity change resends the current presence.
            Send(WSMsgEvent.SetPresence);
        }

        private void AgentLoggedOn(object sender, EventArgs e)
        {
            // Sent on every logon, in addition to the SPLoggedIn sent after a successful
            // EstablishConnection.
            Send(WSMsgEvent.SPLoggedIn);
        }

        /// <summary>
        /// Every message goes out as a Request; messages about no particular call carry the default
        /// CallDetails.
        /// </summary>
        private void Send(WSMsgEvent msgEvent, CallDetails callDetails = default(CallDetails))
        {
            WSMsgData msgData = new WSMsgData();
            msgData._enMessageEvent = msgEvent;
            msgData._enMessageType = WSMsgType.Request;
            msgData._callDetails = callDetails;
            // Send reads the presence only for SetPresence.
            msgData._spPresenceState.presence_state = agent.FirstMediaVoice.Status;
            // Goes through whichever client the latest Connect created.
            client.Send(msgData);
        }
    }
}
