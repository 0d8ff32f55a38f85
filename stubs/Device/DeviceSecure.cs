// Part of the plain stand-in EtherNet/IP device (see Device.cs): the encapsulation session in TLS
// on TCP 2221, and DTLS on UDP 2221, both with BouncyCastle's server side, the device's own
// certificate (device.crt, device.key) and a request for the client's ECDSA certificate.
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using LibEtherNetIPV2;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Tls;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace Stubs
{
    public partial class Device
    {
        void StartSecure(IPAddress own)
        {
            Listen(new IPEndPoint(own, 2221), stream =>
            {
                var protocol = new TlsServerProtocol(stream, new SecureRandom());
                protocol.Accept(new SecureServer(false));
                return protocol.Stream;
            });

            Socket dtls = Udp(new IPEndPoint(own, 2221));
            Run(() =>
            {
                byte[] buffer = new byte[65536];
                while (true)
                {
                    // the first datagram of a client opens its own socket, which then gets the rest
                    EndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                    int n = dtls.ReceiveFrom(buffer, ref sender);
                    Socket peer = Udp(new IPEndPoint(own, 2221));
                    peer.Connect(sender);
                    var transport = new PeerTransport(peer, buffer.Take(n).ToArray());
                    Run(() => DtlsSession(transport));
                }
            });
        }

        /// <summary>
        /// Each datagram is a CPF: an explicit request in item 0x8003 (interface handle, timeout,
        /// status, CIP request) gets its reply in the same form; class 1 I/O is echoed as on UDP 2222.
        /// </summary>
        void DtlsSession(PeerTransport transport)
        {
            DtlsTransport dtls = new DtlsServerProtocol(new SecureRandom()).Accept(new SecureServer(true), transport);
            try
            {
                byte[] buffer = new byte[dtls.GetReceiveLimit()];
                int n;
                while ((n = dtls.Receive(buffer, 0, buffer.Length, 60000)) >= 0)
                {
                    string packet = Serialize.byteArrayToString(buffer, n);
                    var cpf = new CommonPacketFormat();
                    cpf.Parse(packet);
                    string request = cpf.GetDataByItemType(0x8003);
                    string reply = request != null ? messages.PackExplicitDtlsCpfMessage(HandleCip(request.Substring(10))) : IoEcho(packet);
                    if (reply != null)
                        dtls.Send(Serialize.stringToByteArray(reply), 0, reply.Length);
                }
            }
            finally
            {
                dtls.Close();
            }
        }

        class PeerTransport : DatagramTransport
        {
            readonly Socket socket;
            byte[] first;

            public PeerTransport(Socket socket, byte[] first)
            {
                this.socket = socket;
                this.first = first;
            }

            public int GetReceiveLimit() { return 1472; }
            public int GetSendLimit() { return 1472; }

            public int Receive(byte[] buf, int off, int len, int waitMillis)
            {
                if (first != null)
                {
                    int n = Math.Min(len, first.Length);
                    Array.Copy(first, 0, buf, off, n);
                    first = null;
                    return n;
                }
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

        class SecureServer : DefaultTlsServer
        {
            static readonly Certificate certificate = new Certificate(new[] { ReadPem<X509Certificate>("device.crt").CertificateStructure });
            static readonly AsymmetricKeyParameter privateKey = ReadPem<AsymmetricCipherKeyPair>("device.key").Private;
            static readonly SignatureAndHashAlgorithm ecdsaSha256 = new SignatureAndHashAlgorithm(HashAlgorithm.sha256, SignatureAlgorithm.ecdsa);
            readonly bool dtls;

            public SecureServer(bool dtls)
            {
                this.dtls = dtls;
            }

            static T ReadPem<T>(string file)
            {
                using (TextReader reader = File.OpenText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file)))
                    return (T)new PemReader(reader).ReadObject();
            }

            protected override ProtocolVersion MinimumVersion { get { return dtls ? ProtocolVersion.DTLSv10 : ProtocolVersion.TLSv10; } }
            protected override ProtocolVersion MaximumVersion { get { return dtls ? ProtocolVersion.DTLSv12 : ProtocolVersion.TLSv12; } }

            protected override int[] GetCipherSuites()
            {
                return new[] { CipherSuite.TLS_ECDHE_ECDSA_WITH_AES_128_GCM_SHA256, CipherSuite.TLS_ECDHE_ECDSA_WITH_AES_128_CBC_SHA256,
                               CipherSuite.TLS_ECDHE_ECDSA_WITH_AES_128_CBC_SHA };
            }

            protected override TlsSignerCredentials GetECDsaSignerCredentials()
            {
                return new DefaultTlsSignerCredentials(mContext, certificate, privateKey, TlsUtilities.IsTlsV12(mContext) ? ecdsaSha256 : null);
            }

            public override CertificateRequest GetCertificateRequest()
            {
                IList algorithms = TlsUtilities.IsTlsV12(mContext) ? new ArrayList { ecdsaSha256 } : null;
                return new CertificateRequest(new[] { ClientCertificateType.ecdsa_sign }, algorithms, null);
            }

            public override void NotifyClientCertificate(Certificate clientCertificate)
            {
                // Any client certificate that is not empty is accepted as it is, whereas a CIP
                // Security device checks the certificate's chain against the authorities it is
                // configured to trust.
                if (clientCertificate.IsEmpty)
                    throw new TlsFatalAlert(AlertDescription.bad_certificate);
            }
        }
    }
}
