// Replacement for the LibDtlsClient library, which no package registry serves. It holds only the
// members that EipCommunication.SecureDtlsConnection uses: a DTLS client over UDP made with
// BouncyCastle's DtlsClientProtocol, with a client certificate taken from a PKCS#12 file.
// Messages are strings that carry one byte per char, as LibEtherNetIPV2.Serialize writes them.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Tls;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;

namespace LibDtlsClient
{
    public class DtlsClient
    {
        public delegate void ReceiveCallback(string msg);
        public delegate void ConnectCallback(bool fConnected);

        ReceiveCallback receiveCallback;
        ConnectCallback connectCallback;
        Socket socket;
        DtlsTransport transport = null;
        volatile bool fRun = true;

        public DtlsClient(ReceiveCallback receiveCallback, ConnectCallback connectCallback, IPEndPoint localEndPoint)
        {
            this.receiveCallback = receiveCallback;
            this.connectCallback = connectCallback;
            socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.Bind(localEndPoint);
        }

        /// <summary>
        /// Makes the handshake, reports its outcome through the connect callback, then hands each
        /// received message to the receive callback until Close.
        /// </summary>
        public void Connect(string targetIp, int port, string pfxFile, string pfxPassword, bool fLoadWholeChain)
        {
            try
            {
                X509CertificateEntry[] certChain = null;
                AsymmetricKeyEntry privateKey = null;
                if (pfxFile != string.Empty)
                {
                    using (FileStream fs = new FileStream(pfxFile, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        Pkcs12Store store = new Pkcs12Store(fs, pfxPassword.ToCharArray());
                        string alias = store.Aliases.Cast<string>().FirstOrDefault(a => store.IsKeyEntry(a) && store.GetKey(a).Key.IsPrivate);
                        certChain = fLoadWholeChain ? store.GetCertificateChain(alias) : new X509CertificateEntry[1] { store.GetCertificate(alias) };
                        privateKey = store.GetKey(alias);
                    }
                }

                socket.Connect(new IPEndPoint(IPAddress.Parse(targetIp), port));
                transport = new DtlsClientProtocol(new SecureRandom()).Connect(new Client(certChain, privateKey), new UdpTransport(socket));
            }
            catch (Exception)
            {
                socket.Close();
                connectCallback(false);
                return;
            }
            connectCallback(true);

            byte[] buf = new byte[transport.GetReceiveLimit()];
            while (fRun)
            {
                try
                {
                    int n = transport.Receive(buf, 0, buf.Length, 100);
                    if (n > 0)
                        receiveCallback(new string(buf.Take(n).Select(b => (char)b).ToArray()));
                }
                catch (Exception)
                {
                    break;
                }
            }
        }

        public void Send(string data)
        {
            byte[] buf = data.Select(c => (byte)c).ToArray();
            transport.Send(buf, 0, buf.Length);
        }

        public void Close()
        {
            fRun = false;
            if (transport != null)
                transport.Close();
            socket.Close();
        }

        class UdpTransport : DatagramTransport
        {
            const int MAX_DATAGRAM = 1472;
            Socket socket;

            public UdpTransport(Socket socket)
            {
                this.socket = socket;
            }

            public int GetReceiveLimit() { return MAX_DATAGRAM; }
            public int GetSendLimit() { return MAX_DATAGRAM; }

            public int Receive(byte[] buf, int off, int len, int waitMillis)
            {
                if (!socket.Poll(waitMillis * 1000, SelectMode.SelectRead))
                    return -1;
                return socket.Receive(buf, off, len, SocketFlags.None);
            }

            public void Send(byte[] buf, int off, int len)
            {
                socket.Send(buf, off, len, SocketFlags.None);
            }

            public void Close()
            {
                socket.Close();
            }
        }

        class Client : DefaultTlsClient
        {
            X509CertificateEntry[] certChain;
            AsymmetricKeyEntry privateKey;

            public Client(X509CertificateEntry[] certChain, AsymmetricKeyEntry privateKey)
            {
                this.certChain = certChain;
                this.privateKey = privateKey;
            }

            public override ProtocolVersion ClientVersion { get { return ProtocolVersion.DTLSv12; } }
            public override ProtocolVersion MinimumVersion { get { return ProtocolVersion.DTLSv10; } }

            public override TlsAuthentication GetAuthentication()
            {
                return new Authentication(this);
            }

            class Authentication : TlsAuthentication
            {
                Client client;

                public Authentication(Client client)
                {
                    this.client = client;
                }

                public void NotifyServerCertificate(Certificate serverCertificate)
                {
                }

                public TlsCredentials GetClientCredentials(CertificateRequest certificateRequest)
                {
                    if (client.certChain == null)
                        return null;

                    byte signature = client.privateKey.Key is ECPrivateKeyParameters ? SignatureAlgorithm.ecdsa : SignatureAlgorithm.rsa;
                    SignatureAndHashAlgorithm sigAndHash = certificateRequest.SupportedSignatureAlgorithms == null ? null
                        : certificateRequest.SupportedSignatureAlgorithms.Cast<SignatureAndHashAlgorithm>().FirstOrDefault(a => a.Signature == signature);
                    Certificate certificate = new Certificate(client.certChain.Select(e => e.Certificate.CertificateStructure).ToArray());
                    return new DefaultTlsSignerCredentials(client.mContext, certificate, client.privateKey.Key, sigAndHash);
                }
            }
        }
    }
}
