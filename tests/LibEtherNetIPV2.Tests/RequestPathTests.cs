/*
 * Builds request paths, CIP requests and responses, CPF item lists and encapsulation headers, and
 * checks the exact bytes written and what the parsers read back. RequestPath writes only segments,
 * while RequestPathParser expects a leading word-count byte, so Parseable adds that byte. The
 * tests also check that malformed, truncated or unsupported input is refused. Serialize supplies
 * the little-endian packing underneath.
 */
using Xunit;

namespace LibEtherNetIPV2.Tests
{
    // Job 10: request paths and the packet formats they travel in.
    public class RequestPathTests
    {
        /// <summary>
        /// The parser reads a one-byte path size in 16-bit words first, so the length is put in
        /// front of the segments.
        /// </summary>
        static string Parseable(RequestPath path)
        {
            return Serialize.pack_usint(path.getRequestPathLength()) + path.getRequestPath();
        }

        [Theory]
        [InlineData(0x12u, 2)]
        [InlineData(0x1234u, 4)]
        [InlineData(0x12345678u, 6)]
        public void EachIdKindReadsBackAtEveryWidth(uint id, int bytesPerSegment)
        {
            var path = new RequestPath();
            path.addClassId(id);
            path.addInstanceId(id + 1);
            path.addMemberId(id + 2);
            path.addConnectionPoint(id + 3);
            path.addAttributeId(id + 4);
            var parser = new RequestPathParser();

            Assert.True(parser.Parse(Parseable(path)));

            // Adding 1 to 4 keeps each ID at the same width, so five segments give five times the
            // width.
            Assert.Equal(5 * bytesPerSegment, path.getRequestPath().Length);
            Assert.Equal(new[] { id, id + 1, id + 2, id + 3, id + 4 },
                         new[] { parser.classIds[0], parser.instanceIds[0], parser.memberIds[0], parser.connectionPoints[0], parser.attributeIds[0] });
        }

        [Fact]
        public void ParserRefusesWrongLengthForeignSegmentsAndKeys()
        {
            var path = new RequestPath();
            path.addClassId(1);

            // A declared size of 2 words for a 1-word path is refused rather than read into the
            // trailing nothing.
            Assert.False(new RequestPathParser().Parse(Serialize.pack_usint(2) + path.getRequestPath()));
            Assert.False(new RequestPathParser().Parse("\x01\x91\x00"));            // symbolic segment
            Assert.False(new RequestPathParser().Parse("\x02\x23\x00\x01\x00"));    // reserved 64-bit format
            var keyed = new RequestPath();
            keyed.addElectronicKeySegment(4, "\x01\x00\x0c\x00\x34\x12\x03\x07");
            // The parser refuses a path that carries an electronic key segment.
            Assert.False(new RequestPathParser().Parse(Parseable(keyed)));
            // A zero-length path is accepted.
            Assert.True(new RequestPathParser().Parse("\x00"));
        }

        [Fact]
        public void CipRequestWritesServiceWordCountKeyAndPath()
        {
            var request = new CipRequest();
            request.setService((byte)CipRequest.Services.GetAttributeSigle);
            request.addElectronicKeySegment((byte)CipRequest.ElectronicKeyFormat.Format4, "\x01\x00\x0c\x00\x34\x12\x03\x07");
            request.addClassId(0x123);
            request.addInstanceId(1);

            // The word count 0x08 means 16 bytes: a 10-byte key segment (0x34, 0x04, 8 key bytes),
            // 4 bytes for class 0x123 as a 16-bit segment, and 2 bytes for instance 1.
            Assert.Equal("\x0e\x08\x34\x04\x01\x00\x0c\x00\x34\x12\x03\x07\x21\x00\x23\x01\x24\x01", request.serialize());
            request.ClearAllParameters();
            // After clearing, both the service and the word count are 0.
            Assert.Equal("\x00\x00", request.serialize());
        }

        [Fact]
        public void CipResponseReadsStatusWordsAndData()
        {
            var response = new CipResponse();

            // Layout: reply service 0x8E, a reserved byte, general status 1, a count of 2 status
            // words, the words 0x0114 and 0x0005 little-endian, then the reply data.
            Assert.True(response.Parse("\x8e\x00\x01\x02\x14\x01\x05\x00" + "rest"));
            Assert.Equal(0x8e, response.reply_service_code);
            Assert.Equal(1, response.general_status);
            Assert.Equal(new ushort[] { 0x0114, 0x0005 }, response.additional_status);
            Assert.Equal("rest", response.GetResponseData());

            // Three bytes stop before the additional-status count, so the parse fails.
            Assert.False(new CipResponse().Parse("\x8e\x00\x00"));
        }

        [Fact]
        public void CommonPacketFormatFindsItemsByIndexAndType()
        {
            var cpf = new CommonPacketFormat();
            cpf.AddItem(0x0000, 0, "");
            cpf.AddItem(0x00B2, 3, "abc");
            var parsed = new CommonPacketFormat();

            Assert.True(parsed.Parse(cpf.serialize()));
            // The item count 2 is followed by each item as type, length and data, with all words
            // little-endian.
            Assert.Equal("\x02\x00\x00\x00\x00\x00\xb2\x00\x03\x00" + "abc", cpf.serialize());
            Assert.Equal("abc", parsed.GetDataByItemIndex(1));
            Assert.Equal("abc", parsed.GetDataByItemType(0xB2));
            // Out-of-range indexes and absent types give null, not an exception.
            Assert.Null(parsed.GetDataByItemIndex(2));
            Assert.Null(parsed.GetDataByItemType(0xB1));
            Assert.False(parsed.Parse("\x01"));
            // Twelve of the thirteen bytes cut the last item's data short, so the parse fails.
            Assert.False(parsed.Parse(cpf.serialize().Substring(0, 12)));
        }

        [Fact]
        public void EncapsulationHeaderRoundTripsAndRefusesShortInput()
        {
            var header = new EncapsulationHeader { Command = EncapsulationHeader.LIST_IDENTITY, Length = 4, Session = 0x01020304,
                                                   Status = 1, SenderContext = 0x1122334455667788, Options = 0 };
            string wire = header.serialize() + "data";
            var parsed = new EncapsulationHeader();

            Assert.True(parsed.ParseHeader(wire));
            Assert.Equal(new object[] { (ushort)0x63, (ushort)4, 0x01020304u, 1u, 0x1122334455667788ul },
                         new object[] { parsed.Command, parsed.Length, parsed.Session, parsed.Status, parsed.SenderContext });
            Assert.Equal("data", parsed.GetPayload(wire));
            // The header is 24 bytes, so 23 bytes are refused.
            Assert.False(new EncapsulationHeader().ParseHeader(wire.Substring(0, 23)));
        }

        [Fact]
        public void SerializePacksLittleEndianAndReversed()
        {
            // "=" packs little-endian here, so 0x1234 is written low byte first.
            Assert.Equal("\x34\x12", Serialize.pack("=H", 0x1234));
            Assert.Equal("\x12\x34", Serialize.pack_uint_reverse(0x1234));
            Assert.Equal("\x04\x03\x02\x01", Serialize.pack("=L", 0x01020304));
            string stream = "\xff\xff\x01\x02\x03\x04";
            // Each unpack consumes its bytes from the ref string: FF FF reads as the signed 16-bit
            // value -1, the next four bytes read little-endian as 0x04030201, and nothing is left
            // after that.
            Assert.Equal(-1, Serialize.unpack_int(ref stream));
            Assert.Equal(0x04030201, Serialize.unpack_dint(ref stream));
            Assert.Equal(string.Empty, stream);
        }
    }
}
