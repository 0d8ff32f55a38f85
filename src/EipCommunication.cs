/*
 * Opens and drives client connections for encapsulated CIP messaging over plain TCP, TLS, DTLS,
 * and a CIP class 3 connection layered on one of those, all behind the shared Connection
 * interface. Each transport is used in the order Connect (SendConnectRequest then
 * ReceiveConnectResponse), then any number of send and receive exchanges, then Close. The TCP and
 * TLS variants keep a session id and a sender-context counter from registration until close.
 * CipExplicitClient sits on top: it serialises a CIP request, wraps it in the packet format for
 * the connection's type, sends it, and unwraps and parses the reply. The outer EipCommunication
 * object separately owns UDP sockets for broadcast or unicast requests and for sending and
 * receiving I/O datagrams, with one shared timeout value.
 */
using System;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using System.Diagnostics;
using LibDtlsClient;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Collections.Generic;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Crypto.Tls;
using Org.BouncyCastle.Asn1.X509;

namespace LibEtherNetIPV2
{
    public class EipCommunication
    {
        /// <summary>
        /// Size of every receive buffer in this file; each receive below makes one read of at most
        /// this many bytes and works only on what that read returned.
        /// </summary>
        const int MAX_MSG_SIZE = 1600;
        /// <summary>
        /// Identifies the transport behind a Connection; CipExplicitClient switches on it to choose
        /// how requests are wrapped and replies unwrapped.
        /// </summary>
        public enum ConnectionType
        {
            CONNTYPE_CIP_CLASS3,
            CONNTYPE_ENCAP_UDP,
            CONNTYPE_ENCAP_TCP,
            CONNTYPE_ENCAP_TLS,
            CONNTYPE_ENCAP_DTLS
        }
        /// <summary>
        /// Common contract for all transports: Connect (or SendConnectRequest followed by
        /// ReceiveConnectResponse) comes before any data exchange and Close comes last. On the TCP
        /// and TLS transports sendData and sendUnitData differ only in the encapsulation command
        /// used, and receiveData returns the payload after the encapsulation header together with
        /// that header's status.
        /// </summary>
        public interface Connection
        {
            void Connect();
            void SendConnectRequest();
            void ReceiveConnectResponse();
            void sendData(string data);
            void sendUnitData(string data);
            string receiveData(out UInt16 encapStatus);
            void Close();

            ConnectionType GetConnectionType();

            string GetRemoteIp();
        }


        /// <summary>
        /// Opens a CIP class 3 connection by sending a Forward Open request over an existing
        /// unconnected connection, then routes connected traffic through it. It owns no socket:
        /// every byte goes through ucmmConnection, which must already be connected and registered
        /// before Connect is called here.
        /// </summary>
        public class CipClass3Connection : Connection, IDisposable
        {
            Connection ucmmConnection;

            /// <summary>
            /// Used unchanged by both the Forward Open and the Forward Close request.
            /// </summary>
            byte[] connectionPath = new byte[] { 0x20, 0x02, 0x24, 0x01 };

            /// <summary>
            /// Set only after a successful Forward Open reply and cleared only after a successful
            /// Forward Close; SendConnectRequest refuses to run while it is set.
            /// </summary>
            bool fConnected;

            /// <summary>
            /// Connection id taken from the Forward Open reply; CipExplicitClient reads it to
            /// address connected messages, so it stays 0 until ReceiveConnectResponse succeeds.
            /// </summary>
            public UInt32 connectionId_ot;
            /// <summary>
            /// Sequence count that CipExplicitClient puts into each connected message and then
            /// increments; as a UInt16 it wraps from 65535 back to 0 in the default unchecked
            /// context.
            /// </summary>
            public UInt16 seqCnt;

            Messages.Trigger trigger;
            Messages.TransportType ttype_ot;
            Messages.TransportType ttype_to;
            Messages.Priority prio_ot;
            Messages.Priority prio_to;

            /// <summary>
            /// Requested packet intervals for each direction, passed unchanged into the Forward
            /// Open.
            /// </summary>
            UInt32 rpi_ot;
            UInt32 rpi_to;

            UInt32 size_ot;
            UInt32 size_to;

            bool isFixedSize_ot;
            bool isFixedSize_to;

            bool isExclusiveOwner_ot;
            bool isExclusiveOwner_to;

            byte timeoutMultiplier;
            /// <summary>
            /// Starts as a random or caller-chosen value and is replaced by the value echoed in the
            /// Forward Open reply.
            /// </summary>
            UInt16 connectionSerialNumber;

            /// <summary>
            /// Convenience constructor with a fixed parameter set for both directions; only the
            /// connection serial number varies between instances.
            /// </summary>
            public CipClass3Connection(Connection ucmmConnection)
            {
                this.ucmmConnection = ucmmConnection;
                trigger = Messages.Trigger.ApplicationTriggered;
                ttype_ot = Messages.TransportType.PointToPoint;
                ttype_to = Messages.TransportType.PointToPoint;
                prio_ot = Messages.Priority.Low;
                prio_to = Messages.Priority.Low;
                rpi_ot = 5000000;
                rpi_to = 5000000;
                size_ot = 511;
                size_to = 511;
                isFixedSize_ot = false;
                isFixedSize_to = false;
                isExclusiveOwner_ot = true;
                isExclusiveOwner_to = true;
                timeoutMultiplier = 2;
                // Random.Next returns a non-negative int and the cast keeps its low 16 bits, so
                // for example 70000 becomes 4464.
                connectionSerialNumber = (UInt16)(new Random()).Next();
                connectionId_ot = 0;
                fConnected = false;
                seqCnt = 0;
            }

            /// <summary>
            /// Lets the caller choose every Forward Open parameter; nothing is checked here, so
            /// each value reaches the request exactly as given.
            /// </summary>
            public CipClass3Connection(Connection ucmmConnection, Messages.Trigger trigger, Messages.TransportType ttype_ot, Messages.TransportType ttype_to, Messages.Priority prio_ot, Messages.Priority prio_to, UInt32 rpi_ot, UInt32 rpi_to, UInt32 size_ot, UInt32 size_to, bool isFixedSize_ot, bool isFixedSize_to, bool isExclusiveOwner_ot, bool isExclusiveOwner_to, byte timeoutMultiplier, UInt16 connectionSerialNumber)
            {
                this.ucmmConnection = ucmmConnection;
                this.trigger = trigger;
                this.ttype_ot = ttype_ot;
                this.ttype_to = ttype_to;
                this.prio_ot = prio_ot;
                this.prio_to = prio_to;
                this.rpi_ot = rpi_ot;
                this.rpi_to = rpi_to;
                this.size_ot = size_ot;
                this.size_to = size_to;
                this.isFixedSize_ot = isFixedSize_ot;
                this.isFixedSize_to = isFixedSize_to;
                this.isExclusiveOwner_ot = isExclusiveOwner_ot;
                this.isExclusiveOwner_to = isExclusiveOwner_to;
                this.timeoutMultiplier = timeoutMultiplier;
                this.connectionSerialNumber = connectionSerialNumber;
                this.connectionId_ot = 0;
                this.fConnected = false;
                seqCnt = 0;
            }

            public void Dispose()
            {
            }

            public string GetRemoteIp()
            {
                return ucmmConnection.GetRemoteIp();
            }

