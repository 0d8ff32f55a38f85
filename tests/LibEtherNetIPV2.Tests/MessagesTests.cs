/*
 * Builds each reply a device sends with Messages and reads it back through the matching parser, so
 * every field must survive the round trip. It also covers the device-side Forward Open parser, the
 * CPF pack and unpack pairs, and the bit layouts of the connection parameters. A single Messages
 * instance serves every test. Comparisons put many fields into object arrays, so each expected
 * value is cast to the exact type the parser returns.
 */
using System.Collections.Generic;
using Xunit;

namespace LibEtherNetIPV2.Tests
{
    // Job 9: the replies a device builds with Messages, read back by the scanner's parsers.
    public class MessagesTests
    {
        readonly Messages msg = new Messages();

        [Fact]
        public void ListIdentityReplyReadsBackEveryField()
        {
            byte[] zero = { 1, 2, 3, 4, 5, 6, 7, 8 };
            // The sin_zero bytes are set to 1 to 8 rather than all zero, so a parser that skipped
            // or reordered them would fail the byte comparison below.
            string reply = msg.ListIdentityResponse(1, 2, 44818, Helpers.IPAddresstoUint("127.0.0.2"), zero, 0x011B, 0x0C,
                                                    0x1234, new byte[] { 3, 7 }, 0x0030, 0xCAFE0001, "Stand-in", 3);

            msg.ListIdentityResponse(reply, out ushort version, out short family, out ushort port, out uint addr, out byte[] sinZero,
                out ushort vendor, out ushort deviceType, out ushort productCode, out byte[] revision, out ushort status,
                out uint serial, out string name, out byte state, out ushort profiles, out byte cipState, out byte eipState,
                out byte ianaState, out ushort profilesConfigured);

            // Boxed values only compare equal when their types match, which is why each expected
            // literal is cast. Profiles reads back as 0 because this reply carries no security
            // item.
            Assert.Equal(new object[] { (ushort)1, (short)2, (ushort)44818, "127.0.0.2", (ushort)0x011B, (ushort)0x0C, (ushort)0x1234,
                                        (ushort)0x0030, 0xCAFE0001, "Stand-in", (byte)3, (ushort)0 },
                         new object[] { version, family, port, Helpers.IPaddressify(addr), vendor, deviceType, productCode,
                                        status, serial, name, state, profiles });
            Assert.Equal(zero, sinZero);
            Assert.Equal(new byte[] { 3, 7 }, revision);
        }

        [Fact]
        public void ListIdentityReplyReadsTheOptionalSecurityItem()
        {
            // Only the name is checked here, so the other identity fields are minimal.
            string reply = msg.ListIdentityResponse(1, 2, 44818, 0, new byte[8], 1, 2, 3, new byte[2], 0, 0, "x", 0);
            // The security item body is a 2-byte profiles word, three one-byte states and a 2-byte
            // profiles-configured word, filled with 5, 1, 2, 3 and 4 so that each output can be
            // told apart.
            string security = Serialize.pack_uint(0x0005) + Serialize.pack_usint(1) + Serialize.pack_usint(2) + Serialize.pack_usint(3) + Serialize.pack_uint(0x0004);
            var cpf = new CommonPacketFormat();
            // The first 24 bytes are the encapsulation header; the CPF starts after them, gets the
            // 0x86 item appended and is serialized back behind the same header.
            cpf.Parse(reply.Substring(24));
            cpf.AddItem(0x86, (ushort)security.Length, security);
            reply = reply.Substring(0, 24) + cpf.serialize();

            msg.ListIdentityResponse(reply, out _, out _, out _, out _, out _, out _, out _, out _, out _, out _, out _, out string name,
                out _, out ushort profiles, out byte cipState, out byte eipState, out byte ianaState, out ushort profilesConfigured);

            Assert.Equal("x", name);
            Assert.Equal(new[] { 5, 1, 2, 3, 4 }, new int[] { profiles, cipState, eipState, ianaState, profilesConfigured });
        }

