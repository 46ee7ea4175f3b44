/*
 * Keeps one WebSocket to the server, used to send serialized requests and to raise events for the
 * replies. Connect and Send open the socket through Open, which serializes connection attempts
 * under a lock and starts a background ReceiveLoop for each socket it opens. That loop hands each
 * incoming text message to OnMessage, which raises the delivery or response event. When the socket
 * ends, the loop disposes it and retries Open every two seconds while both the reconnect option
 * and auto-connect are on. All sends share one semaphore, so only one runs at a time.
 */
using System;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Logger;
using Newtonsoft.Json;

namespace ServerApi
{
    /// <summary>
    /// WebSocket to the server, which relays requests to the phone and brings back its delivery
    /// report and its response. Connecting switches auto-connect on and DisableAutoConnect switches
    /// it off; while it is on, a dropped socket reconnects by itself if the Api was built with
    /// autoReconnect.
    /// </summary>
    public class SocketIO
    {
        /// <summary>
        /// Bounds both the connect handshake in Open and the close in Disconnect, at ten seconds
        /// each.
        /// </summary>
        private const int CONNECT_TIMEOUT_MS = 10000;
        /// <summary>
        /// Pause before each reconnect attempt, so a server that stays down gets one try every two
        /// seconds rather than a tight loop.
        /// </summary>
        private const int RECONNECT_DELAY_MS = 2000;
        private readonly Uri _uri;
        private readonly string _token;
        private readonly IWebProxy _proxy;
        private readonly bool _autoReconnect;
        /// <summary>
        /// Held across the whole of Open, so two callers cannot both see a closed socket and each
        /// open one.
        /// </summary>
        private readonly object _connectLock = new object();
        /// <summary>
        /// ClientWebSocket allows only one outstanding send at a time, so Send calls from different
        /// threads queue on this.
        /// </summary>
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
        private ClientWebSocket _socket;
        /// <summary>
        /// Sent as the Device-Id header on each new connection, so a later reconnect reuses the
        /// last value set.
        /// </summary>
        private string _deviceId;
        /// <summary>
        /// Volatile because callers write it while the receive loop's pool thread reads it to
        /// decide whether to reconnect.
        /// </summary>
        private volatile bool _autoConnect;

        /// <summary>
        /// True when the phone got the request, false when the server could not deliver it.
        /// </summary>
        public event EventHandler<bool> RequestDeliveryEventHandler;
        public event EventHandler<SocketResponse?> SocketResponseReadyEventHandler;

        internal SocketIO(Uri uri, string token, IWebProxy proxy, bool autoReconnect, string deviceId)
        {
            _uri = uri;
            _token = token;
            _proxy = proxy;
            _autoReconnect = autoReconnect;
            _deviceId = deviceId;
        }

        public void Connect(string deviceId)
        {
            // The id is stored before opening. When a socket is already open, Open returns early,
            // so the new id reaches the server only on the next connection.
            _deviceId = deviceId;
            Connect();
        }

        /// <summary>
        /// Registers this PC by its token, and by the device id when one is known. Does nothing
        /// when already connected.
        /// </summary>
        public void Connect()
        {
            _autoConnect = true;
            Open();
        }

        public Task ConnectAsync()
        {
            // Runs the blocking connect on a pool thread; its exceptions surface when the task is
            // awaited.
            return Task.Run(() => Connect());
        }

        public bool IsConnected()
        {
            return _socket?.State == WebSocketState.Open;
        }

        /// <summary>
        /// Closes the socket. Without reconnect, auto-connect is switched off first, so the socket
        /// stays closed until the next connect.
        /// </summary>
        public void Disconnect(bool reconnect)
        {
            if (!reconnect)
            {
                _autoConnect = false;
            }
            // Read once into a local, so the state check and the close act on the same socket even
            // if a reconnect replaces the field meanwhile.
            ClientWebSocket socket = _socket;
            if (socket?.State != WebSocketState.Open)
            {
                return;
            }
            try
            {
                using (var timeout = new CancellationTokenSource(CONNECT_TIMEOUT_MS))
                {
                    // Only this side's close frame is sent here. The receive loop then gets the
                    // server's close, ends and disposes the socket. With reconnect true,
                    // auto-connect stays on, so that loop opens a new socket after the delay when
                    // autoReconnect is set.
                    socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", timeout.Token).GetAwaiter().GetResult();
                }
                Log.Info("Socket disconnected.");
            }
            catch (Exception e)
            {
                Log.Warn("Failed to close the socket. Error: " + e.Message);
                // Abort forces the socket closed, so the receive loop ends even when the close
                // handshake failed or timed out.
                socket.Abort();
            }
        }

        public void DisableAutoConnect()
        {
            _autoConnect = false;
        }