            public ConnectionType GetConnectionType()
            {
                return ConnectionType.CONNTYPE_CIP_CLASS3;
            }
            /// <summary>
            /// Builds a class 3 Forward Open from the stored parameters, wraps it as an unconnected
            /// CPF message and sends it with sendData on the underlying connection, which on TCP or
            /// TLS means a SendRRData command. The reply is read separately by
            /// ReceiveConnectResponse.
            /// </summary>
            public void SendConnectRequest()
            {
                Messages msg = new Messages();
                // Checked before anything is built or sent, so a second open attempt on a live
                // connection puts nothing on the wire.
                if (fConnected)
                {
                    throw new Exception("Already connected");
                }

                string cipRequest = msg.ForwardOpenRequestCip(
                    trigger,
                    ttype_ot,
                    ttype_to,
                    prio_ot,
                    prio_to,
                    rpi_ot,
                    rpi_to,
                    size_ot,
                    size_to,
                    isFixedSize_ot,
                    isFixedSize_to,
                    isExclusiveOwner_ot,
                    isExclusiveOwner_to,
                    connectionPath,
                    timeoutMultiplier,
                    Messages.TransportClass.Class3,
                    true,
                    connectionSerialNumber
                        );

                // Forward Open travels as an unconnected message because no connection exists yet.
                cipRequest = msg.PackUnconnectedCpfMessage(cipRequest);

                ucmmConnection.sendData(cipRequest);
            }
            /// <summary>
            /// Reads one reply from the underlying connection and rejects it on a non-zero
            /// encapsulation status or a non-zero CIP general status before reading any field, so
            /// connectionId_ot, the serial number and fConnected change only on success.
            /// </summary>
            public void ReceiveConnectResponse()
            {
                Messages msg = new Messages();
                UInt16 encapStatus;
                // Blocks according to the underlying transport's receive rules; no extra timeout
                // is added here.
                string receivedData = ucmmConnection.receiveData(out encapStatus);

                if (encapStatus != 0)
                {
                    throw (new Exception("Failed to open CIP class 3 connection, ENCAP status code = " + encapStatus.ToString()));
                }

                // Strip the unconnected CPF wrapping, then the CIP response header, leaving the
                // Forward Open response body.
                receivedData = msg.UnpackUnconnectedCpfMessage(receivedData);
                CipResponse response = new CipResponse();
                response.Parse(receivedData);
                receivedData = response.GetResponseData();



                if (response.general_status != 0)
                {
                    throw (new Exception("Failed to open CIP class 3 connection, CIP status code = " + response.general_status.ToString()));
                }

                //Unpack Response Data
                connectionId_ot = Serialize.unpack_udint(ref receivedData);
                // Each unpack removes its bytes from the front of receivedData through the ref
                // parameter, so these reads must stay in this order or every later value shifts.
                UInt32 connectionId_to = Serialize.unpack_udint(ref receivedData);
                // Replaces the locally chosen serial number with the value in the reply; Close
                // sends this value in the Forward Close.
                connectionSerialNumber = Serialize.unpack_uint(ref receivedData);
                UInt32 vendorId = Serialize.unpack_uint(ref receivedData);
                UInt32 originatorSerialNumber = Serialize.unpack_udint(ref receivedData);
                UInt32 actual_rpi_ot = Serialize.unpack_udint(ref receivedData);
                UInt32 actual_rpi_to = Serialize.unpack_udint(ref receivedData);

                fConnected = true;
            }
            /// <summary>
            /// Blocking open: send the Forward Open and wait for its reply on the same underlying
            /// connection.
            /// </summary>
            public void Connect()
            {
                SendConnectRequest();
                ReceiveConnectResponse();
            }
            /// <summary>
            /// Data on an open class 3 connection always goes out as unit data, so sendData and
            /// sendUnitData behave the same here.
            /// </summary>
            public void sendData(string data)
            {
                sendUnitData(data);
            }
            public void sendUnitData(string data)
            {
                ucmmConnection.sendUnitData(data);
            }
            /// <summary>
            /// Returns the underlying payload unchanged; CipExplicitClient unwraps the connected
            /// CPF message itself.
            /// </summary>
            public string receiveData(out UInt16 encapStatus)
            {
                return ucmmConnection.receiveData(out encapStatus);
            }




            /// <summary>
            /// Sends a Forward Close for connectionSerialNumber as an unconnected message and waits
            /// for its reply. fConnected is cleared only when both the encapsulation and the CIP
            /// status are zero; otherwise an exception leaves it set. The underlying connection
            /// stays open.
            /// </summary>
            public void Close()
            {
                Messages msg = new Messages();
                string cipRequest = msg.ForwardCloseRequestCip(connectionSerialNumber, connectionPath);

                cipRequest = msg.PackUnconnectedCpfMessage(cipRequest);

                ucmmConnection.sendData(cipRequest);

                UInt16 encapStatus;
                string receivedData = ucmmConnection.receiveData(out encapStatus);
                if (encapStatus != 0)
                {
                    throw (new Exception("Failed to close CIP class 3 connection, ENCAP status code = " + encapStatus.ToString()));
                }

                receivedData = msg.UnpackUnconnectedCpfMessage(receivedData);
                CipResponse response = new CipResponse();
                response.Parse(receivedData);
                receivedData = response.GetResponseData();

                if (response.general_status != 0)
                {
                    throw (new Exception("Failed to close CIP class 3 connection, CIP status code = " + response.general_status.ToString()));
                }

                fConnected = false;
            }
        }

        /// <summary>
        /// Plain TCP encapsulation transport. It connects with a bounded wait, registers a session,
        /// stamps every later message with the session id returned by the device and a rising
        /// sender context, and unregisters on Close.
        /// </summary>
        public class UcmmConnection : Connection, IDisposable
        {
            public Socket Socket;
            /// <summary>
            /// Sender-context counter, pre-incremented for every header sent, so the first message
            /// after construction or Close carries 1.
            /// </summary>
            public UInt64 SeqNo;
            /// <summary>
            /// Zero until ReceiveConnectResponse stores the device's session id; Close treats zero
            /// as nothing to unregister.
            /// </summary>
            UInt32 SessionId;
            private int sendReceiveTimeout;
            private string localIp;
            private string remoteIp;

            /// <summary>
            /// Creates an IPv4 TCP socket with Nagle disabled and equal send and receive timeouts.
            /// An empty localIp leaves the local address to the OS; any other value must parse as
            /// an IP address or IPAddress.Parse throws.
            /// </summary>
            private void Initialize(int sendReceiveTimeout, string localIp, string remoteIp)
            {
                this.Socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                Socket.NoDelay = true;
                // Socket timeouts are in milliseconds, and with 0 a blocking Receive or Send waits
                // indefinitely.
                Socket.ReceiveTimeout = sendReceiveTimeout;
                Socket.SendTimeout = sendReceiveTimeout;
                this.remoteIp = remoteIp;
                this.SeqNo = 0;
                this.SessionId = 0;
                this.sendReceiveTimeout = sendReceiveTimeout;
                this.localIp = localIp;

                if (localIp != string.Empty)
                {
                    //Bind to local IP Address...
                    Socket.Bind(new IPEndPoint(IPAddress.Parse(localIp), 0));
                }
            }

            public void Dispose()
            {
                Socket.Close();
            }

            public ConnectionType GetConnectionType()
            {
                return ConnectionType.CONNTYPE_ENCAP_TCP;
            }

            public string GetRemoteIp()
            {
                return remoteIp;
            }

            public UcmmConnection(int sendReceiveTimeout, string localIp, string remoteIp)
            {
                Initialize(sendReceiveTimeout, localIp, remoteIp);
            }

            /// <summary>
            /// Connects to port 44818 of remoteIp with a wait bounded by sendReceiveTimeout, then
            /// sends RegisterSession. With a timeout of 0, WaitOne returns at once before the
            /// connect completes, so the attempt is reported as timed out.
            /// </summary>
            public void SendConnectRequest()
            {
                IAsyncResult result = Socket.BeginConnect(new IPEndPoint(IPAddress.Parse(remoteIp), 44818), null, null);
                bool success = result.AsyncWaitHandle.WaitOne(TimeSpan.FromMilliseconds(sendReceiveTimeout));
                if (!success)
                {
                    throw new SocketException((int)SocketError.TimedOut);
                }
                // EndConnect rethrows any connection error, such as a refused connection, after
                // the wait has completed.
                Socket.EndConnect(result);

                EncapsulationHeader e = new EncapsulationHeader();
                e.Command = (UInt16)EncapsulationHeader.EncapsulationHeaderCommand.RegisterSession;
                e.Length = 4;
                e.Status = 0;
                e.Options = 0;
                // Still 0 here because no session is registered yet.
                e.Session = SessionId;
                e.SenderContext = ++SeqNo;


                string sr = e.serialize();
                // The Length of 4 set above covers exactly the two values appended after the
                // header.
                sr += Serialize.pack("=H", 1);
                sr += Serialize.pack("=H", 0x0000); //Options


                Socket.Send(Serialize.stringToByteArray(sr));
            }