        [Fact]
        public void ListServicesReplyReadsBack()
        {
            // The parameterless overload builds the library's own List Services reply, which is
            // fed straight to the parsing overload.
            msg.ListServicesResponse(msg.ListServicesResponse(), out ushort version, out ushort flags, out string name);

            Assert.Equal(1, version);
            Assert.Equal(0x120, flags);
            // The service name arrives NUL-padded to a fixed width, so the padding is trimmed
            // before comparing.
            Assert.Equal("Communications", name.TrimEnd('\0'));
        }

        [Fact]
        public void ListInterfacesReplyOfTheLibraryHasNoItems()
        {
            // The library's reply lists no interfaces, so the parsed list is empty rather than
            // null.
            msg.ListInterfacesResponse(msg.ListInterfacesResponse(), out List<string> items);

            Assert.Empty(items);
        }

        [Fact]
        public void ForwardOpenRequestReadsBackOnTheDeviceSide()
        {
            // The two rates, the two sizes and the two pairs of flags all get different values, so
            // the check shows that none of the O->T and T->O fields were swapped.
            string request = msg.ForwardOpenRequestCip(Messages.Trigger.ChangeOfState, Messages.TransportType.PointToPoint, Messages.TransportType.Multicast,
                Messages.Priority.Scheduled, Messages.Priority.Urgent, 10000, 20000, 32, 500, true, false, true, false,
                new byte[] { 0x20, 0x04, 0x24, 0x64 }, 3, Messages.TransportClass.Class1, false, 0x4242);
            // 0x54 is the CIP Forward Open service code.
            Assert.Equal(0x54, request[0]);
            // The second byte is the path size in 16-bit words, so skipping 2 + 2 × size bytes
            // leaves only the request data the device-side parser expects.
            string data = request.Substring(2 + request[1] * 2);

            Assert.True(msg.Parse_ForwardOpenRequest(ref data, out bool isServer, out Messages.Trigger trigger, out Messages.TransportType ttypeOt,
                out Messages.TransportType ttypeTo, out Messages.Priority prioOt, out Messages.Priority prioTo, out uint rateOt, out uint rateTo,
                out uint sizeOt, out uint sizeTo, out bool fixedOt, out bool fixedTo, out bool ownerOt, out bool ownerTo, out byte[] path,
                out byte multiplier, out Messages.TransportClass tclass, out ushort serialNumber, out uint otConnId, out uint toConnId,
                out ushort vendorId, out uint origSerial));

            // The parser consumes the data it reads, so an empty remainder shows every byte was
            // used.
            Assert.Equal(string.Empty, data);
            // The vendor ID 0x011B and originator serial 0x12345678 were never passed in, so they
            // are values the builder fills in itself. The O->T connection ID comes back as 0.
            Assert.Equal(new object[] { false, Messages.Trigger.ChangeOfState, Messages.TransportType.PointToPoint, Messages.TransportType.Multicast,
                                        Messages.Priority.Scheduled, Messages.Priority.Urgent, 32u, 500u, true, false, true, false, (byte)3,
                                        Messages.TransportClass.Class1, (ushort)0x4242, 0u, (ushort)0x011B, 0x12345678u },
                         new object[] { isServer, trigger, ttypeOt, ttypeTo, prioOt, prioTo, sizeOt, sizeTo, fixedOt, fixedTo, ownerOt, ownerTo,
                                        multiplier, tclass, serialNumber, otConnId, vendorId, origSerial });
            Assert.Equal(new[] { 10000u, 20000u }, new[] { rateOt, rateTo });
            // The T->O connection ID is assigned during parsing, so only a non-zero value is
            // checked.
            Assert.NotEqual(0u, toConnId);
            Assert.Equal(new byte[] { 0x20, 0x04, 0x24, 0x64 }, path);
        }

        [Fact]
        public void ForwardOpenRequestWithTransportTypeThreeIsRefused()
        {
            string data = msg.ForwardOpenRequestCipData(Messages.Trigger.Cyclic, Messages.TransportType.PointToPoint, Messages.TransportType.PointToPoint,
                Messages.Priority.Low, Messages.Priority.Low, 1000, 1000, 8, 8, true, true, true, true, new byte[0], 1, Messages.TransportClass.Class1, false, 1);
            // O->T network connection parameters sit after 26 bytes; set both transport type bits
            data = data.Substring(0, 27) + (char)(data[27] | 0x60) + data.Substring(28);

            Assert.False(msg.Parse_ForwardOpenRequest(ref data, out _, out _, out _, out _, out _, out _, out _, out _, out _, out _, out _, out _,
                out _, out _, out _, out _, out _, out _, out _, out _, out _, out _));
        }

