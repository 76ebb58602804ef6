// Stand-in for the headset connector application (HeadSetup Pro), not the real thing: a WebSocket server
// at Constants.WS_SERVER_URI that prints what the softphone sends, acknowledges EstablishConnection and,
// started with --buttons, sends the headset event typed on each line as "Event [CallID]".
using System;
using System.Collections.Concurrent;
using System.Linq;
using Genesyslab.Desktop.Modules.PeltezaCallControl;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace HeadsetConnector
{
    /// <summary>The connector's server, also started by the tests in their own process.</summary>
    public class ConnectorServer
    {
        /// <summary>The ReturnCode that acknowledges EstablishConnection.</summary>
        public int ReturnCode = 0;
        public readonly BlockingCollection<JObject> Received = new BlockingCollection<JObject>();
        private readonly WebSocketServer server = new WebSocketServer(Constants.WS_SERVER_URI);

        public ConnectorServer()
        {
            server.AddWebSocketService<Session>("/", session => session.Owner = this);
            // Lets a new start take the port while the last one's connections still wait out their close.
            server.ReuseAddress = true;
        }

        public void Start() => server.Start();

        public void Stop() => server.Stop();

        public void SendRequest(string headsetEvent, string callID)
        {
            JObject request = new JObject(new JProperty("Event", headsetEvent), new JProperty("EventType", "Request"));
            if (callID != null)
            {
                request.Add("CallID", int.Parse(callID));
            }
            server.WebSocketServices["/"].Sessions.Broadcast(request.ToString());
        }

        private class Session : WebSocketBehavior
        {
            public ConnectorServer Owner;

            protected override void OnMessage(MessageEventArgs e)
            {
                JObject message = JObject.Parse(e.Data);
                Console.WriteLine("Connector received: " + message.ToString(Newtonsoft.Json.Formatting.None));
                if ((string)message["Event"] == "EstablishConnection")
                {
                    Send(new JObject(new JProperty("Event", "EstablishConnection"), new JProperty("EventType", "Acknowledgement"),
                                     new JProperty("ReturnCode", Owner.ReturnCode)).ToString());
                }
                Owner.Received.Add(message);
            }
        }
    }

    public static class Program
    {
        /// <summary>The events a headset sends: the softphone's requests, and its own connection state.</summary>
        private static readonly string[] HeadsetEvents = { "InCallAccepted", "InCallRejected", "CallEnded", "OutCallRejected",
            "CallHold", "HeldCallResumed", "OffHook", "OnHook", "RedialLastUser", "MuteSoftphone", "UnmuteSoftphone",
            "HeadsetConnected", "HeadsetDisconnected" };

        public static void Main(string[] args)
        {
            // As the vendor's installer would, so that the softphone finds this program. The folder keeps
            // its closing '/': before the softphone's "\\" it leaves Mono this folder to load the libraries from.
            Registry.LocalMachine.CreateSubKey(Constants.HEADSETUP_PRO_REG_PATH)
                .SetValue(Constants.SDK_DEST_DIR, AppDomain.CurrentDomain.BaseDirectory);
            ConnectorServer connector = new ConnectorServer();
            connector.Start();
            Console.WriteLine("Connector listening at " + Constants.WS_SERVER_URI);
            if (args.Contains("--buttons"))
            {
                new System.Threading.Thread(() => ReadButtons(connector)) { IsBackground = true }.Start();
            }
            foreach (JObject message in connector.Received.GetConsumingEnumerable())
            {
                if ((string)message["Event"] == "TerminateConnection")
                {
                    break;
                }
            }
            connector.Stop();
        }

        private static void ReadButtons(ConnectorServer connector)
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (line.Trim() == "quit")
                {
                    connector.Received.CompleteAdding();
                }
                else if (words.Length > 0 && HeadsetEvents.Contains(words[0]))
                {
                    connector.SendRequest(words[0], words.ElementAtOrDefault(1));
                }
                else if (words.Length > 0)
                {
                    Console.WriteLine("A headset sends none of that; it sends: " + string.Join(", ", HeadsetEvents) + ", or type quit");
                }
            }
        }
    }
}