            /// <summary>
            /// Performs only the bounded TCP connect of SendConnectRequest, with no session
            /// registration; SessionId stays 0, so a later Close sends no UnRegisterSession.
            /// </summary>
            public void ConnectSocket()
            {
                IAsyncResult result = Socket.BeginConnect(new IPEndPoint(IPAddress.Parse(remoteIp), 44818), null, null);
                bool success = result.AsyncWaitHandle.WaitOne(TimeSpan.FromMilliseconds(sendReceiveTimeout));
                if (!success)
                {
                    throw new SocketException((int)SocketError.TimedOut);
                }
                Socket.EndConnect(result);
            }

            /// <summary>
            /// Sends the string as bytes with no encapsulation header added; the caller supplies
            /// the whole message.
            /// </summary>
            public void SendRaw(string sRawData)
            {
                Socket.Send(Serialize.stringToByteArray(sRawData));
            }

            /// <summary>
            /// Reads one reply and takes the session id from its header. A parse failure or a
            /// non-zero status throws before SessionId is assigned, so it remains 0.
            /// </summary>
            public void ReceiveConnectResponse()
            {
                EncapsulationHeader responseHeader = new EncapsulationHeader();

                byte[] receiveBuffer = new byte[MAX_MSG_SIZE];
                int nRecv = Socket.Receive(receiveBuffer);
                // Trim the buffer to the bytes actually received before converting it.
                Array.Resize(ref receiveBuffer, nRecv);

                string sRecv = Serialize.byteArrayToString(receiveBuffer);
                if (!responseHeader.ParseHeader(sRecv))
                {
                    throw new Exception("Failed to parse ENCAP response message");
                }

                UInt32 Status = responseHeader.Status;
                if (Status != 0)
                {
                    throw (new Exception("Failed to open encap session, ENCAP status code = " + Status.ToString()));
                }

                // Every later header from this connection carries this id until Close resets it.
                SessionId = responseHeader.Session;
            }

            public void Connect()
            {
                SendConnectRequest();
                ReceiveConnectResponse();
            }


            /// <summary>
            /// Common path for sendData and sendUnitData: builds a header with the current session
            /// id, the payload length and the next sender context, prepends it to data and sends
            /// both in one Send call.
            /// </summary>
            void send(string data, UInt16 encapCommandCode)
            {
                EncapsulationHeader header = new EncapsulationHeader();
                header.Session = SessionId;
                header.Command = encapCommandCode;
                header.Length = (UInt16)data.Length;
                header.Options = 0;
                header.SenderContext = ++SeqNo;

                header.Session = SessionId;
                string sr = header.serialize() + data;
                byte[] srArray = Serialize.stringToByteArray(sr);

                Socket.Send(srArray);
            }

            public void sendData(string data)
            {
                send(data, (UInt16)EncapsulationHeader.EncapsulationHeaderCommand.SendRRData);
            }
            public void sendUnitData(string data)
            {
                send(data, (UInt16)EncapsulationHeader.EncapsulationHeaderCommand.SendUnitData);
            }

            /// <summary>
            /// One Receive of at most MAX_MSG_SIZE bytes. A peer that closed the connection yields
            /// 0 bytes, which becomes a TimeoutException; an expired socket timeout instead
            /// surfaces as the SocketException thrown by Receive.
            /// </summary>
            public string ReceiveRaw()
            {
                byte[] receiveBuffer = new byte[MAX_MSG_SIZE];
                int nRecv = Socket.Receive(receiveBuffer);
                Array.Resize(ref receiveBuffer, nRecv);
                if (nRecv == 0)
                {
                    throw new TimeoutException("Receive timed out or connection closed by peer");
                }
                return Serialize.byteArrayToString(receiveBuffer);
            }

            /// <summary>
            /// Parses the encapsulation header of one received chunk and returns the bytes after
            /// it. The header status is handed to the caller, not thrown, so the caller must check
            /// it.
            /// </summary>
            public string receiveData(out UInt16 encapStatus)
            {
                string sRecv = ReceiveRaw();

                EncapsulationHeader responseHeader = new EncapsulationHeader();


                if (!responseHeader.ParseHeader(sRecv))
                {
                    throw new Exception("Failed to parse ENCAP response message");
                }

                UInt32 Status = responseHeader.Status;
                // The status is narrowed to UInt16 for the caller; the assert fires only in debug
                // builds.
                Debug.Assert(Status <= 0xFFFF);
                encapStatus = (UInt16)Status;

                return responseHeader.GetPayload(sRecv);
            }

            /// <summary>
            /// Unregisters the session if one was registered, then closes the socket and resets the
            /// counters. When the socket is not connected it returns at once, leaving SeqNo and
            /// SessionId unchanged.
            /// </summary>
            public void Close()
            {
                if (Socket.Connected == false)
                {
                    return;
                }
                // A socket opened with ConnectSocket only has no session, so nothing is
                // unregistered for it.
                if (SessionId != 0)
                {
                    EncapsulationHeader header = new EncapsulationHeader();
                    header.Command = (UInt16)EncapsulationHeader.EncapsulationHeaderCommand.UnRegisterSession;
                    header.Length = 0;
                    header.Status = 0;
                    header.Options = 0;
                    header.Session = SessionId;
                    header.SenderContext = ++SeqNo;

                    string serializedUnregisterHeader = header.serialize();
                    Socket.Send(Serialize.stringToByteArray(serializedUnregisterHeader));
                }

                Socket.Close();
                SeqNo = 0;
                SessionId = 0;
            }

            /// <summary>
            /// Closes the socket without UnRegisterSession and without resetting SeqNo or
            /// SessionId.
            /// </summary>
            public void CloseSocket()
            {
                Socket.Close();
            }
        }
        /// <summary>
        /// Encapsulation transport over TLS: a TcpClient bound to localIp connects to port 2221, a
        /// BouncyCastle TlsClientProtocol runs the handshake with optional client certificates, and
        /// the same session registration and header stamping as the TCP transport run over the TLS
        /// stream. Every write and read waits at most sendReceiveTimeout and closes the TcpClient
        /// when that wait expires.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1501:AvoidExcessiveInheritance")]
        public class SecureUcmmConnection : Connection, IDisposable
        {
            public TcpClient tcpClient;
            TlsClientProtocol prot;
            private UInt64 SeqNo;
            UInt32 SessionId;
            private string localIp;
            private int sendReceiveTimeout;
            private string remoteIp;

            public ConnectionType GetConnectionType()
            {
                return ConnectionType.CONNTYPE_ENCAP_TLS;
            }

            public string GetRemoteIp()
            {
                return remoteIp;
            }
            /// <summary>
            /// Client certificate material for the handshake; both stay null when no certificate
            /// file is given.
            /// </summary>
            Org.BouncyCastle.Pkcs.X509CertificateEntry[] clientCertChain = null;
            Org.BouncyCastle.Pkcs.AsymmetricKeyEntry clientPrivateKey = null;

            /// <summary>
            /// Binds the TcpClient to localIp immediately, so localIp must parse as an IP address
            /// here, unlike the plain TCP transport, which accepts an empty string. When certFile
            /// is non-empty it opens the PKCS#12 file and picks an alias holding a private key.
            /// </summary>
            public SecureUcmmConnection(int sendReceiveTimeout, string localIp, string remoteIp, string certFile, string certPassword, bool fLoadWholeChain)
            {
                tcpClient = new TcpClient(new IPEndPoint(IPAddress.Parse(localIp), 0));
                this.remoteIp = remoteIp;

                if (certFile != string.Empty)
                {
                    FileStream fs = new FileStream(certFile, FileMode.Open, FileAccess.Read, FileShare.Read);

                    // The password is turned into a char array because the store constructor takes
                    // one.
                    Pkcs12Store store = new Pkcs12Store(fs, certPassword.ToCharArray());

                    // FirstOrDefault takes the first alias, in the store's enumeration order,
                    // whose entry is a key entry with a private key.
                    string alias = store.Aliases.Cast<string>().FirstOrDefault(a => store.IsKeyEntry(a) && store.GetKey(a).Key.IsPrivate);
                    fs.Close();

                    // Either the whole chain stored for that alias or only its own certificate is
                    // presented to the server.
                    if (fLoadWholeChain)
                    {
                        clientCertChain = store.GetCertificateChain(alias);
                    }
                    else
                    {
                        clientCertChain = new X509CertificateEntry[1] { store.GetCertificate(alias) };
                    }
                    clientPrivateKey = store.GetKey(alias);
                }

                this.sendReceiveTimeout = sendReceiveTimeout;
                this.localIp = localIp;
                SeqNo = 0;
                SessionId = 0;
            }

