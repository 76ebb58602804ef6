/*
 * Connects to a WebSocket endpoint and exchanges JSON with it. Outgoing WSMsgData values become
 * JSON text, and incoming text becomes WSMsgData that goes to the registered ISDKEventHandler
 * observers. Connect builds a fresh socket and wires its events. Opening tells observers
 * SocketConnected, while a close or a failed start tells them ListenerClosed and then empties the
 * observer list, so observers must be added before Connect and again before any reconnect. Send
 * writes only while the socket is open and otherwise drops the message. Disconnect drops the
 * socket and the observers without notifying them.
 */
using System;
using System.Collections;
using Genesyslab.Platform.Commons.Logging;
using WebSocket4Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Genesyslab.Desktop.Modules.PeltezaCallControl
{
    /// <summary>
    /// Members travel on the wire as their names, via ToString when sending and Enum.TryParse when
    /// receiving. Renaming a member changes the protocol text.
    /// </summary>
    public enum WSMsgType
    {
        eMsgTypeNone = 0,
        Request,
        Acknowledgement,
        Notification,
    }

    /// <summary>
    /// Member names go out as the Event field and are parsed back the same way as WSMsgType, so the
    /// same renaming rule applies. SocketConnected and ListenerClosed are also produced by the
    /// client itself when the socket opens or ends.
    /// </summary>
    public enum WSMsgEvent
    {
        eMsgEventNone = 0,
        SocketConnected,
        EstablishConnection,
        TerminateConnection,
        IncomingCall,
        OutgoingCall,
        SPLoggedIn,
        SPLoggedOut,
        InCallAccepted,
        CallHold,
        HeldCallResumed,
        CallEnded,
        InCallRejected,
        MuteSoftphone,
        UnmuteSoftphone,
        MuteHeadset,
        UnmuteHeadset,
        ListenerClosed,
        HeadsetConnected,
        HeadsetDisconnected,
        OutCallAccepted,
        OutCallRejected,
        RedialLastUser,
        OffHook,
        OnHook,
        SetPresence,
    }

    public enum ServerApplicationType
    {
        eApplicationNone = 0,
        eApplicationSDK,
        eApplicationHSUP,
        eApplicationPELLABEXConnect,
        eApplicationMax,
    }

    public struct SPDetails
    {
        public String _strSPName;
    }

    public enum CallDirection
    {
        eCallDirNone = 0,
        eCallDirIncoming,
        eCallDirOutgoing,
    }

    public struct CallDetails
    {
        /// <summary>
        /// Sent as CallID for the six call events Send handles, and filled from CallID on receipt;
        /// it stays 0 when the key is absent.
        /// </summary>
        public int _iCallID;
        public CallDirection _enCallDir;
    }

    public struct SPPresenceState
    {
        /// <summary>
        /// Sent as the State field of a SetPresence message; it is never filled from incoming JSON.
        /// </summary>
        public String presence_state;
    }

    /// <summary>
    /// One message in either direction. Only the fields each event needs are set, and the rest keep
    /// struct defaults such as call ID 0.
    /// </summary>
    public struct WSMsgData
    {
        public WSMsgEvent _enMessageEvent;
        public WSMsgType _enMessageType;
        public SPDetails _spDetails;
        public CallDetails _callDetails;
        public SPPresenceState _spPresenceState;
        /// <summary>
        /// Received messages without ReturnCode keep -1, so -1 means no code arrived; Send never
        /// writes this field.
        /// </summary>
        public int _iErrorCode;
    }

    /// <summary>
    /// Called from inside the socket's event handlers and from Connect when opening throws, so it
    /// runs on whichever thread raised that event.
    /// </summary>
    public interface ISDKEventHandler
    {
        void MessageReceived(WSMsgData msgRcvd_);
    }

    class GenesysWSClient
    {
        readonly ILogger log;
        private String _strUri;
        /// <summary>
        /// Null when there is no live socket; Connect replaces it, and the close paths set it back
        /// to null.
        /// </summary>
        private WebSocket _webSocketClient;
        /// <summary>
        /// Wrapped by ArrayList.Synchronized. Every dispatch loops over a ToArray snapshot, so an
        /// observer may add or remove observers while it is being notified.
        /// </summary>
        private ArrayList _lstObservers;

        public GenesysWSClient(String strUri_, ILogger log)
        {
            _strUri = strUri_;
            _webSocketClient = null;
            this._lstObservers = ArrayList.Synchronized(new ArrayList());
            this.log = log;
        }

        /// <summary>
        /// Writes only to a socket in the Open state. Before Opened fires, after a close, or with
        /// no socket, the text is discarded without logging. Exceptions from the send are logged,
        /// not thrown.
        /// </summary>
        private void SendAsync(String strDataToSend)
        {
            try
            {
                if (null != this._webSocketClient)
                {
                    if (this._webSocketClient.State == WebSocketState.Open)
                    {
                        this._webSocketClient.Send(strDataToSend);
                    }
                }
            }
            catch (Exception err)
            {
                log.Error("FenlanixGenesysPlugin: Sending data to GenSDK failed: {0}\n", err);
            }
        }

        public void Connect()
        {
            try
            {
                // Each call builds a new socket for the stored URI, and the handlers below are
                // attached to that socket only.
                this._webSocketClient = new WebSocket(this._strUri);

                this._webSocketClient.Opened += new EventHandler(WebsocketOpened);
                this._webSocketClient.Error += new EventHandler<SuperSocket.ClientEngine.ErrorEventArgs>(WebsocketError);
                this._webSocketClient.Closed += new EventHandler(WebsocketClosed);
                this._webSocketClient.MessageReceived += new EventHandler<MessageReceivedEventArgs>(WebsocketMessageReceived);
                this._webSocketClient.DataReceived += new EventHandler<DataReceivedEventArgs>(WebsocketDataReceived);

                // Open starts the handshake; success is reported later through the Opened handler,
                // not by this call returning.
                this._webSocketClient.Open();
            }
            catch (Exception err)
            {
                // Disposing and clearing the field leaves SendAsync with no socket, so later sends
                // are dropped rather than thrown.
                if (null != this._webSocketClient)
                {
                    this._webSocketClient.Dispose();
                    this._webSocketClient = null;
                }

                WSMsgData msgRcvd = new WSMsgData();
                msgRcvd._enMessageEvent = WSMsgEvent.ListenerClosed;
                msgRcvd._enMessageType = WSMsgType.Notification;

                foreach( ISDKEventHandler listener in this._lstObservers.ToArray() )
                {
                    listener.MessageReceived(msgRcvd);
                }

                // Observers are cleared only after they hear ListenerClosed; anyone wanting events
                // from a retry must register again.
                this._lstObservers.Clear();
                log.Error("FenlanixGenesysPlugin: Connection to WebSocket client failed: {0}\n", err);
            }
            finally
            {
                log.Debug("FenlanixGenesysPlugin: Exiting WebSocket client Connect() method\n");
            }
        }

        private void WebsocketOpened(object sender, EventArgs e)
        {
            log.Debug("FenlanixGenesysPlugin: Websocket is opened and connection is established.");

            WSMsgData openedMsgData = new WSMsgData();
            // Each observer registered at this moment is told once per opened socket; observers
            // added later miss it.
            openedMsgData._enMessageEvent = WSMsgEvent.SocketConnected;
            openedMsgData._enMessageType = WSMsgType.Notification;
            foreach (ISDKEventHandler sdkEventListener in this._lstObservers.ToArray())
            {
                sdkEventListener.MessageReceived(openedMsgData);
            }
        }

        private void WebsocketError(object sender, SuperSocket.ClientEngine.ErrorEventArgs e)
        {
            // Only logs. Observers learn that a connection ended from the Closed handler or from
            // Connect's catch, not from here.
            log.Error("FenlanixGenesysPlugin: Error thrown trying to open websocket : " + e.Exception.Message);
        }

        private void WebsocketClosed(object sender, EventArgs e)
        {
            log.Debug("FenlanixGenesysPlugin: Websocket closed");
            // A socket that Disconnect has let go closes late, maybe after a new Connect: its
            // observers were cleared already, and the new socket and observers are not its own.
            if (sender == this._webSocketClient)
            {
                if (null != this._webSocketClient)
                {
                    this._webSocketClient.Dispose();
                    this._webSocketClient = null;
                }

                // Observers hear ListenerClosed once, and then the list is emptied, as in
                // Connect's failure path.
                WSMsgData listenerMsgData = new WSMsgData();
                listenerMsgData._enMessageEvent = WSMsgEvent.ListenerClosed;
                listenerMsgData._enMessageType = WSMsgType.Notification;
                foreach (ISDKEventHandler sdkEventListener in this._lstObservers.ToArray())
                {
                    sdkEventListener.MessageReceived(listenerMsgData);
                }

                this._lstObservers.Clear();
            }
        }

        private void WebsocketMessageReceived(object sender, MessageReceivedEventArgs e)
        {
            log.DebugFormat("FenlanixGenesysPlugin: Message received : {0}", e.Message);

            // The text is parsed once, but LoadFromJSON runs again for every observer, so the
            // mapping is repeated for each.
            var jsonReceived = JObject.Parse(e.Message);
            foreach (ISDKEventHandler sdkEventListener in this._lstObservers.ToArray())
            {
                sdkEventListener.MessageReceived(this.LoadFromJSON(jsonReceived));
            }
        }

        private void WebsocketDataReceived(object sender, DataReceivedEventArgs e)
        {
            // Binary frames are only logged and never reach observers; only text messages are
            // turned into WSMsgData.
            log.DebugFormat("FenlanixGenesysPlugin: DATA received : {0}", e.Data);
        }

        /// <summary>
        /// Closes without sending TerminateConnection. Callers wanting the connector to see an
        /// orderly end send that event first: Close sends it before the close handshake.
        /// </summary>
        public void Disconnect()
        {
            if (null != this._webSocketClient)
            {
                this._webSocketClient.Close();
                // Clearing the field before the Closed event arrives makes that handler's sender
                // check fail, so observers get no ListenerClosed; they are dropped on the next
                // line instead.
                this._webSocketClient = null;
            }

            this._lstObservers.Clear();
        }

        /// <summary>
        /// Maps the JSON keys Event, EventType, ReturnCode and CallID into a WSMsgData and ignores
        /// other keys. For {"Event":"CallHold","EventType":"Notification","CallID":12} the result
        /// is CallHold, Notification, call ID 12 and error code -1, with call direction left at
        /// eCallDirNone.
        /// </summary>
        private WSMsgData LoadFromJSON(JObject jsonReceived_)
        {
            WSMsgData msgData = new WSMsgData();
            msgData._enMessageEvent = WSMsgEvent.eMsgEventNone;
            msgData._enMessageType = WSMsgType.eMsgTypeNone;
            msgData._iErrorCode = -1;

            if (jsonReceived_["Event"] != null)
            {
                // Names are case-sensitive, and an unknown name leaves eMsgEventNone. A numeric
                // string is accepted even when it matches no member.
                Enum.TryParse((String)jsonReceived_["Event"], out msgData._enMessageEvent);
            }

            if (null != jsonReceived_["EventType"])
            {
                // Same parsing rules as Event; an unknown or missing type leaves eMsgTypeNone.
                Enum.TryParse((String)jsonReceived_["EventType"], out msgData._enMessageType);
            }

            if (null != jsonReceived_["ReturnCode"])
            {
                // An explicit token cast, which throws when the value cannot be converted to int;
                // the same holds for CallID below.
                msgData._iErrorCode = (int)jsonReceived_["ReturnCode"];
            }

            if (null != jsonReceived_["CallID"])
            {
                msgData._callDetails._iCallID = (int)jsonReceived_["CallID"];
            }

            return msgData;
        }

        /// <summary>
        /// Serializes only the events listed below; any other event, such as MuteSoftphone or
        /// OffHook, reaches default and sends nothing. Every message carries Event and EventType as
        /// member names, so a message type left at its default goes out as eMsgTypeNone. Call
        /// events add CallID: CallHold with call ID 12 and type Request gives
        /// {"Event":"CallHold","EventType":"Request","CallID":12}.
        /// </summary>
        public void Send(WSMsgData msgData_)
        {
            switch (msgData_._enMessageEvent)
            {
                case WSMsgEvent.EstablishConnection:
                    {
                        // The handshake message also announces fixed capabilities. SPName is
                        // always Genesys and the three support flags are always Yes, whatever the
                        // passed data holds.
                        var jsonToSend = new JObject(new JProperty("Event", msgData_._enMessageEvent.ToString()),
                                                     new JProperty("EventType", msgData_._enMessageType.ToString()),
                                                     new JProperty("SPName", "Genesys"),
                                                     new JProperty("RedialSupport", "Yes"),
                                                     new JProperty("OffhookSupport", "Yes"),
                                                     new JProperty("MuteSupport", "Yes"));
                        SendAsync(jsonToSend.ToString());
                    }
                    break;

                case WSMsgEvent.SPLoggedIn:
                    {
                        var jsonToSend = new JObject(new JProperty("Event", msgData_._enMessageEvent.ToString()),
                                                             new JProperty("EventType", msgData_._enMessageType.ToString()));
                        SendAsync(jsonToSend.ToString());
                    }
                    break;

                case WSMsgEvent.IncomingCall:
                    {
                        var jsonToSend = new JObject(new JProperty("Event", msgData_._enMessageEvent.ToString()),
                                                     new JProperty("EventType", msgData_._enMessageType.ToString()),
                                                     new JProperty("CallID", msgData_._callDetails._iCallID));
                        SendAsync(jsonToSend.ToString());
                    }
                    break;

                case WSMsgEvent.SPLoggedOut:
                    {
                        var jsonToSend = new JObject(new JProperty("Event", msgData_._enMessageEvent.ToString()),
                                                             new JProperty("EventType", msgData_._enMessageType.ToString()));
                        SendAsync(jsonToSend.ToString());
                    }
                    break;

                case WSMsgEvent.TerminateConnection:
                    {
                        var jsonToSend = new JObject(new JProperty("Event", msgData_._enMessageEvent.ToString()),
                                                             new JProperty("EventType", msgData_._enMessageType.ToString()));
                        SendAsync(jsonToSend.ToString());
                    }
                    break;

                case WSMsgEvent.InCallAccepted:
                    {
                        var jsonToSend = new JObject(new JProperty("Event", msgData_._enMessageEvent.ToString()),
                                                     new JProperty("EventType", msgData_._enMessageType.ToString()),
                                                     new JProperty("CallID", msgData_._callDetails._iCallID));
                        SendAsync(jsonToSend.ToString());
                    }
                    break;

                case WSMsgEvent.CallHold:
                    {
                        var jsonToSend = new JObject(new JProperty("Event", msgData_._enMessageEvent.ToString()),
                                                     new JProperty("EventType", msgData_._enMessageType.ToString()),
                                                     new JProperty("CallID", msgData_._callDetails._iCallID));
                        SendAsync(jsonToSend.ToString());
                    }
                    break;

                case WSMsgEvent.HeldCallResumed:
                    {
                        var jsonToSend = new JObject(new JProperty("Event", msgData_._enMessageEvent.ToString()),
                                                     new JProperty("EventType", msgData_._enMessageType.ToString()),
                                                     new JProperty("CallID", msgData_._callDetails._iCallID));
                        SendAsync(jsonToSend.ToString());
                    }
                    break;

                case WSMsgEvent.OutgoingCall:
                    {
                        var jsonToSend = new JObject(new JProperty("Event", msgData_._enMessageEvent.ToString()),
                                                     new JProperty("EventType", msgData_._enMessageType.ToString()),
                                                     new JProperty("CallID", msgData_._callDetails._iCallID));
                        SendAsync(jsonToSend.ToString());
                    }
                    break;

                case WSMsgEvent.CallEnded:
                    {
                        var jsonToSend = new JObject(new JProperty("Event", msgData_._enMessageEvent.ToString()),
                                                     new JProperty("EventType", msgData_._enMessageType.ToString()),
                                                     new JProperty("CallID", msgData_._callDetails._iCallID));
                        SendAsync(jsonToSend.ToString());
                    }
                    break;

                case WSMsgEvent.MuteHeadset:
                    {
                        var jsonToSend = new JObject(new JProperty("Event", msgData_._enMessageEvent.ToString()),
                                                     new JProperty("EventType", msgData_._enMessageType.ToString()));
                        SendAsync(jsonToSend.ToString());
                    }
                    break;

                case WSMsgEvent.UnmuteHeadset:
                    {
                        var jsonToSend = new JObject(new JProperty("Event", msgData_._enMessageEvent.ToString()),
                                                     new JProperty("EventType", msgData_._enMessageType.ToString()));
                        SendAsync(jsonToSend.ToString());
                    }
                    break;

                case WSMsgEvent.SetPresence:
                    {
                        // State comes from the presence struct. This is the only case whose JSON
                        // text is also logged at Info level.
                        var jsonToSend = new JObject(new JProperty("Event", msgData_._enMessageEvent.ToString()),
                                                     new JProperty("EventType", msgData_._enMessageType.ToString()),
                                                     new JProperty("State", msgData_._spPresenceState.presence_state));
                        SendAsync(jsonToSend.ToString());
                        log.Info(jsonToSend.ToString());
                    }
                    break;

                default:
                    break;
            }
        }

        public void AddObserver(ISDKEventHandler sdkEventListner_)
        {
            // An observer already in the list is ignored, so each one is notified at most once per
            // event.
            if (false == this._lstObservers.Contains(sdkEventListner_))
            {
                this._lstObservers.Add(sdkEventListner_);
            }
        }

        public void RemoveObserver(ISDKEventHandler sdkEventListner_)
        {
                // Removing an observer that is not registered does nothing.
                this._lstObservers.Remove(sdkEventListner_);
        }
    }
}