        [Fact]
        public void ExplicitMessagesRoundTripThroughEachCpfForm()
        {
            // Get Attribute Single for class 1, instance 1, attribute 7 serves as the CIP payload
            // for all three wrappings.
            string cip = msg.GetAttributeSingleRequestCip(1, 1, 7);

            Assert.Equal(cip, msg.UnpackUnconnectedCpfMessage(msg.PackUnconnectedCpfMessage(cip)));
            Assert.Equal(cip, msg.UnpackConnectedCpfMessage(msg.PackConnectedCpfMessage(cip, 0x11223344, 9)));
            // The DTLS form also returns a status, which is 0 for a message this library packed
            // itself.
            Assert.Equal(cip, msg.UnpackExplicitDtlsCpfMessage(msg.PackExplicitDtlsCpfMessage(cip), out ushort status));
            Assert.Equal(0, status);

            var cpf = new CommonPacketFormat();
            // The connected form writes six bytes ahead of the CPF item count, and they are
            // skipped so the CPF parser starts at the count.
            cpf.Parse(msg.PackConnectedCpfMessage(cip, 0x11223344, 9).Substring(6));
            // Item 0xA1 carries only the 4-byte connection ID.
            Assert.Equal(Serialize.pack_udint(0x11223344), cpf.GetDataByItemType(0xA1));
            // The connected data item holds the 2-byte sequence count 9, followed by the CIP
            // message.
            Assert.Equal(Serialize.pack_uint(9) + cip, cpf.GetDataByItemType(CpfItem.Transport_Type_Class_1));
        }

        [Fact]
        public void RequestBuildersWriteServiceAndPath()
        {
            // Expected layout: service 0x10, path size 3 words, class segment 0x20 0x04, instance
            // segment 0x24 0x64 (100), attribute segment 0x30 0x03, then the data.
            Assert.Equal("\x10\x03\x20\x04\x24\x64\x30\x03" + "ab", msg.SetAttributeSingleRequestCip(4, 100, 3, "ab"));
            Assert.Equal("\x01\x02\x20\x01\x24\x01", msg.GetAttributesAllRequestCip(1, 1));
            Assert.Equal("\x4b\x02\x20\x06\x24\x01" + "p", msg.CallServiceRequestCip(6, 1, 0x4b, "p"));
            // Only the prefix is checked: service 0x4E, then a 2-word path to class 6, instance 1.
            // The connection serial and the route path follow it.
            Assert.StartsWith("\x4e\x02\x20\x06\x24\x01", msg.ForwardCloseRequestCip(7, new byte[] { 0x20, 0x02 }));
        }

        [Fact]
        public void ConnectionBitstringsPackTheirFields()
        {
            // 145 is 0x91, which is 0x80 for the first flag, 0x10 for change of state and 0x01 for
            // class 1.
            Assert.Equal(145, msg.BuildTransportClassTriggerBitstring(true, Messages.Trigger.ChangeOfState, Messages.TransportClass.Class1));
            // 0x4820 traces as 0x4000 for point-to-point, 0x0800 for scheduled and 0x20 for size
            // 32. With both flags true, bit 15 and bit 9 (0x200) both stay clear.
            Assert.Equal(0x4820, msg.BuildNetworkConnectionParametersBitstring(true, Messages.TransportType.PointToPoint, Messages.Priority.Scheduled, true, 32));
            // With both flags false, bit 15 (0x8000) and bit 9 (0x200) are set. 0x2000 marks
            // multicast, 0x0C00 marks urgent, and 5 is the size.
            Assert.Equal(0x8000 | 0x2000 | 0x0C00 | 0x200 | 5,
                         msg.BuildNetworkConnectionParametersBitstring(false, Messages.TransportType.Multicast, Messages.Priority.Urgent, false, 5));
        }
    }
}