            public void Dispose()
            {
                tcpClient.Close();
            }

            #region All-In-One Connect, Read and Write, Close 
            /// <summary>
            /// Connects TCP to port 2221, runs the TLS handshake through prot.Connect, then writes
            /// RegisterSession through the TLS stream. Only that write is bounded by
            /// sendReceiveTimeout; the TCP connect and the handshake block for as long as they
            /// take.
            /// </summary>
            public void SendConnectRequest()
            {
                tcpClient.Connect(remoteIp, 2221);
                SecureRandom random = new SecureRandom();
                // A fresh SecureRandom supplies the randomness for the handshake.
                prot = new TlsClientProtocol(tcpClient.GetStream(), random);
                prot.Connect(new MyTlsClient(clientCertChain, clientPrivateKey));

                EncapsulationHeader er = new EncapsulationHeader();
                er.Command = (UInt16)EncapsulationHeader.EncapsulationHeaderCommand.RegisterSession;
                er.Length = 4;
                er.Status = 0;
                er.Options = 0;
                er.Session = SessionId;
                er.SenderContext = ++SeqNo;

                string sra = er.serialize();
                sra += Serialize.pack("=H", 1);
                sra += Serialize.pack("=H", 0x0000); //Options
                byte[] stream_buf = Serialize.stringToByteArray(sra);
                // Written asynchronously so that the wait below can bound it.
                IAsyncResult result = prot.Stream.BeginWrite(stream_buf, 0, stream_buf.Length, null, null);
                bool success = result.AsyncWaitHandle.WaitOne(TimeSpan.FromMilliseconds(sendReceiveTimeout));
                if (!success)
                {
                    // On expiry the TcpClient is closed, EndWrite is called with any exception
                    // ignored, and a timed-out SocketException is thrown; the connection is closed
                    // afterwards.
                    tcpClient.Close();
                    try { prot.Stream.EndWrite(result); } catch (Exception) { }
                    throw new SocketException((int)SocketError.TimedOut);
                }
                prot.Stream.EndWrite(result);
            }

            /// <summary>
            /// One bounded read of up to MAX_MSG_SIZE bytes from the TLS stream; the session id is
            /// stored from the header, and a parse failure or non-zero status throws first.
            /// </summary>
            public void ReceiveConnectResponse()
            {
                EncapsulationHeader responseHeader = new EncapsulationHeader();

                byte[] receiveBuffer = new byte[MAX_MSG_SIZE];
                IAsyncResult result = prot.Stream.BeginRead(receiveBuffer, 0, MAX_MSG_SIZE, null, null);
                bool success = result.AsyncWaitHandle.WaitOne(TimeSpan.FromMilliseconds(sendReceiveTimeout));
                if (!success)
                {
                    tcpClient.Close();
                    try { prot.Stream.EndRead(result); } catch (Exception) { }
                    throw new SocketException((int)SocketError.TimedOut);
                }
                int nRecv = prot.Stream.EndRead(result);
                Array.Resize(ref receiveBuffer, nRecv);


                string sRecv = Serialize.byteArrayToString(receiveBuffer);
                if (!responseHeader.ParseHeader(sRecv))
                {
                    throw new Exception("Failed to parse ENCAP response message");
                }

                UInt32 Status = responseHeader.Status;
                if (Status != 0)
                {
                    throw (new Exception("Failed to open encap session, ENCAP status code = " + Status.ToString()));
                }

                // Every later header on this connection carries this id.
                SessionId = responseHeader.Session;
            }


            public void Connect()
            {
                SendConnectRequest();
                ReceiveConnectResponse();
            }
            /// <summary>
            /// Same header construction as the TCP transport, but the serialised message is written
            /// through the TLS stream with a wait bounded by sendReceiveTimeout, closing the
            /// connection if it expires.
            /// </summary>
            void send(string data, UInt16 encapCommandCode)
            {
                EncapsulationHeader header = new EncapsulationHeader();
                header.Session = SessionId;
                header.Command = encapCommandCode;
                header.Length = (UInt16)data.Length;
                header.Options = 0;
                header.SenderContext = ++SeqNo;

                header.Session = SessionId;
                string sr = header.serialize() + data;
                byte[] srArray = Serialize.stringToByteArray(sr);
                IAsyncResult result = prot.Stream.BeginWrite(srArray, 0, srArray.Length, null, null);
                bool success = result.AsyncWaitHandle.WaitOne(TimeSpan.FromMilliseconds(sendReceiveTimeout));
                if (!success)
                {
                    tcpClient.Close();
                    try { prot.Stream.EndWrite(result); } catch (Exception) { }
                    throw new SocketException((int)SocketError.TimedOut);
                }
                prot.Stream.EndWrite(result);
            }

            public void sendData(string data)
            {
                send(data, (UInt16)EncapsulationHeader.EncapsulationHeaderCommand.SendRRData);
            }
            public void sendUnitData(string data)
            {
                send(data, (UInt16)EncapsulationHeader.EncapsulationHeaderCommand.SendUnitData);
            }
            /// <summary>
            /// One bounded read from the TLS stream; the header status is returned to the caller,
            /// not thrown.
            /// </summary>
            public string receiveData(out UInt16 encapStatus)
            {
                byte[] receiveBuffer = new byte[MAX_MSG_SIZE];
                IAsyncResult result = prot.Stream.BeginRead(receiveBuffer, 0, MAX_MSG_SIZE, null, null);
                bool success = result.AsyncWaitHandle.WaitOne(TimeSpan.FromMilliseconds(sendReceiveTimeout));
                if (!success)
                {
                    // The stream stays held until EndRead, so the connection is closed to end the
                    // pending read first.
                    tcpClient.Close();
                    try { prot.Stream.EndRead(result); } catch (Exception) { }
                    throw new SocketException((int)SocketError.TimedOut);
                }
                int nRecv = prot.Stream.EndRead(result);
                Array.Resize(ref receiveBuffer, nRecv);

                string sRecv = Serialize.byteArrayToString(receiveBuffer);

                EncapsulationHeader responseHeader = new EncapsulationHeader();


                if (!responseHeader.ParseHeader(sRecv))
                {
                    throw new Exception("Failed to parse ENCAP response message");
                }

                UInt32 Status = responseHeader.Status;
                Debug.Assert(Status <= 0xFFFF);
                encapStatus = (UInt16)Status;

                return responseHeader.GetPayload(sRecv);
            }

            /// <summary>
            /// Sends UnRegisterSession with the current session id, even when it is 0, then closes
            /// the TLS protocol and the TcpClient. prot must already exist, so this must follow a
            /// SendConnectRequest that got past the handshake.
            /// </summary>
            public void Close()
            {

                EncapsulationHeader header = new EncapsulationHeader();
                header.Command = (UInt16)EncapsulationHeader.EncapsulationHeaderCommand.UnRegisterSession;
                header.Length = 0;
                header.Status = 0;
                header.Options = 0;
                header.Session = SessionId;
                header.SenderContext = ++SeqNo;

                string serializedUnregisterHeader = header.serialize();
                byte[] serializedUnregisterHeaderAsArray = Serialize.stringToByteArray(serializedUnregisterHeader);
                IAsyncResult result = prot.Stream.BeginWrite(serializedUnregisterHeaderAsArray, 0, serializedUnregisterHeaderAsArray.Length, null, null);
                bool success = result.AsyncWaitHandle.WaitOne(TimeSpan.FromMilliseconds(sendReceiveTimeout));
                if (!success)
                {
                    tcpClient.Close();
                    try { prot.Stream.EndWrite(result); } catch (Exception) { }
                    throw new SocketException((int)SocketError.TimedOut);
                }
                prot.Stream.EndWrite(result);

                // The protocol is closed before the TcpClient under it.
                prot.Close();
                tcpClient.Close();
            }


