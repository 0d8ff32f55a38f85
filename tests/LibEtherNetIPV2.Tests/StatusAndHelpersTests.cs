/*
 * Checks status texts, parsing and formatting helpers, and the file logger. StatusCodes maps
 * encapsulation, general and extended CIP status to text, and extended texts read their detail
 * words from the array that follows the code. Helpers converts numbers, paths, addresses and raw
 * messages between wire form and display text. FileLogging writes timestamped lines to a file,
 * ignores writes after Close, and truncates the file before it reaches 20 MiB. Each logging test
 * gets its own temporary file, which is deleted after the test.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace LibEtherNetIPV2.Tests
{
    // Job 11: status texts.
    public class StatusCodesTests
    {
        [Fact]
        public void EncapsulationAndGeneralStatusTexts()
        {
            Assert.Equal("Invalid session", StatusCodes.GetEncapsulationStatusDescription(0x64));
            Assert.Equal("Invalid length", StatusCodes.GetEncapsulationStatusDescription(0x65));
            // Codes with no entry fall back to a generic text instead of throwing.
            Assert.Equal("Unknown status code", StatusCodes.GetEncapsulationStatusDescription(0x66));
            Assert.Equal("Attribute not supported", StatusCodes.GetCipGeneralStatusDescription(0x14));
            Assert.Equal("Unknown status code", StatusCodes.GetCipGeneralStatusDescription(0x2F));
        }

        [Fact]
        public void ExtendedStatusTextsReadTheirDetailWords()
        {
            // Each detail value is two words with the low word first: 0x86A0, 0x0001 gives 100000,
            // and 0x4E20, 0x0000 gives 20000.
            Assert.Equal("RPI VALUE(S) NOT ACCEPTABLE, suggested O->T RPI: 100000, minimum acceptable T->O RPI: 20000",
                         StatusCodes.GetCipExtendedStatusDescription(new ushort[] { 0x0112, 0x0201, 0x86A0, 0x0001, 0x4E20, 0x0000 }));
            // Without the detail words, only the base text is returned.
            Assert.Equal("RPI VALUE(S) NOT ACCEPTABLE", StatusCodes.GetCipExtendedStatusDescription(new ushort[] { 0x0112, 0x0201 }));
            Assert.Equal("INVALID CONFIGURATION SIZE, MaxSize = 500", StatusCodes.GetCipExtendedStatusDescription(new ushort[] { 0x0126, 500 }));
            Assert.Equal("VENDOR ID OR PRODUCT CODE MISMATCH", StatusCodes.GetCipExtendedStatusDescription(new ushort[] { 0x0114 }));
            Assert.Equal("Vendor specific", StatusCodes.GetCipExtendedStatusDescription(new ushort[] { 0x0400 }));
            // An empty array gives an empty string.
            Assert.Equal("", StatusCodes.GetCipExtendedStatusDescription(new ushort[0]));
        }
    }

    // Job 12: helpers for a scanner's screens.
    public class HelpersTests
    {
        [Fact]
        public void ParseIntoReadsDecimalAndHexForEachType()
        {
            // The second argument is a typed zero that picks the target type; the result comes
            // back boxed as object.
            Assert.True(Helpers.ParseInto("0xFF", (byte)0, out object b));
            Assert.True(Helpers.ParseInto("65535", (ushort)0, out object us));
            Assert.True(Helpers.ParseInto("0x12345678", 0u, out object ui));
            Assert.True(Helpers.ParseInto("18446744073709551615", 0ul, out object ul));

            Assert.Equal(new object[] { (byte)255, (ushort)65535, 0x12345678u, ulong.MaxValue }, new[] { b, us, ui, ul });
        }

        [Fact]
        public void ParseIntoRefusesBadTextOverflowAndOtherTypes()
        {
            // 256 overflows a byte, "G" is not a hex digit, and -1 cannot go into an unsigned
            // type.
            Assert.False(Helpers.ParseInto("256", (byte)0, out _));
            Assert.False(Helpers.ParseInto("0xG1", (ushort)0, out _));
            Assert.False(Helpers.ParseInto("-1", 0u, out _));
            // A plain int zero selects int, which ParseInto does not support.
            Assert.False(Helpers.ParseInto("1", 0, out _));
        }

        [Fact]
        public void PathTextConvertsBothWays()
        {
            Assert.Equal("20 04 24 64", Helpers.PathToReadablePathRepr("\x20\x04\x24\x64"));
            Assert.Equal("\x20\x04\x24\x64", Helpers.ReadablePathReprToPath("20 04 24 64"));
            // Malformed hex text gives an empty path.
            Assert.Equal(string.Empty, Helpers.ReadablePathReprToPath("20 4G"));
            Assert.Equal("0x1A", Helpers.hexify(26));
            // Each byte is written as two hex digits and a space, so fifteen bytes take 45
            // characters. A line break follows the sixteenth byte, 02, and the seventeenth, 03,
            // starts a new line.
            Assert.Equal("02 " + Environment.NewLine + "03 ",
                         Helpers.MessageToHumanReadableString(new string('\x01', 15) + "\x02\x03").Substring(45));
        }

        [Fact]
        public void AddressesConvertToAndFromText()
        {
            // The octets are packed high byte first: 192·2^24 + 168·2^16 + 1·2^8 + 4 = 3232235780.
            Assert.Equal(3232235780u, Helpers.IPAddresstoUint("192.168.1.4"));
            Assert.Equal("192.168.1.4", Helpers.IPaddressify(3232235780u));
            // Only the first four bytes are used, so the fifth byte, 99, is ignored.
            Assert.Equal("10.0.0.7", Helpers.IPaddressify(new byte[] { 10, 0, 0, 7, 99 }));
            Assert.Equal("00:1a:2b:3c:4d:5e", Helpers.MACaddressify(new byte[] { 0x00, 0x1A, 0x2B, 0x3C, 0x4D, 0x5E }));
        }

        [Fact]
        public void HexStringCheckAcceptsOnlyHexDigits()
        {
            Assert.True(Helpers.IsValidHexString("09afAF"));
            // An empty string counts as valid hex.
            Assert.True(Helpers.IsValidHexString(""));
            Assert.False(Helpers.IsValidHexString("0g"));
        }
    }

    // Job 13: file logging.
    public class FileLoggingTests : IDisposable
    {
        /// <summary>
        /// xUnit creates one instance per test, so each test gets its own temporary file, which
        /// Dispose removes.
        /// </summary>
        readonly string file = Path.GetTempFileName();

        public void Dispose()
        {
            File.Delete(file);
        }

        [Fact]
        public void LinesAreTimestampedAndCloseStopsLogging()
        {
            var log = new FileLogging(file);
            log.LogString("first");
            log.LogString("second");
            log.Close();
            // A write after Close adds no line, so only the two lines logged before it remain.
            log.LogString("after close");

            string[] lines = File.ReadAllLines(file);
            Assert.Equal(2, lines.Length);
            // The fractional seconds in the timestamp are optional in the pattern.
            Assert.Matches(new Regex(@"^\d\d:\d\d:\d\d(\.\d{1,3})?: second$"), lines[1]);
        }

        [Fact]
        public void FileIsTruncatedBeforeItReaches20MiB()
        {
            var log = new FileLogging(file);
            log.LogString("marker");
            string megabyte = new string('x', 1 << 20);
            // About 20 MiB is written after the marker, enough to push the file past the limit at
            // least once.
            for (int i = 0; i < 20; i++)
                log.LogString(megabyte);
            log.Close();

            // A file that is not empty, smaller than 20 MiB and missing the marker shows the file
            // was truncated and then written to again.
            Assert.InRange(new FileInfo(file).Length, 1, 20 * 1024 * 1024 - 1);
            // Each line's timestamp prefix is cut off at the first ": " before looking for the
            // marker text.
            Assert.DoesNotContain("marker", File.ReadLines(file).Select(l => l.Substring(l.IndexOf(": ") + 2)));
        }
    }
}
