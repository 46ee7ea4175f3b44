/*
 * Acts as a FIDO security key for a driver, relaying CTAPHID traffic to a paired smartphone over a
 * Socket.IO connection. OnFidoRequestReceived sorts each packet by type. Init, GetInfo, cancel and
 * invalid packets are answered at once through ServiceManager.WriteToDriver. CBOR commands are
 * converted to BLE framing and sent to the server under a fresh request id, after which a 50 ms
 * timer polls for the matching socket response and writes keepalives until it arrives or 800 ticks
 * pass. Socket events set the delivery flag or abort with an operation-denied error, and a phone
 * response may replace the cached GetInfo reply.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using BluetoothHandler;
using Fido.CTAP;
using PeterO.Cbor;
using Sentry;
using Service.Utilities;
using ServerApi;
using Logger;
using static Fido.CTAP.CtapHidUtils;
using Timer = System.Timers.Timer;

namespace Service.SecurityKeys
{
    using ServiceManager = global::Service.ServiceManager.Service;

    public class SmartphoneFidoSecurityKey
    {
        /// <summary>
        /// True while keepalive packets are being sent to the device through the driver.
        /// </summary>
        public bool SendingKeepalive;
        /// <summary>
        /// Number of leading hex characters dropped from a GetInfo hex string, for both the
        /// built-in default and strings from the phone; with 6, the first three bytes are
        /// discarded.
        /// </summary>
        private const int GET_INFO_START_INDEX = 6;
        /// <summary>
        /// A GetInfo string that is null, empty or shorter than this many characters is ignored and
        /// the built-in default is used instead.
        /// </summary>
        private const int GET_INFO_MIN_LENGHT = 20;
        private const short KEEP_ALIVE_INTERVAL_MS = 50; //the keep alive interval is 100 in the standard. For improving the performance we are sending the keep alive more frequent.
        /// <summary>
        /// With the 50 ms interval, 800 ticks give about 40 seconds of waiting before
        /// CTAP1_ERR_TIMEOUT is written.
        /// </summary>
        private const short MAX_KEEP_ALIVE_COUNT = 800;
        /// <summary>
        /// Hex-encoded GetInfo reply used until the phone supplies one; UpdateGetInfo strips its
        /// first GET_INFO_START_INDEX characters before use.
        /// </summary>
        private const string GETINFO = "83004500a50181684649444f5f325f3002816b686d61632d736563726574035039a5647e1853446ca1f6a79bae9f5bc704a462726bf5627570f5627576f564706c6174f405190800";
        /// <summary>
        /// Sent as the socket message body when the platform cancels a pending request.
        /// </summary>
        private const string CANCEL_REQUEST = "BE0000";
        private Api _api;
        /// <summary>
        /// Last socket response whose RequestID matched _requestID when it arrived; set by the
        /// socket handler and consumed and cleared by the timer through GetResponse.
        /// </summary>
        private SocketResponse? _response;
        private CborSubCommands _commandType;
        /// <summary>
        /// Channel of the most recent request; keepalives, error replies and the GetInfo reply are
        /// all addressed to it.
        /// </summary>
        private byte[] _channelID;
        /// <summary>
        /// Reset to false on every init packet; together with the UP flag it decides when
        /// keepalives switch to UPNEEDED.
        /// </summary>
        private bool _isDelivered; // True if the security key has received its message
        private CtapHid _getInfo;
        private Timer _keepAliveTimer;
        /// <summary>
        /// Pre-incremented before every outgoing socket request, so it holds the id of the latest
        /// request; replies carrying any other id are dropped.
        /// </summary>
        private ushort _requestID;
        /// <summary>
        /// Ticks since the timer started; StopSendingKeepalive resets it, so each new request gets
        /// the full 800-tick budget.
        /// </summary>
        private ushort _keepAliveCount;
        private Advertiser _advertiser;
        /// <summary>
        /// Reset to PROCESSING on each init packet, so a new transaction never starts in UPNEEDED.
        /// </summary>
        private KeepaliveType _keepaliveType = KeepaliveType.PROCESSING;

        public SmartphoneFidoSecurityKey()
        {
            _channelID = new byte[4];
            _requestID = 0;
            // Loads the default GetInfo packet; it must come after _channelID is allocated because
            // the packet is built with that channel.
            UpdateGetInfo(null);
            _keepAliveTimer = new Timer(KEEP_ALIVE_INTERVAL_MS);
            _keepAliveTimer.Elapsed += OnKeepAliveTimerEvent;

            if (ServiceManager.GlobalConfig.PairedDevice != null)
            {
                _api = new Api(ServiceManager.GlobalConfig.IdmpServerAddress, ServiceManager.GlobalConfig.BaseUrlAddress, ServiceManager.GlobalConfig.ServerType, ServiceManager.GlobalConfig.Token, Utils.GetProxy(), true, ServiceManager.GlobalConfig.PairedDevice.DeviceID, useSocket: true);
            }
            else
            {
                _api = new Api(ServiceManager.GlobalConfig.IdmpServerAddress, ServiceManager.GlobalConfig.BaseUrlAddress, ServiceManager.GlobalConfig.ServerType, ServiceManager.GlobalConfig.Token, Utils.GetProxy(), true, useSocket: true);
            }
            try
            {
                // Application info goes to the server only when the stored version or PC name
                // differs; a failure is logged and the stored values are then left unchanged.
                if (Utils.IsAppUpdated(ServiceManager.GlobalConfig) || Utils.IsPcNameChanged(ServiceManager.GlobalConfig))
                {
                    _api.SendApplicationInfo(Utils.GetApplicationVersion());
                    ServiceManager.GlobalConfig.AppVersion = Utils.GetApplicationVersion();
                    ServiceManager.GlobalConfig.PCName = Environment.MachineName;
                    ServiceManager.GlobalConfig.Save();
                }
            }
            catch (Exception e)
            {
                Log.Error("Failed to send application information to the server. Error: " + e.Message);
            }


            // Delivery and response events from the socket drive the whole request cycle, so these
            // handlers must be attached before any CBOR command is forwarded.
            _api.SocketIO.RequestDeliveryEventHandler += OnRequestDelivery;
            _api.SocketIO.SocketResponseReadyEventHandler += SmartPhoneResponseReceived;
            _advertiser = new Advertiser();
        }

        /// <summary>
        /// Builds a new Api from the current global config, using the device-id constructor when a
        /// device is paired, and attaches both socket handlers to its socket so later events reach
        /// this instance.
        /// </summary>
        public void ReinitializeApi()
        {
            if (ServiceManager.GlobalConfig.PairedDevice != null)
            {
                _api = new Api(ServiceManager.GlobalConfig.IdmpServerAddress, ServiceManager.GlobalConfig.BaseUrlAddress, ServiceManager.GlobalConfig.ServerType, ServiceManager.GlobalConfig.Token, Utils.GetProxy(), true, ServiceManager.GlobalConfig.PairedDevice.DeviceID, useSocket: true);
            }
            else
            {
                _api = new Api(ServiceManager.GlobalConfig.IdmpServerAddress, ServiceManager.GlobalConfig.BaseUrlAddress, ServiceManager.GlobalConfig.ServerType, ServiceManager.GlobalConfig.Token, Utils.GetProxy(), true, useSocket:true);
            }

            _api.SocketIO.RequestDeliveryEventHandler += OnRequestDelivery;
            _api.SocketIO.SocketResponseReadyEventHandler += SmartPhoneResponseReceived;
        }

        /// <summary>
        /// Every path that ends a request comes through here: it stops the tick timer, clears the
        /// counter and disables socket auto-connect.
        /// </summary>
        public void StopSendingKeepalive()
        {
            _keepAliveTimer.Stop();
            SendingKeepalive = false;
            _keepAliveCount = 0;
            _api.SocketIO.DisableAutoConnect();
            Log.Info("KeepAlive sending timer stopped.");
        }

        /// <summary>
        /// Does not reset _keepAliveCount; it relies on StopSendingKeepalive or the field default
        /// having left it at zero.
        /// </summary>
        public void StartSendingKeepalive()
        {
            _keepAliveTimer.Start();
            SendingKeepalive = true;
            Log.Info("KeepAlive sending timer started.");
            Log.Info($"Keepalive type: {_keepaliveType}");

        }

        /// <summary>
        /// Handles any CTAP commands got from the application layer through the driver
        /// </summary>
        /// <param name="request">received message</param>
        public void OnFidoRequestReceived(CtapHid request)
        {
            Log.Info($"FIDO request received.");
            // Any new packet, including a cancel, ends polling for the previous request before the
            // new one is handled.
            if (SendingKeepalive)
            {
                // could be received cancel.
                // Upon receiving of a CancelCommand, the Authenticator SHOULD discard the content of any previously-issued (and still pending) request on this channel.
                StopSendingKeepalive();
            }
            // Stored before dispatch so every reply for this request, including later keepalives,
            // uses this channel.
            _channelID = request.ChannelId;

            CtapHid response;
            if (IsInitPacket(request))
            {

                // Without a paired phone or active OBR, nothing is written back and the init goes
                // unanswered.
                if (!Utils.HasPairedDevice() && !Utils.IsObrActive())
                {
                    Log.Warn("No smart phone has been paired and OBR is not active. FIDO request ignored.");
                    return;
                }

                // Advertising and the socket connect run in the background so the init reply is
                // not delayed; connection exceptions are swallowed.
                Task.Run(() =>
                {
                    _advertiser.Start(40000);
                    try
                    {
                        if (!_api.SocketIO.IsConnected())
                            _api.SocketIO.ConnectAsync();
                    }
                    catch (Exception)
                    {
                    }
                });

                _keepaliveType = KeepaliveType.PROCESSING;
                _isDelivered = false;
                response = MakeInitResponse(request);
                Log.Info("FIDO CTAP command processed: Init");
            }
            else if (IsGetInfoPacket(request))
            {
                _commandType = CborSubCommands.GetInfo;
                // The property getter stamps the current channel id onto the cached packet before
                // returning it.
                response = GetInfoResponse;
                Log.Info("FIDO CTAP command processed: GetInfo");
            }
            else if (IsCancelCommand(request))

            {
                // The cancel is forwarded asynchronously while the platform is told immediately
                // with CTAP2_ERR_KEEPALIVE_CANCEL.
                SendCancelToServer(request);
                response = MakeCborResponse(CtapStatusCode.CTAP2_ERR_KEEPALIVE_CANCEL, request.ChannelId);
                Log.Info("FIDO CTAP command processed: Cancel");
            }
            else if (IsCborPacket(request))
            {
                if (IsMakeCredential(request) || IsGetAssertion(request))
                {
                    if (IsMakeCredential(request))
                    {
                        _commandType = CborSubCommands.MakeCredential;
                        // GetAssertion does not set this flag, so for it the flag comes from an
                        // earlier successful delivery event or a prior MakeCredential.
                        _isDelivered = true; // we send make credentail packet only when we are sure that the FIDO platform has got the init packet.
                    }
                    else
                    {
                        _commandType = CborSubCommands.GetAssertion;
                    }

                    // For example, a GetAssertion with UP that arrives before any delivery event
                    // keeps sending PROCESSING keepalives.
                    if (HasUP(request) && _isDelivered) // when security key receives a request with HasUP set, it must reply back with keep alive CTAPHID_KEEPALIVE_STATUS_UP_NEEDED until it has got the request there
                    {
                        if (_keepaliveType != KeepaliveType.UPNEEDED)
                        {
                            Log.Info($"Keepalive type changed to: {KeepaliveType.UPNEEDED}");
                            _keepaliveType = KeepaliveType.UPNEEDED;
                        }
                    }
                }
                else if (IsClientPin(request))
                {
                    _commandType = CborSubCommands.ClientPin;
                }
                // No immediate reply: the phone's answer arrives later over the socket and is
                // written by the timer, which starts only after the request has been queued.
                OnCBORCommandReceived(request);
                response = null;
                Log.Info($"FIDO CTAP command processed: CBOR({_commandType})");
                StartSendingKeepalive();
            }
            else
            {
                // Any packet matching none of the known types is rejected on its own channel.
                response = MakeCborResponse(CtapStatusCode.CTAP1_ERR_INVALID_COMMAND, request.ChannelId);
                Log.Warn("Invalid FIDO CTAP command!");
            }
            
            if(response != null)
            {
                try
                {
                    ServiceManager.WriteToDriver(response);
                }
                catch (Exception e)
                {
                    Log.Error("Failed to send response to FIDO platform. Error; " + e.Message);
                    // A failed write also ends any keepalive loop, so the timer does not keep
                    // writing to a broken channel.
                    StopSendingKeepalive();
                }
            }
        }

        /// <summary>
        /// Success only marks the request as delivered; failure stops the keepalive loop and
        /// reports CTAP2_ERR_OPERATION_DENIED on the last channel used.
        /// </summary>
        public void OnRequestDelivery(object sender, bool success)
        {
            if(success)
            {
                _isDelivered = true; // we send make credential only when the FIDO platform has got the init packet
                return;
            }

            StopSendingKeepalive();
            try
            {
                ServiceManager.WriteToDriver(MakeCborResponse(CtapStatusCode.CTAP2_ERR_OPERATION_DENIED, _channelID));
            }
            catch (Exception e)
            {
                Log.Error("Failed to send CTAP2_ERR_OPERATION_DENIED to FIDO platform. Error; " + e.Message);
            }
        }
        /// <summary>
        /// Reconnects only when an Api and socket exist but are disconnected, passing the paired
        /// device id when one is configured.
        /// </summary>
        public void CheckSocket()
        {
            if (_api != null && _api.SocketIO != null && !_api.SocketIO.IsConnected())
            {
                if (ServiceManager.GlobalConfig.PairedDevice != null)
                {
                    _api.SocketIO.Connect(ServiceManager.GlobalConfig.PairedDevice.DeviceID);
                }
                else
                {
                    _api.SocketIO.Connect();
                }

            }

        }

        public void DisconnectSocket()
        {
            _api.SocketIO?.Disconnect(false);
        }
        /// <summary>
        /// The getter mutates and returns the same cached instance each time, so every GetInfo
        /// reply uses the current channel.
        /// </summary>
        private CtapHid GetInfoResponse
        {
            get
            {
                _getInfo.ChannelId = _channelID;
                return _getInfo;
            }
            set => _getInfo = value;
        }

        private enum GetInfoType
        {
            None,
            ClientPin,
            NoneClientPin
        }

        /// <summary>
        /// Turns the bytes back into hex, drops the first two hex characters (one byte), and
        /// decodes the rest as CBOR; in the map at key 4, clientPin wins over uv, so a map holding
        /// both gives ClientPin, and a missing key 4 or neither option gives None.
        /// </summary>
        private GetInfoType CheckGetInfoType(byte[] getInfo)
        {
            CBORObject cbor = CBORObject.DecodeFromBytes(Utils.StringToByteArray(BitConverter.ToString(getInfo).Replace("-", string.Empty).Substring(2)));
            // 0x04 index is where the options are stored.
            if (cbor.ContainsKey(4))
            {
                if (cbor[4].ContainsKey("clientPin"))
                {
                    return GetInfoType.ClientPin;
                }
                else if (cbor[4].ContainsKey("uv"))
                {
                    return GetInfoType.NoneClientPin;
                }
                return GetInfoType.None;
            }

            return GetInfoType.None;
        }

        /// <summary>
        /// For example, a 30-character string loses its first 6 characters, leaving 24 hex
        /// characters, which become 12 bytes; the packet is then built as a CTAPHID_CBOR message of
        /// length 12 on the current channel.
        /// </summary>
        private void UpdateGetInfo(string getInfo)
        {
            byte[] getInfoBytes;
            if (string.IsNullOrEmpty(getInfo) || getInfo.Length < GET_INFO_MIN_LENGHT)
            {
                getInfoBytes = Utils.StringToByteArray(GETINFO.Substring(GET_INFO_START_INDEX));
            }
            else
            {
                getInfoBytes = Utils.StringToByteArray(getInfo.Substring(GET_INFO_START_INDEX));
            }

            GetInfoResponse = new CtapHid(_channelID, (byte)CtapHidCmd.CTAPHID_CBOR, 0x00, (byte)getInfoBytes.Length, getInfoBytes);
        }

        /// <summary>
        /// The counter is incremented before the check, so ticks 1 to 799 send keepalives and tick
        /// 800 writes the timeout; once a response is found it is written and the loop stops
        /// whether or not the write succeeds.
        /// </summary>
        private void OnKeepAliveTimerEvent(object sender, EventArgs args)
        {
            _keepAliveCount++;
                 
            CtapHid response = GetResponse();
            if (response == null)
            {
                if (_keepAliveCount < MAX_KEEP_ALIVE_COUNT)
                {
                    try
                    {
                        ServiceManager.WriteToDriver(MakeKeepalivePacket(_channelID,_keepaliveType));
                    }
                    catch (Exception e)
                    {
                        Log.Error("Failed to send keepalive to FIDO platform. Error; " + e.Message);
                        StopSendingKeepalive();
                    }
                }
                else
                {
                    Log.Error("FIDO CTAP process timed out.");
                    try
                    {
                        ServiceManager.WriteToDriver(MakeCborResponse(CtapStatusCode.CTAP1_ERR_TIMEOUT, _channelID));
                    }
                    catch (Exception e)
                    {
                        Log.Error("Failed to send timeout message to FIDO platform. Error; " + e.Message);
                    }
                    finally
                    {
                        StopSendingKeepalive();
                    }
                }
            }
            else
            {
                try
                {
                    ServiceManager.WriteToDriver(response);
                }
                catch (Exception e)
                {
                    Log.Error("Failed to send response to FIDO platform. Error; " + e.Message);
                }
                finally
                {
                    StopSendingKeepalive();
                }
            }
        }

        /// <summary>
        /// The channel id is sent as uppercase hex without dashes; for example, bytes 01 02 AB CD
        /// become "0102ABCD". In OBR mode the OBR access token is sent with a null device id, and
        /// otherwise the paired device id is sent with a null token. A send failure is only logged
        /// and reported to Sentry, so the platform keeps receiving keepalives until the timeout.
        /// </summary>
        private void OnCBORCommandReceived(CtapHid request)
        {
            string channelIdString = BitConverter.ToString(request.ChannelId).Replace("-", "");
            CtapBle bleRequest = request.ToFidoBle();
            if (Utils.IsObrActive())
            {
                Task.Run(() => { 
                    try
                    {
                        _api.SocketIO.Send(new SocketRequest() { RequestID = ++_requestID, DeviceID = null, Message = bleRequest.ToString(), OBRToken = ServiceManager.GlobalConfig.OBR.AccessToken, ProximityID = _advertiser.advertisingDataHex, ChannelID = channelIdString});
                    }
                    catch (Exception e)
                    {
                        SentrySdk.CaptureException(e);
                        Log.Error(String.Format("Failed to send data on socket in OBR mode. Error: {0}, {1}", e.Message, e.Data));
                    }
                });
            }
            else
            {
                Task.Run(()=>
                {
                    try
                    {
                        _api.SocketIO.Send(new SocketRequest() { RequestID = ++_requestID, DeviceID = ServiceManager.GlobalConfig.PairedDevice.DeviceID, Message = bleRequest.ToString(), OBRToken = null, ProximityID = _advertiser.advertisingDataHex, ChannelID = channelIdString });
                    }
                    catch (Exception e)
                    {
                        SentrySdk.CaptureException(e);
                        Log.Error(String.Format("Failed to send data on socket in normal mode. Error: {0}, {1}", e.Message, e.Data));
                    }
                });
            }
        }
        /// <summary>
        /// Only the reply to the current request id is stored; a mismatched or null response also
        /// clears any reply stored earlier.
        /// </summary>
        private void SmartPhoneResponseReceived(object sender, SocketResponse? response)
        {
            Log.Info($"Smartphone response: {response}");
            if (response?.RequestID != _requestID)
            {
                Log.Info($"Smartphone response ignored due to request id mismatch. Waiting for requst with id:{_requestID}");
                _response =  null;
                return;
            }
            _response = response;
        }

        /// <summary>
        /// The id is checked again because a cancel may have advanced _requestID after the reply
        /// was stored. Any GetInfo update is applied before the BLE data is converted to CTAPHID on
        /// the current channel. Clearing _response ensures each reply is written only once.
        /// </summary>
        private CtapHid GetResponse()
        {
            if(!_response.HasValue)
            {
                return null;
            }
            if (_response?.RequestID != _requestID)
            {
                _response = null;
                return null;
            }
            
            if(!string.IsNullOrEmpty(_response?.GetInfo))
            {
                UpdateGetInfo(_response?.GetInfo);
            }
            
            CtapHid response = new CtapBle(_response?.Data).ToFidoCtapHid(_channelID);
            _response = null;
            return response;
        }

        /// <summary>
        /// Sent in the background without waiting for a reply. Incrementing the request id makes
        /// any late reply to the cancelled request fail the id check. The log line prints the id
        /// from before that increment.
        /// </summary>
        private void SendCancelToServer(CtapHid request)
        {
            Task.Run(()=>
            {
                Log.Info($"Sending cancel to the server. Task id: {_requestID}");
                try
                {
                    string channelIdString = BitConverter.ToString(request.ChannelId).Replace("-", "");
                    _api.SocketIO.Send(new SocketRequest() {
                        RequestID = ++_requestID, 
                        DeviceID = Utils.IsObrActive() ? null : ServiceManager.GlobalConfig.PairedDevice.DeviceID,
                        Message = CANCEL_REQUEST, 
                        OBRToken = Utils.IsObrActive() ? ServiceManager.GlobalConfig.OBR.AccessToken : null, 
                        ProximityID = null, 
                        ChannelID = channelIdString}, 
                        waitForResponse:false);
                    
                }
                catch (Exception e)
                {
                    Log.Error("Faild to send cancel to the server. Error: " + e.Message);
                }
            });
        }
    }
}