            #endregion

            /// <summary>
            /// Supplies client credentials during the handshake from the chain and key loaded by
            /// SecureUcmmConnection.
            /// </summary>
            class MyTlsAuthentication : TlsAuthentication
            {
                TlsClientContext context;
                Org.BouncyCastle.Pkcs.X509CertificateEntry[] clientCertChain = null;
                Org.BouncyCastle.Pkcs.AsymmetricKeyEntry clientPrivateKey = null;

                public MyTlsAuthentication(TlsClientContext context, X509CertificateEntry[] clientCertChain, AsymmetricKeyEntry clientPrivateKey)
                {
                    this.context = context;
                    this.clientCertChain = clientCertChain;
                    this.clientPrivateKey = clientPrivateKey;
                }

                /// <summary>
                /// Converts the chain to certificate structures in its stored order, then scans the
                /// signature and hash pairs listed in the server's request and signs with the
                /// client key using the first ECDSA pair found. If none is ECDSA it returns null,
                /// leaving the client without signing credentials for this request.
                /// </summary>
                public TlsCredentials GetClientCredentials(CertificateRequest certificateRequest)
                {
                    Org.BouncyCastle.Asn1.X509.X509CertificateStructure[] cs = new X509CertificateStructure[clientCertChain.Length];
                    for (int i = 0; i < clientCertChain.Length; ++i)
                    {
                        X509CertificateEntry entry = clientCertChain[i];
                        cs[i] = entry.Certificate.CertificateStructure;
                    }


                    foreach (SignatureAndHashAlgorithm sigAndHashAlg in certificateRequest.SupportedSignatureAlgorithms)
                    {
                        if (sigAndHashAlg.Signature == SignatureAlgorithm.ecdsa)
                        {

                            TlsSignerCredentials signerCredentials = new DefaultTlsSignerCredentials(context, new Certificate(cs), clientPrivateKey.Key, sigAndHashAlg);
                            return signerCredentials;
                        }
                    }

                    return null;
                }

                public void NotifyServerCertificate(Certificate serverCertificate)
                {
                    //do nothing
                }
            }


            /// <summary>
            /// Plugs the loaded certificate chain and key into BouncyCastle's default client; all
            /// other handshake settings come from DefaultTlsClient.
            /// </summary>
            public class MyTlsClient : DefaultTlsClient
            {
                Org.BouncyCastle.Pkcs.X509CertificateEntry[] clientCertChain = null;
                Org.BouncyCastle.Pkcs.AsymmetricKeyEntry clientPrivateKey = null;

                public MyTlsClient(X509CertificateEntry[] clientCertChain, AsymmetricKeyEntry clientPrivateKey)
                {
                    this.clientCertChain = clientCertChain;
                    this.clientPrivateKey = clientPrivateKey;
                }

                /// <summary>
                /// Called by the protocol during the handshake; mContext is the client context the
                /// base class stored when it was initialised.
                /// </summary>
                public override TlsAuthentication GetAuthentication()
                {
                    return new MyTlsAuthentication(mContext, clientCertChain, clientPrivateKey);
                }
            }

        }


        /// <summary>
        /// DTLS transport built on DtlsClient. Connect starts a background thread that creates the
        /// client and connects to port 2221. The client reports back through DtlsConnectCallback,
        /// which sets fConnected, and DtlsReceiveCallback, which copies each incoming message into
        /// one or both byte queues that receiveData and receiveIO drain, so data arrives
        /// asynchronously and is only polled here.
        /// </summary>
        public class SecureDtlsConnection : Connection, IDisposable
        {
            /// <summary>
            /// Created once in the constructor; a Thread can be started only once, so
            /// SendConnectRequest can start the connect only once per instance.
            /// </summary>
            Thread clientThread;

            string clientCertPfx;
            string clientCertPfxPassword;

            bool fLoadWholeCertificateChain;

            private int sendReceiveTimeout;
            private string localIp;
            private string remoteIp;

            public ConnectionType GetConnectionType()
            {
                return ConnectionType.CONNTYPE_ENCAP_DTLS;
            }

            /// <summary>
            /// Runs on clientThread and builds the DtlsClient bound to ownInterface on an OS-chosen
            /// port before connecting. dtlsClient is assigned here on the background thread, so
            /// sendData, sendIO and Close depend on this having run.
            /// </summary>
            public void DtlsThreadProc(object arg)
            {
                DtlsClientThreadParams threadParams = (DtlsClientThreadParams)arg;

                dtlsClient = new DtlsClient(DtlsReceiveCallback, DtlsConnectCallback, new IPEndPoint(IPAddress.Parse(threadParams.ownInterface), 0));

                dtlsClient.Connect(threadParams.targetIp, 2221, threadParams.clientCertPfx, threadParams.clientCertPfxPassword, threadParams.fLoadWholeClientCertChain);
            }

            /// <summary>
            /// Assigned by the background thread and used by the send and close methods.
            /// </summary>
            public DtlsClient dtlsClient = null;
            /// <summary>
            /// Written through DtlsConnectCallback and polled by ReceiveConnectResponse.
            /// </summary>
            public bool fConnected = false;
            /// <summary>
            /// Bytes of messages containing item type 0x8002, drained by receiveIO.
            /// </summary>
            Queue<byte> ioReceiveStream = new Queue<byte>();
            /// <summary>
            /// Bytes of messages containing item type 0x8003, drained by receiveData.
            /// </summary>
            Queue<byte> explicitReceiveStream = new Queue<byte>();

            public SecureDtlsConnection(int sendReceiveTimeout, string localIp, string remoteIp, string clientCertPfx, string clientCertPfxPassword, bool fLoadWholeCertificateChain)
            {
                clientThread = new Thread(new ParameterizedThreadStart(DtlsThreadProc));

                this.clientCertPfx = clientCertPfx;
                this.clientCertPfxPassword = clientCertPfxPassword;

                this.fLoadWholeCertificateChain = fLoadWholeCertificateChain;
                this.sendReceiveTimeout = sendReceiveTimeout;
                this.localIp = localIp;
                this.remoteIp = remoteIp;
            }

            public void Dispose()
            {
                clientThread.Abort();
            }

            public string GetRemoteIp()
            {
                return remoteIp;
            }

            /// <summary>
            /// Starts the background connect with a snapshot of the stored settings and returns at
            /// once; completion is observed by ReceiveConnectResponse.
            /// </summary>
            public void SendConnectRequest()
            {
                DtlsClientThreadParams thrParams = new DtlsClientThreadParams();
                thrParams.targetIp = remoteIp;
                thrParams.clientCertPfx = this.clientCertPfx;
                thrParams.clientCertPfxPassword = this.clientCertPfxPassword;
                thrParams.fLoadWholeClientCertChain = this.fLoadWholeCertificateChain;
                thrParams.ownInterface = this.localIp;

                clientThread.Start(thrParams);
            }

            /// <summary>
            /// Polls fConnected every 100 ms. With sendReceiveTimeout 1000 that is 10 polls, about
            /// one second; any value below 100 gives numRetries 0, so the loop never sleeps and
            /// only an fConnected that is already set passes.
            /// </summary>
            public void ReceiveConnectResponse()
            {
                int elapsedTime = 0;
                int numRetries = sendReceiveTimeout / 100;
                while (!fConnected && elapsedTime < numRetries)
                {
                    Thread.Sleep(100);
                    elapsedTime++;
                }

                if (!fConnected)
                {
                    throw new TimeoutException("DTLS connection attempt timed out");
                }
            }

            public void Connect()
            {
                SendConnectRequest();
                ReceiveConnectResponse();
            }

            /// <summary>
            /// Sends the string through the DTLS client as is; CipExplicitClient has already
            /// wrapped it in the DTLS format.
            /// </summary>
            public void sendData(string data)
            {
                dtlsClient.Send(data);
            }

            public void sendUnitData(string data)
            {
                throw new NotImplementedException("sendUnitData() not implemented for DTLS connections");
            }

