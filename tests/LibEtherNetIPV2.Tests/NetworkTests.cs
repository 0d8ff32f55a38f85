/*
 * Runs the scanner against simulated EtherNet/IP devices over loopback: UDP discovery, explicit
 * messages on a TCP session, class 3 connected messaging, and cyclic class 1 I/O. Devices lazily
 * starts one device per loopback address and keeps it for the whole run, so tests that name the
 * same address share a device and its attribute state. Devices.Eventually polls asynchronous I/O
 * results until a deadline. Each test class opens and closes its own sessions or sockets around
 * the shared devices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using Stubs;
using Xunit;

// Tests that share the scanner's fixed ports (127.0.0.1:2222) run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LibEtherNetIPV2.Tests
{
    // Stand-in devices, each on its own loopback address, started once for the whole run.
    static class Devices
    {
        /// <summary>
        /// Keyed by loopback address; an entry is added the first time an address is asked for and
        /// is never removed.
        /// </summary>
        static readonly Dictionary<string, Device> started = new Dictionary<string, Device>();

        public static Device At(string address, string productName = "Stand-in device")
        {
            // The lock makes the check and the start a single step, so two callers cannot start
            // two devices on one address.
            lock (started)
            {
                // The product name only counts on the first call for an address; later calls
                // return the existing device whatever name they pass.
                if (!started.ContainsKey(address))
                {
                    started[address] = new Device(address, productName);
                    started[address].Start();
                }
                return started[address];
            }
        }

        public static bool Eventually(Func<bool> condition)
        {
            // Polls every 20 ms for up to 5 seconds and returns false if the condition never held,
            // which leaves the caller's assertion to fail.
            for (DateTime end = DateTime.Now.AddSeconds(5); DateTime.Now < end; Thread.Sleep(20))
                if (condition())
                    return true;
            return false;
        }
    }

    // Jobs 1-3: discovery over UDP.
    public class DiscoveryTests
    {
        /// <summary>
        /// A loopback broadcast address lets discovery reach every device bound to a 127.x address.
        /// </summary>
        readonly EipCommunication eipComm = new EipCommunication { BroadcastAddress = IPAddress.Parse("127.255.255.255") };

        [Fact]
        public void DiscoverDevicesListsEveryDeviceThatAnswers()
        {
            Devices.At("127.0.0.2", "Device A");
            Devices.At("127.0.0.3", "Device B");

            // Other tests start devices on further loopback addresses that stay up, so the checks
            // below use Contains instead of an exact count.
            List<SimpleScanner.DeviceIdentity> found = new SimpleScanner().DiscoverDevices(eipComm, "127.0.0.1", 1);

            Assert.Contains(found, d => d.ProductName == "Device A" && Helpers.IPaddressify(d.sin_addr) == "127.0.0.2" && d.sin_port == 44818);
            Assert.Contains(found, d => d.ProductName == "Device B" && Helpers.IPaddressify(d.sin_addr) == "127.0.0.3" && d.VendorId == Device.VendorId);
        }

        [Fact]
        public void ListServicesAsksOneDevice()
        {
            Devices.At("127.0.0.2", "Device A");

            var service = Assert.Single(new SimpleScanner().ListServices(eipComm, "127.0.0.1", "127.0.0.2", 1));

            Assert.Equal("Communications", service.NameOfService.TrimEnd('\0'));
        }

        [Fact]
        public void ListInterfacesReturnsEachItem()
        {
            Devices.At("127.0.0.2", "Device A");

            Assert.Equal(Device.Interfaces, new SimpleScanner().ListInterfaces(eipComm, "127.0.0.1", "127.0.0.2", 1));
        }

        [Fact]
        public void ReceiveReplyGivesOnlyTheReceivedDatagram()
        {
            Devices.At("127.0.0.2", "Device A");
            // The timeout and the inbound socket are set up before sending, so the reply has a
            // socket waiting for it.
            eipComm.SetTimeouts(2000);
            eipComm.CreateInboundConnections("127.0.0.1");
            eipComm.sendTo(new Messages().ListServicesRequest(), "127.0.0.2");

            // The received string equals the library's own reply exactly, so no unused buffer
            // bytes are appended to it.
            Assert.Equal(new Messages().ListServicesResponse(), eipComm.receiveReply());
        }
    }

    // Job 4: explicit messaging over a TCP session.
    public class ExplicitMessagingTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test opens its own session while
        /// sharing the device at 127.0.0.4.
        /// </summary>
        readonly Device device = Devices.At("127.0.0.4", "Explicit");
        readonly EipCommunication.UcmmConnection conn = new EipCommunication.UcmmConnection(2000, "127.0.0.1", "127.0.0.4");
        readonly Messages msg = new Messages();

        public ExplicitMessagingTests()
        {
            conn.Connect();
        }

        public void Dispose()
        {
            conn.Close();
        }

        [Fact]
        public void ReadWriteAndReadAll()
        {
            var client = new EipCommunication.CipExplicitClient(conn);

            // Attribute 7 comes back as a short string: a length byte of 8, then the product name.
            Assert.Equal("\x08" + "Explicit", client.GetAttributeSingle(1, 1, 7));
            // A successful set returns no data.
            Assert.Equal(string.Empty, client.SetAttributeSingle(4, 100, 3, "\x01\x02\x03\x04"));
            Assert.Equal("\x01\x02\x03\x04", client.GetAttributeSingle(4, 100, 3));
            // Get Attributes All returns vendor, device type and product code, then the bytes 02
            // 05 00 00, then the serial number and the length-prefixed name.
            Assert.Equal(Serialize.pack_uint(Device.VendorId) + Serialize.pack_uint(Device.DeviceType) + Serialize.pack_uint(Device.ProductCode)
                         + "\x02\x05\x00\x00" + Serialize.pack_udint(device.SerialNumber) + "\x08" + "Explicit",
                         client.GetAttributesAll(1, 1));
        }

        [Fact]
        public void RawServiceReportsItsStatusOuts()
        {
            var client = new EipCommunication.CipExplicitClient(conn);

            // The raw overload returns the reply data and reports general status 0, no extended
            // status words and encapsulation status 0 through its out parameters.
            Assert.Equal(Serialize.pack_uint(Device.ProductCode), client.CipService(msg.GetAttributeSingleRequestCip(1, 1, 3), out byte grc, out ushort[] erc, out ushort encap));
            Assert.Equal(new object[] { (byte)0, 0, (ushort)0 }, new object[] { grc, erc.Length, encap });

            // This overload reports an unsupported attribute as general status 0x14 through its
            // out parameter instead of throwing.
            client.CipService((byte)CipRequest.Services.GetAttributeSigle, 4, 100, 9, string.Empty, out grc, out erc, out encap);
            Assert.Equal(0x14, grc);
        }

        [Fact]
        public void ErrorStatusThrows()
        {
            var client = new EipCommunication.CipExplicitClient(conn);

            // The typed helpers throw on a non-zero general status and put the status in the
            // message.
            Exception e = Assert.Throws<Exception>(() => client.GetAttributeSingle(1, 1, 99));

            Assert.Contains("GeneralStatus 0x14", e.Message);
        }

        [Fact]
        public void ElectronicKeyIsCheckedByTheDevice()
        {
            // The key asks for revision 2.3 with the compatibility flag set; the device reports
            // 2.5 in Get Attributes All.
            var key = new EipCommunication.CipExplicitClient.ElectronicKey { vendorId = Device.VendorId, deviceType = Device.DeviceType,
                productCode = Device.ProductCode, majorRev = 2, minorRev = 3, fCompatibility = true };
            Assert.Equal("\x08" + "Explicit", new EipCommunication.CipExplicitClient(conn, key).GetAttributeSingle(1, 1, 7));

            // Changing only the product code makes the key mismatch, and the device answers with
            // general status 1 and extended status 0x114.
            key.productCode++;
            Exception e = Assert.Throws<Exception>(() => new EipCommunication.CipExplicitClient(conn, key).GetAttributeSingle(1, 1, 7));

            Assert.Contains("GeneralStatus 0x1 ExtendedStatus 0x114", e.Message);
        }
    }

    // Job 5: class 3 connected messaging.
    public class Class3Tests
    {
        [Fact]
        public void ForwardOpenConnectedRequestsAndForwardClose()
        {
            Devices.At("127.0.0.5", "Class 3");
            var ucmm = new EipCommunication.UcmmConnection(2000, "127.0.0.1", "127.0.0.5");
            ucmm.Connect();
            var class3 = new EipCommunication.CipClass3Connection(ucmm);
            var client = new EipCommunication.CipExplicitClient(class3);

            // The class 3 connection has to be opened with Forward Open before the client can send
            // anything through it.
            class3.Connect();
            // a second connection on the same session gets its own serial number, so both stay open
            var other = new EipCommunication.CipClass3Connection(ucmm);
            other.Connect();
            Assert.NotEqual(0u, class3.connectionId_ot);
            Assert.Equal("\x07" + "Class 3", client.GetAttributeSingle(1, 1, 7));
            Assert.Equal(Serialize.pack_uint(Device.VendorId), client.GetAttributeSingle(1, 1, 1));
            // seqCnt is 2 after the two requests above, so each request adds one.
            Assert.Equal(2, class3.seqCnt);
            Assert.Equal("\x07" + "Class 3", new EipCommunication.CipExplicitClient(other).GetAttributeSingle(1, 1, 7));
            other.Close();
            class3.Close();

            // After Forward Close, requests on the closed connection fail while the TCP session is
            // still open.
            Assert.ThrowsAny<Exception>(() => client.GetAttributeSingle(1, 1, 7));
            ucmm.Close();
        }
    }

    // Job 8: cyclic class 1 I/O.
    public class CyclicIoTests
    {
        [Fact]
        public void ProducerAndConsumerExchangeDataWithRunIdleAndSuspension()
        {
            Devices.At("127.0.0.6", "I/O");
            var eipComm = new EipCommunication();
            // Produced packets leave through the send socket, and the consumer reads from the
            // receive socket on port 2222.
            eipComm.CreateIoSocketSend("127.0.0.1");
            eipComm.CreateIoSocketReceive("127.0.0.1", 2222);
            var consumer = new CyclicConsumer(eipComm.receiveIO, "consumer", null);
            // The consumer is given a 1000 ms inactivity timer.
            consumer.StartInactivityTimer(1000);
            var producer = new CyclicProducer(eipComm, null, null, "producer", null, 20, "127.0.0.6", 2222, 0x55, true, true);
            producer.setData("\x01\x02");

            // With both trailing producer flags true, the item reads as the 2-byte sequence count,
            // a 4-byte header word and then the data. Both count and header start at 0.
            Assert.True(Devices.Eventually(() => consumer.getDataItem() == Serialize.pack_uint(0) + Serialize.pack_udint(0) + "\x01\x02"));
            producer.SetRunIdle(true);
            // After run/idle is set and the count is stepped once, both words read 1.
            producer.IncrementSeqCnt();
            Assert.True(Devices.Eventually(() => consumer.getDataItem() == Serialize.pack_uint(1) + Serialize.pack_udint(1) + "\x01\x02"));

            producer.SuspendProduction(true);
            // The first sleep lets packets already in flight arrive before the snapshot is taken;
            // the data must then stay the same for 300 ms.
            Thread.Sleep(100);
            string last = consumer.getData();
            Thread.Sleep(300);
            Assert.Equal(last, consumer.getData());
            producer.SuspendProduction(false);
            Assert.True(Devices.Eventually(() => consumer.getData() != last));

            // The producer is stopped first and the consumer joined before its receive socket is
            // closed.
            producer.Dispose();
            consumer.Join();
            eipComm.CloseIoSocketReceive();
        }

        [Fact]
        public void SetPacketIntervalChangesARunningProducer()
        {
            int sent = 0;
            // No socket is used: the send delegate only counts calls, so the test measures how
            // often the producer sends.
            var producer = new CyclicProducer(null, (data, host, port) => Interlocked.Increment(ref sent), null, "interval", () => "",
                                              10000, "127.0.0.1", 2222, 1, false, false);
            // At a 10000 ms interval, the 200 ms wait covers very few sends, so reaching five
            // afterwards depends on the new 20 ms interval taking effect without restarting the
            // producer.
            Thread.Sleep(200);
            producer.SetPacketInterval(20);

            Assert.True(Devices.Eventually(() => sent >= 5));
            producer.Dispose();
        }

        [Fact]
        public void ConsumerJoinThrowsAfterInactivity()
        {
            var eipComm = new EipCommunication();
            eipComm.CreateIoSocketReceive("127.0.0.1", 2222);
            var consumer = new CyclicConsumer(eipComm.receiveIO, "idle consumer", null);
            // Nothing sends to port 2222, so the 100 ms timer runs out well within the 400 ms
            // sleep.
            consumer.StartInactivityTimer(100);
            Thread.Sleep(400);

            // Join reports the expired inactivity timer as an exception.
            Assert.Throws<Exception>(() => consumer.Join());
            eipComm.CloseIoSocketReceive();
        }
    }
}
