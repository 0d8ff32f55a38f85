using System;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;
using Stubs;
using Xunit;

namespace LibEtherNetIPV2.Tests
{
    // Jobs 6 and 7: explicit messaging over TLS, explicit messaging and class 1 I/O over DTLS.
    public class SecureTests
    {
        // ECDSA P-256 client certificate and key; password "scanner"
        static readonly string pfx = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "client.p12");

        [Fact]
        public void TlsSessionReadsAndWrites()
        {
            Devices.At("127.0.0.7", "TLS");
            var conn = new EipCommunication.SecureUcmmConnection(2000, "127.0.0.1", "127.0.0.7", pfx, "scanner", false);
            conn.Connect();
            var client = new EipCommunication.CipExplicitClient(conn);

            Assert.Equal("\x03" + "TLS", client.GetAttributeSingle(1, 1, 7));
            client.SetAttributeSingle(4, 100, 3, "\x09\x08");
            Assert.Equal("\x09\x08", client.GetAttributeSingle(4, 100, 3));
            conn.Close();
        }

        [Fact]
        public async Task TlsReceiveTimesOutWhenNoReplyComes()
        {
            Devices.At("127.0.0.7", "TLS");
            var conn = new EipCommunication.SecureUcmmConnection(500, "127.0.0.1", "127.0.0.7", pfx, "scanner", false);
            conn.Connect();

            // The receive runs on its own task so that a hang ends in a failed assertion after 5
            // seconds instead of a stuck run. The connection timeout is 500 ms.
            Task<SocketException> receive = Task.Run(() => Assert.Throws<SocketException>(() => conn.receiveData(out _)));
            Assert.Same(receive, await Task.WhenAny(receive, Task.Delay(5000)));
            Assert.Equal(SocketError.TimedOut, (await receive).SocketErrorCode);
            // Close after a timeout must not wait on the stalled read either
            Task close = Task.Run(() => conn.Close());
            Assert.Same(close, await Task.WhenAny(close, Task.Delay(5000)));
        }

        [Fact]
        public void WrongPkcs12PasswordFails()
        {
            // The constructor already loads the PKCS#12 file, so a wrong password fails before any
            // connection attempt.
            Assert.ThrowsAny<Exception>(() => new EipCommunication.SecureUcmmConnection(2000, "127.0.0.1", "127.0.0.7", pfx, "wrong", false));
        }

        [Fact]
        public void DtlsCarriesExplicitMessagesAndIo()
        {
            Devices.At("127.0.0.8", "DTLS");
            var conn = new EipCommunication.SecureDtlsConnection(3000, "127.0.0.1", "127.0.0.8", pfx, "scanner", false);
            conn.Connect();

            Assert.Equal("\x04" + "DTLS", new EipCommunication.CipExplicitClient(conn).GetAttributeSingle(1, 1, 7));

            // Consumer and producer use the DTLS connection's own receive and send delegates
            // instead of plain UDP sockets.
            var consumer = new CyclicConsumer(conn.receiveIO, "DTLS consumer", null);
            var producer = new CyclicProducer(null, conn.sendIO, null, "DTLS producer", null, 20, "127.0.0.8", 2222, 0x66, false, false);
            producer.setData("\x05\x06");
            // With both trailing producer flags false, the received item is the bare data. This
            // differs from the plain UDP test, where both flags are true and the item also carries
            // a sequence count and header word.
            Assert.True(Devices.Eventually(() => consumer.getDataItem() == "\x05\x06"));
            producer.Dispose();
            consumer.Join();
            conn.Close();
        }
    }
}