            /// <summary>
            /// Waits in 10 ms steps for explicit data, then drains up to MAX_MSG_SIZE queued bytes.
            /// With sendReceiveTimeout 500 that is at most 50 sleeps. A timeout yields an empty
            /// string rather than an exception, and bytes from several waiting messages come back
            /// together.
            /// </summary>
            public string receiveData(out UInt16 encapStatus)
            {
                int pollDelay = 10;
                int timeout = sendReceiveTimeout;

                //Poll until data is received or timeout
                byte[] buf = new byte[MAX_MSG_SIZE];

                while (explicitReceiveStream.Count == 0 && timeout > 0)
                {
                    Thread.Sleep(pollDelay);
                    timeout -= pollDelay;
                }

                int n = 0;
                // Locked because the receive callback enqueues into the same queue.
                lock (explicitReceiveStream)
                {
                    while (explicitReceiveStream.Count > 0 && n < buf.Length)
                    {
                        buf[n] = explicitReceiveStream.Dequeue();
                        n++;
                    }
                }

                // Shrink the buffer to the bytes actually dequeued; 0 gives an empty string.
                Array.Resize(ref buf, n);
                string respData = Serialize.byteArrayToString(buf);

                encapStatus = 0; //No encap status for this type of connection

                return respData;
            }

            /// <summary>
            /// Returns the I/O bytes queued right now, up to MAX_MSG_SIZE, without waiting; an
            /// empty queue gives an empty string.
            /// </summary>
            public string receiveIO()
            {
                byte[] buf = new byte[MAX_MSG_SIZE];

                lock (ioReceiveStream)
                {
                    int n = 0;
                    while (ioReceiveStream.Count > 0 && n < buf.Length)
                    {
                        buf[n] = ioReceiveStream.Dequeue();
                        n++;
                    }

                    Array.Resize(ref buf, n);
                    string respData = Serialize.byteArrayToString(buf);
                    return respData;
                }
            }

            /// <summary>
            /// Sends through the same DTLS client as explicit traffic.
            /// </summary>
            public void sendIO(string data, string host, int port)
            {
                dtlsClient.Send(data);
            }

            public void Close()
            {
                dtlsClient.Close();
            }

            /// <summary>
            /// Invoked by DtlsClient for each received message. The message is parsed as CPF and
            /// its full text, not just the matching item, is queued by item type: a message
            /// carrying both item types is queued twice, and one with neither is dropped.
            /// </summary>
            public void DtlsReceiveCallback(string msg)
            {
                CommonPacketFormat cpf = new CommonPacketFormat();
                cpf.Parse(msg);
                if (cpf.GetDataByItemType(0x8003) != null)
                {
                    lock (explicitReceiveStream)
                    {
                        // foreach with a byte iteration variable casts each char of the string to
                        // byte.
                        foreach (byte b in msg)
                            explicitReceiveStream.Enqueue(b);
                    }
                }

                if (cpf.GetDataByItemType(0x8002) != null)
                {
                    lock (ioReceiveStream)
                    {
                        foreach (byte b in msg)
                            ioReceiveStream.Enqueue(b);
                    }
                }
            }

            /// <summary>
            /// A false status clears fConnected again.
            /// </summary>
            public void DtlsConnectCallback(bool fStatus)
            {
                fConnected = fStatus;
            }

            /// <summary>
            /// Carries the connect settings to the background thread as its single object argument.
            /// </summary>
            class DtlsClientThreadParams
            {
                public string targetIp;
                public string clientCertPfx;
                public string clientCertPfxPassword;
                public bool fLoadWholeClientCertChain;
                public string ownInterface;
            }
        }

        /// <summary>
        /// Shared timeout in milliseconds for the broadcast socket and the I/O send socket. It is 0
        /// until SetTimeouts is called, and 0 makes blocking calls on those sockets wait
        /// indefinitely.
        /// </summary>
        int sendReceiveTimeout;

        /// <summary>
        /// Replaces any existing I/O receive socket with a UDP socket bound to local_if and port.
        /// ReuseAddress is set before Bind so the port can be shared, and the fixed 100 ms receive
        /// timeout keeps receiveIO from blocking for long.
        /// </summary>
        public void CreateIoSocketReceive(string local_if, int port)
        {
            if (uclient_socket_iodata_receive != null)
            {
                uclient_socket_iodata_receive.Close();
                uclient_socket_iodata_receive = null;
            }
            uclient_socket_iodata_receive = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            uclient_socket_iodata_receive.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            uclient_socket_iodata_receive.ReceiveTimeout = 100;
            uclient_socket_iodata_receive.SendTimeout = 100;
            uclient_socket_iodata_receive.Bind(new IPEndPoint(IPAddress.Parse(local_if), port));
        }

        /// <summary>
        /// Like CreateIoSocketReceive, but binds to local_if on mcast_port and then joins
        /// mcast_group on the interface given by local_if.
        /// </summary>
        public void CreateIoSocketReceiveMulticast(string local_if, string mcast_group, int mcast_port)
        {
            if (uclient_socket_iodata_receive != null)
            {
                uclient_socket_iodata_receive.Close();
                uclient_socket_iodata_receive = null;
            }
            uclient_socket_iodata_receive = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            uclient_socket_iodata_receive.ReceiveTimeout = 100;
            uclient_socket_iodata_receive.SendTimeout = 100;
            uclient_socket_iodata_receive.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            uclient_socket_iodata_receive.Bind(new IPEndPoint(IPAddress.Parse(local_if), mcast_port));

            // The second address picks the local interface for the group membership.
            MulticastOption mcast = new MulticastOption(IPAddress.Parse(mcast_group), IPAddress.Parse(local_if));
            uclient_socket_iodata_receive.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, mcast);
        }

        public void CloseIoSocketReceive()
        {
            if (uclient_socket_iodata_receive != null)
            {
                uclient_socket_iodata_receive.Close();
                uclient_socket_iodata_receive = null;
            }
        }