        /// <summary>
        /// Connects first when not connected. Without waitForResponse no events come back for the
        /// request.
        /// </summary>
        public void Send(SocketRequest request, bool waitForResponse = true)
        {
            // Connect also switches auto-connect back on, so sending after DisableAutoConnect
            // re-enables reconnection. A failed connect throws out of Send before anything is
            // serialized.
            if (!IsConnected())
            {
                Connect();
            }
            // The anonymous type's member names become the JSON keys, so they are written in
            // camelCase here; RequestID 7, for example, goes out as "requestId":7.
            string json = JsonConvert.SerializeObject(new
            {
                type = "request",
                requestId = request.RequestID,
                deviceId = request.DeviceID,
                message = request.Message,
                obrToken = request.OBRToken,
                proximityId = request.ProximityID,
                channelId = request.ChannelID,
                waitForResponse
            });
            _sendLock.Wait();
            try
            {
                // Each request goes out as one complete text frame. A send on a dropped socket
                // throws and is rethrown with the request id.
                _socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(json)), WebSocketMessageType.Text, true, CancellationToken.None).GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                throw new Exception($"Failed to send request {request.RequestID} on the socket. Error: {e.Message}", e);
            }
            finally
            {
                _sendLock.Release();
            }
        }

        private void Open()
        {
            lock (_connectLock)
            {
                // A second caller that waited on the lock finds the first caller's socket open and
                // returns without connecting again.
                if (IsConnected())
                {
                    return;
                }
                var socket = new ClientWebSocket();
                if (_proxy != null)
                {
                    socket.Options.Proxy = _proxy;
                }
                // Headers are fixed at the handshake, so this connection carries the token and
                // device id as they are now.
                if (!string.IsNullOrEmpty(_token))
                {
                    socket.Options.SetRequestHeader("Authorization", "Bearer " + _token);
                }
                if (!string.IsNullOrEmpty(_deviceId))
                {
                    socket.Options.SetRequestHeader("Device-Id", _deviceId);
                }
                try
                {
                    using (var timeout = new CancellationTokenSource(CONNECT_TIMEOUT_MS))
                    {
                        socket.ConnectAsync(_uri, timeout.Token).GetAwaiter().GetResult();
                    }
                }
                catch (Exception e)
                {
                    // The failed socket is disposed and _socket keeps its previous value, so
                    // IsConnected stays false. The exception reaches Connect, Send or the
                    // reconnect loop, which logs it and retries.
                    socket.Dispose();
                    throw new Exception($"Failed to connect the socket to {_uri}. Error: {e.GetBaseException().Message}", e);
                }
                _socket = socket;
                Log.Info($"Socket connected to {_uri}.");
                // The loop gets this socket instance rather than the field, so it always disposes
                // the socket it served, even after a newer one has replaced it.
                Task.Run(() => ReceiveLoop(socket));
            }
        }

        private async Task ReceiveLoop(ClientWebSocket socket)
        {
            // Messages longer than 8192 bytes arrive in several chunks. The inner loop appends
            // them until EndOfMessage, so OnMessage always gets a whole message.
            var buffer = new byte[8192];
            try
            {
                while (socket.State == WebSocketState.Open)
                {
                    using (var message = new MemoryStream())
                    {
                        WebSocketReceiveResult result;
                        do
                        {
                            result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                            message.Write(buffer, 0, result.Count);
                        }
                        while (!result.EndOfMessage);

                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            // CloseReceived means the server closed first, so sending this side's
                            // close completes the handshake. When Disconnect closed first, the
                            // state is already Closed and nothing more is sent.
                            if (socket.State == WebSocketState.CloseReceived)
                            {
                                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                            }
                            break;
                        }
                        OnMessage(Encoding.UTF8.GetString(message.ToArray()));
                    }
                }
            }
            catch (Exception e)
            {
                Log.Warn("Socket dropped. Error: " + e.Message);
            }
            // Reached both after a close and after an error, so the socket is disposed either way
            // before any reconnect.
            socket.Dispose();

            // Each failed Open is logged and retried after the delay. A successful one starts its
            // own receive loop and makes IsConnected true, which ends this one.
            while (_autoReconnect && _autoConnect && !IsConnected())
            {
                await Task.Delay(RECONNECT_DELAY_MS);
                try
                {
                    // Checked again after the delay, because DisableAutoConnect or
                    // Disconnect(false) may have run during it.
                    if (_autoConnect)
                    {
                        Open();
                    }
                }
                catch (Exception e)
                {
                    Log.Warn("Socket reconnection failed. Error: " + e.Message);
                }
            }
        }

        private void OnMessage(string json)
        {
            try
            {
                // Newtonsoft matches names case-insensitively, so the server's camelCase keys fill
                // these PascalCase properties.
                var message = JsonConvert.DeserializeObject<SocketMessage>(json);
                if (message?.Type == "delivery")
                {
                    // Handlers run on the receive loop's thread, so the next message is not read
                    // until they return. Exceptions they throw are caught below and do not end the
                    // loop.
                    RequestDeliveryEventHandler?.Invoke(this, message.Delivered);
                }
                else if (message?.Type == "response")
                {
                    SocketResponseReadyEventHandler?.Invoke(this, new SocketResponse { RequestID = message.RequestId, Data = message.Data, GetInfo = message.GetInfo });
                }
                else
                {
                    Log.Warn("Unknown socket message: " + json);
                }
            }
            catch (Exception e)
            {
                Log.Error($"Failed to handle the socket message {json}. Error: {e.Message}");
            }
        }

        /// <summary>
        /// One flat shape serves every incoming message: a delivery fills Delivered, and a response
        /// fills RequestId, Data and GetInfo. Unused fields keep their defaults.
        /// </summary>
        private class SocketMessage
        {
            public string Type { get; set; }
            /// <summary>
            /// Same type as SocketRequest.RequestID, so a response's id compares directly with the
            /// id a request was sent with.
            /// </summary>
            public ushort RequestId { get; set; }
            public bool Delivered { get; set; }
            public string Data { get; set; }
            public string GetInfo { get; set; }
        }
    }
}
