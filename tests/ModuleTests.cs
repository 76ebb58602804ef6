using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Genesyslab.Desktop.Infrastructure.Commands;
using Genesyslab.Desktop.Infrastructure.Configuration;
using Genesyslab.Desktop.Modules.Core.Model.Agents;
using Genesyslab.Desktop.Modules.Core.Model.Interactions;
using Genesyslab.Desktop.Modules.PeltezaCallControl;
using Genesyslab.Desktop.Modules.SIPEndpointCommunication;
using Genesyslab.Desktop.Modules.Windows.Event;
using Genesyslab.Platform.Commons.Logging;
using HeadsetConnector;
using Microsoft.Practices.Composite.Events;
using Microsoft.Practices.Unity;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

// The connector's port is fixed, so one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PeltezaCallControl.Tests
{
    /// <summary>
    /// Each test loads the module as WDE does, with the WDE stand-in, against the connector stand-in's
    /// server on loopback.
    /// </summary>
    public class ModuleTests : IDisposable
    {
        /// <summary>
        /// The same privilege strings that the example host grants.
        /// </summary>
        private const string CanUse = "InteractionWorkspace.PeltezaCallControl.canUse";
        private const string UseSIPEndpoint = "InteractionWorkspace.SIP.UseSIPEndpoint";

        private readonly ConnectorServer connector = new ConnectorServer();
        private readonly ConfigManager configManager = new ConfigManager();
        private readonly InteractionManager interactionManager = new InteractionManager();
        private readonly EventAggregator eventAggregator = new EventAggregator();
        private readonly SIPEndpointCommunication sipEndpoints = new SIPEndpointCommunication();
        private readonly Agent agent = new Agent();
        /// <summary>
        /// Filled from whichever thread runs a command; TryTake in Ran blocks until a line arrives
        /// or the wait ends.
        /// </summary>
        private readonly BlockingCollection<string> executed = new BlockingCollection<string>();

        /// <summary>
        /// xUnit builds a new ModuleTests for each test, so every test starts with an empty
        /// privilege set (apart from CanUse), no calls, and a server that is not listening.
        /// </summary>
        public ModuleTests()
        {
            configManager.Privileges.Add(CanUse);
            UnityContainer container = new UnityContainer();
            container.RegisterInstance<ISIPEndpointCommunication>(sipEndpoints);
            CommandManager commandManager = new CommandManager();
            // Each command as its name and parameters: a call as its number, the agent's voice as "voice".
            commandManager.Executed += (name, parameters) => executed.Add(name + string.Concat(parameters.Values.Select(
                value => " " + ((value as IInteractionVoice)?.PhoneNumber ?? (value == agent.FirstMediaVoice ? "voice" : value)))));
            // Debug logging is on here, unlike in the example host;
            // StartsTheRegisteredConnectorWhenNothingListens reads that console output.
            new PeltezaCallControlModule(container, null, null, commandManager, configManager, interactionManager,
                eventAggregator, agent, new ConsoleLogger("WDE", true)).Initialize();
        }

        /// <summary>
        /// Runs after every test, including those that never logged in or never started the server;
        /// logout is published before the server stops.
        /// </summary>
        public void Dispose()
        {
            eventAggregator.GetEvent<LogoutPreEvent>().Publish(null);
            connector.Stop();
        }

        /// <summary>
        /// The server is started before the login event, so it is already listening when the module
        /// reacts to login; the reconnect tests reverse this order to show that no later attempt
        /// reaches it.
        /// </summary>
        private void LogIn()
        {
            connector.Start();
            eventAggregator.GetEvent<LoginPreEvent>().Publish(null);
        }

        /// <summary>The next message at the connector as "Event CallID" or "Event State"; "" when none comes in time.</summary>
        private string Next(int seconds = 5)
        {
            JObject message;
            // For example, {"Event":"CallHold","CallID":1} gives "CallHold 1", and
            // {"Event":"SetPresence","State":"Ready"} gives "SetPresence Ready"; with neither
            // field, the trailing space is trimmed away, leaving "EstablishConnection". CallID
            // wins when both fields are present.
            return connector.Received.TryTake(out message, seconds * 1000) ? ((string)message["Event"] + " " + (message["CallID"] ?? message["State"])).Trim() : "";
        }

        /// <summary>
        /// Takes count messages in the order they arrive, each with the default five-second wait; a
        /// message that never comes shows as "" at its place, so a failed comparison shows where
        /// the sequence stopped.
        /// </summary>
        private string[] Heard(int count) => Enumerable.Range(0, count).Select(i => Next()).ToArray();

        /// <summary>The next command that the module ran; "" when none comes in time.</summary>
        private string Ran(int seconds = 5)
        {
            string command;
            return executed.TryTake(out command, seconds * 1000) ? command : "";
        }

        /// <summary>
        /// Each state goes through SetState, which raises InteractionEvent just as the softphone
        /// moving the call would; the call is returned so that a test can move it further or look
        /// up its endpoint.
        /// </summary>
        private InteractionVoice Call(string phoneNumber, params InteractionStateType[] states)
        {
            InteractionVoice call = new InteractionVoice { PhoneNumber = phoneNumber };
            foreach (InteractionStateType state in states)
            {
                interactionManager.SetState(call, state);
            }
            return call;
        }

        [Fact]
        public void LoginEstablishesTheConnectionThenLogsIn()
        {
            LogIn();
            // The presence sent is the voice status, which MediaVoice starts as "Ready".
            Assert.Equal(new[] { "EstablishConnection", "SPLoggedIn", "SetPresence Ready" }, Heard(3));
        }

        [Fact]
        public void RefusedConnectionSendsNoLogin()
        {
            // A nonzero ReturnCode in the acknowledgement; the two quiet seconds that follow show
            // that no login message comes after it.
            connector.ReturnCode = 1;
            LogIn();
            Assert.Equal("EstablishConnection", Next());
            Assert.Equal("", Next(2));
        }

        [Fact]
        public void StartsTheRegisteredConnectorWhenNothingListens()
        {
            // The connector stand-in, built beside the tests, registered with its folder's closing '/' as it
            // registers itself.
            Registry.LocalMachine.CreateSubKey(Constants.HEADSETUP_PRO_REG_PATH)
                .SetValue(Constants.SDK_DEST_DIR, AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "/");
            // Console output goes into log from here to the end of the run. The test's own server
            // is never started, so only a connector that the module launches from the registered
            // folder can answer. TrimEnd plus "/" leaves exactly one closing '/' whether or not
            // BaseDirectory already has one.
            StringWriter log = new StringWriter();
            Console.SetOut(log);
            eventAggregator.GetEvent<LoginPreEvent>().Publish(null);

            // The module logs each message it gets: the started connector's acknowledgement shows it connected.
            Assert.True(SpinWait.SpinUntil(() => { lock (Console.Out) { return log.ToString().Contains("Acknowledgement"); } }, 20000));
            eventAggregator.GetEvent<LogoutPreEvent>().Publish(null);
            // TerminateConnection stops the started connector, freeing the port for the next test.
            Assert.True(SpinWait.SpinUntil(() =>
            {
                try
                {
                    // A refused connection raises SocketException, which ends the wait with true;
                    // the check repeats for up to 10 seconds while something still accepts on the
                    // port.
                    new TcpClient(Constants.LOCALHOST_IP_ADDRESS, Constants.WEBSOCKET_PORT).Close();
                    return false;
                }
                catch (SocketException)
                {
                    return true;
                }
            }, 10000));
        }

        [Fact]
        public void LogoutEndsTheConnectionWithoutReconnecting()
        {
            LogIn();
            Heard(3);
            eventAggregator.GetEvent<LogoutPreEvent>().Publish(null);
            // SPLoggedOut comes before TerminateConnection; three more quiet seconds show that the
            // module made no new connection.
            Assert.Equal(new[] { "SPLoggedOut", "TerminateConnection" }, Heard(2));
            Assert.Equal("", Next(3));
        }

        [Fact]
        public void ReconnectingEndsAfterTheLastAttempt()
        {
            // With no connector installed every attempt fails: they are over after three waits.
            Registry.LocalMachine.DeleteSubKeyTree(Constants.HEADSETUP_PRO_REG_PATH, false);
            eventAggregator.GetEvent<LoginPreEvent>().Publish(null);
            // The eight seconds cover all the attempts; the server starts only after that, and
            // three quiet seconds show that no later attempt reaches it.
            Thread.Sleep(8000);
            connector.Start();
            Assert.Equal("", Next(3));
        }

        [Fact]
        public void ReconnectingEndsAtLogout()
        {
            Registry.LocalMachine.DeleteSubKeyTree(Constants.HEADSETUP_PRO_REG_PATH, false);
            eventAggregator.GetEvent<LoginPreEvent>().Publish(null);
            // The first attempt has failed and its retry waits.
            Thread.Sleep(1000);
            eventAggregator.GetEvent<LogoutPreEvent>().Publish(null);
            // The server is started after logout, when the pending retry is still due; silence
            // shows that the retry was dropped.
            connector.Start();
            Assert.Equal("", Next(3));
        }

        [Fact]
        public void CallStatesReachTheConnectorWithTheCallsID()
        {
            LogIn();
            Heard(3);
            // Expected mapping: Ringing gives IncomingCall, Connected after Ringing gives
            // InCallAccepted, a repeated Connected adds nothing, Held gives CallHold, Connected
            // after Held gives HeldCallResumed, and Ended gives CallEnded. The first call after
            // login is numbered 1.
            Call("5551234", InteractionStateType.Ringing, InteractionStateType.Connected, InteractionStateType.Connected,
                 InteractionStateType.Held, InteractionStateType.Connected, InteractionStateType.Ended);
            // Dialing gives OutgoingCall 2; its Connected is expected to send nothing, which the
            // final one-second Next checks.
            Call("5556789", InteractionStateType.Dialing, InteractionStateType.Connected);
            Assert.Equal(new[] { "IncomingCall 1", "InCallAccepted 1", "CallHold 1", "HeldCallResumed 1", "CallEnded 1", "OutgoingCall 2" }, Heard(6));
            Assert.Equal("", Next(1));
        }

        [Fact]
        public void HeadsetRequestsRunTheirCommandsOnTheNamedCall()
        {
            LogIn();
            Heard(3);
            Call("5551234", InteractionStateType.Ringing);
            Call("5556789", InteractionStateType.Dialing, InteractionStateType.Connected);
            foreach (string request in new[] { "InCallAccepted 1", "InCallRejected 1", "CallEnded 2", "OutCallRejected 2",
                                               "CallHold 1", "HeldCallResumed 2", "InCallAccepted 9", "OffHook", "OnHook" })
            {
                // ElementAtOrDefault gives null for OffHook and OnHook, so those requests go out
                // without a CallID.
                connector.SendRequest(request.Split(' ')[0], request.Split(' ').ElementAtOrDefault(1));
            }
            Assert.Equal(new[] { "InteractionVoiceAnswerCall 5551234", "InteractionVoiceReleaseCall 5551234",
                                 "InteractionVoiceReleaseCall 5556789", "InteractionVoiceReleaseCall 5556789",
                                 "InteractionVoiceHoldCall 5551234", "InteractionVoiceRetrieveCall 5556789",
                                 "InteractionVoiceAnswerCall 5551234", "InteractionVoiceReleaseCall 5556789", "" },
                         Enumerable.Range(0, 9).Select(i => Ran(i < 8 ? 5 : 1)));
        }

        [Fact]
        public void RedialCallsTheLastNumberOnceThereIsOne()
        {
            LogIn();
            Heard(3);
            connector.SendRequest("RedialLastUser", null);
            // Before any call there is no number to redial, so no command comes within two
            // seconds.
            Assert.Equal("", Ran(2));
            Call("5551234", InteractionStateType.Ringing, InteractionStateType.Ended);
            connector.SendRequest("RedialLastUser", null);
            // Parameters appear in their dictionary order: the agent's voice, then the number of
            // the call that rang and ended.
            Assert.Equal("MediaVoiceMakeCall voice 5551234", Ran());
        }

        [Fact]
        public void MuteNeedsTheSIPEndpointAndGoesBothWays()
        {
            LogIn();
            Heard(3);
            InteractionVoice first = Call("5551234", InteractionStateType.Ringing, InteractionStateType.Connected);
            // Without UseSIPEndpoint the mute request changes nothing. The hold request sent after
            // it, whose command must arrive, gives the mute request time to be handled before the
            // endpoint is checked.
            connector.SendRequest("MuteSoftphone", null);
            connector.SendRequest("CallHold", "1");
            Assert.Equal("InteractionVoiceHoldCall 5551234", Ran());
            Assert.False(sipEndpoints.FindSIPEndpoint(first).IsMicrophoneMuted);

            // The indexer reads Privileges on each lookup, so the privilege counts from here on
            // without reloading the module.
            configManager.Privileges.Add(UseSIPEndpoint);
            interactionManager.SetState(first, InteractionStateType.Ended);
            InteractionVoice second = Call("5556789", InteractionStateType.Ringing, InteractionStateType.Connected);
            connector.SendRequest("MuteSoftphone", null);
            // The first call's IncomingCall and InCallAccepted are still unread, so they lead the
            // list; the second call gets ID 2.
            Assert.Equal(new[] { "IncomingCall 1", "InCallAccepted 1", "CallEnded 1", "IncomingCall 2", "InCallAccepted 2", "MuteHeadset" }, Heard(6));
            Assert.True(sipEndpoints.FindSIPEndpoint(second).IsMicrophoneMuted);
            connector.SendRequest("UnmuteSoftphone", null);
            Assert.Equal("UnmuteHeadset", Next());
        }

        [Fact]
        public void PresenceAndLogOnReachTheConnector()
        {
            LogIn();
            Heard(3);
            ((MediaVoice)agent.FirstMediaVoice).Status = "NotReady";
            agent.ChangeMediaCapacity();
            agent.LogOn();
            Assert.Equal(new[] { "SetPresence NotReady", "SetPresence NotReady", "SPLoggedIn" }, Heard(3));
        }

        [Fact]
        public void WithoutCanUseLoginStartsNothing()
        {
            // The server is listening after LogIn, so three quiet seconds show that the module
            // sent nothing at all.
            configManager.Privileges.Remove(CanUse);
            LogIn();
            Assert.Equal("", Next(3));
        }
    }
}