        /// <summary>
        /// Drops membership of mcast_group on local_if and keeps the socket open; parse errors and
        /// socket errors are both swallowed.
        /// </summary>
        public void LeaveMulticastGroup(string local_if, string mcast_group)
        {
            try
            {
                MulticastOption mcast = new MulticastOption(IPAddress.Parse(mcast_group), IPAddress.Parse(local_if));
                if (uclient_socket_iodata_receive != null)
                {
                    uclient_socket_iodata_receive.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.DropMembership, mcast);
                }
            }
            catch (Exception) { } //Suppress exception on close, as group may have already been left...
        }

        /// <summary>
        /// Stores the timeout and applies it at once to the broadcast socket if it exists. The I/O
        /// send socket and any later broadcast socket read the stored value when created, so
        /// calling this first makes them use it, while an existing I/O send socket keeps its old
        /// value.
        /// </summary>
        public void SetTimeouts(int sendReceiveTo)
        {
            this.sendReceiveTimeout = sendReceiveTo;
            if (uclient_socket != null)
            {
                uclient_socket.ReceiveTimeout = sendReceiveTimeout;
                uclient_socket.SendTimeout = sendReceiveTimeout;
            }
        }

        public int GetTimeouts()
        {
            return this.sendReceiveTimeout;
        }

        List<Connection> connections = new List<Connection>();

        /// <summary>
        /// Replaces the I/O send socket with a UDP socket bound to local_if on an OS-chosen port,
        /// using the current shared timeout.
        /// </summary>
        public void CreateIoSocketSend(string local_if)
        {
            if (uclient_socket_iodata_send != null)
            {
                uclient_socket_iodata_send.Close();
                uclient_socket_iodata_send = null;
            }
            uclient_socket_iodata_send = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            uclient_socket_iodata_send.Bind(new IPEndPoint(IPAddress.Parse(local_if), 0));
            uclient_socket_iodata_send.ReceiveTimeout = sendReceiveTimeout;
            uclient_socket_iodata_send.SendTimeout = sendReceiveTimeout;
        }

        public Socket GetIoSocketSend()
        {
            return uclient_socket_iodata_send;
        }

        public Socket GetIoSocketReceive()
        {
            return uclient_socket_iodata_receive;
        }

        Socket uclient_socket_iodata_receive = null;
        Socket uclient_socket_iodata_send = null;
        Socket uclient_socket = null;
        string ownInterface = null;

        /// <summary>
        /// Creates the UDP socket used by send, sendTo and receiveReply, bound to local_if on an
        /// OS-chosen port with broadcast enabled. It must run before those methods, which use
        /// uclient_socket without a null check.
        /// </summary>
        public void CreateInboundConnections(string local_if)
        {
            ownInterface = local_if;

            if (uclient_socket != null)
            {
                uclient_socket.Close();
                uclient_socket = null;
            }
            uclient_socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            uclient_socket.Bind(new IPEndPoint(IPAddress.Parse(local_if), 0));
            uclient_socket.EnableBroadcast = true;
            uclient_socket.ReceiveTimeout = sendReceiveTimeout;
            uclient_socket.SendTimeout = sendReceiveTimeout;
        }

        // The address that send() broadcasts to
        public IPAddress BroadcastAddress = IPAddress.Broadcast;

        /// <summary>
        /// Sends the bytes as one datagram to BroadcastAddress on port 44818.
        /// </summary>
        public void send(string data)
        {
            byte[] sData = Serialize.stringToByteArray(data);
            if (uclient_socket.SocketType == SocketType.Dgram)
            {
                uclient_socket.SendTo(sData, new IPEndPoint(BroadcastAddress, 44818));
            }
        }
        /// <summary>
        /// Same as send but to a single address; remoteIp must parse as an IP address.
        /// </summary>
        public void sendTo(string data, string remoteIp)
        {
            byte[] sData = Serialize.stringToByteArray(data);
            IPAddress targetIp = IPAddress.Parse(remoteIp);
            if (uclient_socket.SocketType == SocketType.Dgram)
            {
                uclient_socket.SendTo(sData, new IPEndPoint(targetIp, 44818));
            }
        }

        /// <summary>
        /// Reads one datagram. A timeout counts as no reply: nRecv stays 0 and an empty string is
        /// returned. Any other socket error returns null, so callers can tell an empty wait from a
        /// failure.
        /// </summary>
        public string receiveReply()
        {
            byte[] receiveBuffer = new byte[MAX_MSG_SIZE];
            int nRecv = 0;
            try
            {
                nRecv = uclient_socket.Receive(receiveBuffer, SocketFlags.None);
            }
            catch (SocketException e)
            {
                //ok = timeout
                if (e.SocketErrorCode != SocketError.TimedOut)
                {
                    return null;
                }
            }
            Array.Resize(ref receiveBuffer, nRecv);
            return Serialize.byteArrayToString(receiveBuffer);
        }

        /// <summary>
        /// Reads one datagram from the I/O receive socket, returning an empty string if that socket
        /// was never created. A receive that exceeds the 100 ms timeout throws SocketException,
        /// which is not caught here.
        /// </summary>
        public string receiveIO()
        {
            byte[] receiveBuffer = new byte[MAX_MSG_SIZE];
            if (uclient_socket_iodata_receive != null)
            {
                int nRecv = uclient_socket_iodata_receive.Receive(receiveBuffer, SocketFlags.None);
                Array.Resize(ref receiveBuffer, nRecv);
                return Serialize.byteArrayToString(receiveBuffer);
            }
            else return string.Empty;
        }

        /// <summary>
        /// Sends already serialised bytes to target, and does nothing if CreateIoSocketSend has not
        /// been called.
        /// </summary>
        public void sendIoData(byte[] data, IPEndPoint target)
        {
            if (uclient_socket_iodata_send != null)
            {
                uclient_socket_iodata_send.SendTo(data, target);
            }
        }
        /// <summary>
        /// Issues CIP requests over any Connection. The send helpers build the request path and
        /// CipService_SendRequest(string) wraps it per connection type; CipService_ReceiveResponse
        /// unwraps the reply the same way and parses it. Requests and replies are not matched to
        /// each other: each receive takes the next reply from the connection, so each send needs
        /// exactly one receive.
        /// </summary>
        public class CipExplicitClient
        {
            /// <summary>
            /// Values that make up the electronic key segment; once packed, majorRev carries the
            /// compatibility flag in its top bit.
            /// </summary>
            public struct ElectronicKey
            {
                public UInt16 vendorId;
                public UInt16 deviceType;
                public UInt16 productCode;
                public byte minorRev;
                public byte majorRev;
                public bool fCompatibility;
            }

            //"Electronic Key" segment as string
            string sElectronicKey;

            Connection conn = null;

            /// <summary>
            /// Without a key, no electronic key segment is added to requests.
            /// </summary>
            public CipExplicitClient(Connection conn)
            {
                this.conn = conn;
                this.sElectronicKey = string.Empty;
            }

            public Connection GetUnderlyingEncapConnection()
            {
                return conn;
            }

            /// <summary>
            /// Packs the key once into sElectronicKey in the order vendor id, device type, product
            /// code, major then minor revision. For example, majorRev 3 with fCompatibility set is
            /// packed as 0x83; eKey is a struct copy, so the caller's value is unchanged.
            /// </summary>
            public CipExplicitClient(Connection conn, ElectronicKey eKey)
            {
                this.conn = conn;
                //Adjust majorRev to the compatibility bit
                if (eKey.fCompatibility)
                {
                    eKey.majorRev |= 0x80;
                }

                sElectronicKey = Serialize.pack_uint(eKey.vendorId)
                                + Serialize.pack_uint(eKey.deviceType)
                                + Serialize.pack_uint(eKey.productCode)
                                + Serialize.pack_usint(eKey.majorRev)
                                + Serialize.pack_usint(eKey.minorRev);
            }

            /// <summary>
            /// Wraps an already serialised CIP request for the connection type and sends it with
            /// sendData: unconnected CPF for TCP and TLS, the DTLS explicit format for DTLS, and a
            /// connected CPF carrying the class 3 connection id and sequence count for class 3.
            /// </summary>
            public void CipService_SendRequest(string cipMsg)
            {
                string requestData = cipMsg;
                Messages msg = new Messages();
                switch (conn.GetConnectionType())
                {
                    case ConnectionType.CONNTYPE_ENCAP_TCP:
                    case ConnectionType.CONNTYPE_ENCAP_TLS:
                        requestData = msg.PackUnconnectedCpfMessage(requestData);
                        break;
                    case ConnectionType.CONNTYPE_ENCAP_DTLS:
                        requestData = msg.PackExplicitDtlsCpfMessage(requestData);
                        break;
                    case ConnectionType.CONNTYPE_CIP_CLASS3:
                        // The count is read into the message first and incremented after, so the
                        // first request on a new class 3 connection carries 0 and the next carries
                        // 1.
                        requestData = msg.PackConnectedCpfMessage(requestData, ((CipClass3Connection)conn).connectionId_ot, ((CipClass3Connection)conn).seqCnt);
                        ((CipClass3Connection)conn).seqCnt++;
                        break;
                    default:
                        // Any other connection type is rejected before anything is sent.
                        throw new InvalidParameterException("Unsupported Connection type");
                }

                conn.sendData(requestData);
            }

            /// <summary>
            /// Sends and then receives in one call. The overloads without out parameters throw on a
            /// non-zero encapsulation or general status, while those with out parameters return the
            /// statuses for the caller to inspect.
            /// </summary>
            public string CipService(
                                            byte serviceId,
                                            UInt32 classId,
                                            UInt32 instanceId,
                                            UInt32 attributeId,
                                            UInt32 memberId,
                                            string sParamData
                                            )
            {
                CipService_SendRequest(serviceId, classId, instanceId, attributeId, memberId, sParamData);
                return CipService_ReceiveResponse();
            }

            public string CipService(
                byte serviceId,
                UInt32 classId,
                UInt32 instanceId,
                UInt32 attributeId,
                UInt32 memberId,
                string sParamData,
                out byte bCipGrc,
                out UInt16[] ausCipErc,
                out UInt16 encapStatus
                )
            {
                CipService_SendRequest(serviceId, classId, instanceId, attributeId, memberId, sParamData);
                return CipService_ReceiveResponse(out bCipGrc, out ausCipErc, out encapStatus);
            }
            public string CipService(
                byte serviceId,
                UInt32 classId,
                UInt32 instanceId,
                UInt32 attributeId,
                string sParamData,
                out byte bCipGrc,
                out UInt16[] ausCipErc,
                out UInt16 encapStatus
                )
            {
                CipService_SendRequest(serviceId, classId, instanceId, attributeId, sParamData);
                return CipService_ReceiveResponse(out bCipGrc, out ausCipErc, out encapStatus);
            }

            public string CipService(
                                            byte serviceId,
                                            UInt32 classId,
                                            UInt32 instanceId,
                                            UInt32 attributeId,
                                            string sParamData
                                            )
            {
                CipService_SendRequest(serviceId, classId, instanceId, attributeId, sParamData);
                return CipService_ReceiveResponse();
            }

            public string CipService(
                                            byte serviceId,
                                            UInt32 classId,
                                            UInt32 instanceId,
                                            string sParamData,
                                            out byte bCipGrc,
                                            out UInt16[] ausCipErc,
                                            out UInt16 encapStatus
                                            )
            {
                CipService_SendRequest(serviceId, classId, instanceId, sParamData);
                return CipService_ReceiveResponse(out bCipGrc, out ausCipErc, out encapStatus);
            }

            public string CipService(
                                            byte serviceId,
                                            UInt32 classId,
                                            UInt32 instanceId,
                                            string sParamData
                                            )
            {
                CipService_SendRequest(serviceId, classId, instanceId, sParamData);
                return CipService_ReceiveResponse();
            }
            /// <summary>
            /// Sends a caller-built CIP request unchanged apart from the connection-type wrapping.
            /// </summary>
            public string CipService(
                                            string sCipMessage
                                            )
            {
                CipService_SendRequest(sCipMessage);
                return CipService_ReceiveResponse();
            }

            public string CipService(string sCipMessage, out byte bGrc, out UInt16[] ausErc, out UInt16 encapStatus)
            {
                CipService_SendRequest(sCipMessage);
                return CipService_ReceiveResponse(out bGrc, out ausErc, out encapStatus);
            }

            /// <summary>
            /// Builds the path with a member segment after the attribute segment; the electronic
            /// key segment, when present, comes right after the service and before the class id.
            /// Parameter data is appended after the serialised path.
            /// </summary>
            public void CipService_SendRequest(byte serviceId, UInt32 classId, UInt32 instanceId, UInt32 attributeId, UInt32 memberId, string sParamData)
            {
                CipRequest request = new CipRequest();
                request.ClearAllParameters();

                request.setService(serviceId);
                if (sElectronicKey != string.Empty)
                    request.addElectronicKeySegment((byte)CipRequest.ElectronicKeyFormat.Format4, sElectronicKey);
                request.addClassId(classId);
                request.addInstanceId(instanceId);
                request.addAttributeId(attributeId);
                request.addMemberId(memberId);

                string cipRequestMessage = request.serialize() + sParamData;

                CipService_SendRequest(cipRequestMessage);
            }

            /// <summary>
            /// Same as the member-id variant, without a member segment.
            /// </summary>
            public void CipService_SendRequest(byte serviceId, UInt32 classId, UInt32 instanceId, UInt32 attributeId, string sParamData)
            {
                CipRequest request = new CipRequest();

                request.ClearAllParameters();

                request.setService(serviceId);
                if (sElectronicKey != string.Empty)
                    request.addElectronicKeySegment((byte)CipRequest.ElectronicKeyFormat.Format4, sElectronicKey);
                request.addClassId(classId);
                request.addInstanceId(instanceId);
                request.addAttributeId(attributeId);

                string cipRequestMessage = request.serialize() + sParamData;
                CipService_SendRequest(cipRequestMessage);
            }

            /// <summary>
            /// Path of class and instance only, for services that address a whole instance.
            /// </summary>
            public void CipService_SendRequest(byte serviceId, UInt32 classId, UInt32 instanceId, string sParamData)
            {
                CipRequest request = new CipRequest();

                request.ClearAllParameters();

                request.setService(serviceId);
                if (sElectronicKey != string.Empty)
                    request.addElectronicKeySegment((byte)CipRequest.ElectronicKeyFormat.Format4, sElectronicKey);
                request.addClassId(classId);
                request.addInstanceId(instanceId);

                string cipRequestMessage = request.serialize() + sParamData;
                CipService_SendRequest(cipRequestMessage);
            }

            /// <summary>
            /// Receives through the out-parameter overload and turns a non-zero status into an
            /// exception, checking the encapsulation status first. For a general status of 0x5 with
            /// extended codes 0x1 and 0x2, the message ends in "ExtendedStatus 0x1, 0x2, ",
            /// including the trailing separator.
            /// </summary>
            public string CipService_ReceiveResponse()
            {
                byte GeneralStatus;
                UInt16[] ausErc;
                UInt16 encapStatus;
                string retval = CipService_ReceiveResponse(out GeneralStatus, out ausErc, out encapStatus);
                if (encapStatus != 0)
                {
                    throw (new Exception(string.Format("CipService failed, Encap Status = 0x{0}", encapStatus.ToString("X"))));
                }
                if (GeneralStatus != 0)
                {
                    string erc = string.Empty;
                    foreach (UInt16 tuErc in ausErc)
                    {
                        erc += "0x" + tuErc.ToString("X") + ", ";
                    }
                    throw (new Exception(string.Format("CipService failed GeneralStatus 0x{0} ExtendedStatus {1}", GeneralStatus.ToString("X"), erc)));
                }

                return retval;
            }

            /// <summary>
            /// Returns the payload from the connection with no unwrapping or parsing, for callers
            /// that decode the reply themselves.
            /// </summary>
            public string CipService_ReceiveResponseRaw(out UInt16 encapStatus)
            {
                return conn.receiveData(out encapStatus);
            }

            /// <summary>
            /// Takes the next payload, unwraps it according to the connection type and parses the
            /// CIP response. For DTLS, the encapStatus from receiveData, which is always 0 there,
            /// is replaced by the status extracted by UnpackExplicitDtlsCpfMessage.
            /// </summary>
            public string CipService_ReceiveResponse(out byte bGrc, out UInt16[] ausErc, out UInt16 encapStatus)
            {
                Messages msg = new Messages();
                string receivedData = conn.receiveData(out encapStatus);
                switch (conn.GetConnectionType())
                {
                    case ConnectionType.CONNTYPE_ENCAP_TCP:
                    case ConnectionType.CONNTYPE_ENCAP_TLS:
                        receivedData = msg.UnpackUnconnectedCpfMessage(receivedData);
                        break;
                    case ConnectionType.CONNTYPE_ENCAP_DTLS:
                        receivedData = msg.UnpackExplicitDtlsCpfMessage(receivedData, out encapStatus);
                        break;
                    case ConnectionType.CONNTYPE_CIP_CLASS3:
                        receivedData = msg.UnpackConnectedCpfMessage(receivedData);
                        break;
                    default:
                        throw new InvalidParameterException("Unsupported Connection type");
                }

                CipResponse response = new CipResponse();
                response.Parse(receivedData);

                // General and additional status are handed back without being checked; the non-out
                // overload does the checking.
                bGrc = response.general_status;
                ausErc = response.additional_status;

                return (response.response_data);
            }

            /// <summary>
            /// Convenience wrappers over the throwing CipService overloads; each returns the
            /// response data.
            /// </summary>
            public string SetAttributeSingle(UInt32 classId, UInt32 instanceId, UInt32 attributeId, string sValue)
            {
                return CipService((byte)CipRequest.Services.SetAttributeSingle, classId, instanceId, attributeId, sValue);
            }

            public string GetAttributeSingle(UInt32 classId, UInt32 instanceId, UInt32 attributeId)
            {
                return CipService((byte)CipRequest.Services.GetAttributeSigle, classId, instanceId, attributeId, string.Empty);
            }

            public string GetAttributesAll(UInt32 classId, UInt32 instanceId)
            {
                return CipService((byte)CipRequest.Services.GetAttributeAll, classId, instanceId, string.Empty);
            }

        }
    }
}
