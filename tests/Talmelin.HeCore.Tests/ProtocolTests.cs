/*
 * Checks that HeProtocol.Build normalizes valid arguments into one CRLF-terminated command line
 * and throws ArgumentException on a wrong count or an out-of-range value, and that FollowUp picks
 * the read that should come after an action. Every call is direct, with no network.
 */
using System;
using Xunit;

namespace Talmelin.HeCore.Tests
{
    /// <summary>HeProtocol's rules for arguments and follow-ups.</summary>
    public class ProtocolTests
    {
        /// <summary>
        /// 512 hex digits make 256 bytes, in lowercase, so the test can show Build uppercasing them
        /// and putting a space between bytes.
        /// </summary>
        private static readonly string EdidHex = new string('a', 512);

        [Fact]
        public void ArgumentsNeedTheRightCountAndPrintableAscii()
        {
            // Surrounding spaces and the leading zero are removed before the number is sent.
            Assert.Equal("set input 2\r\n", HeProtocol.Build("SetInput", " 02 ", false));
            Assert.Throws<ArgumentException>(() => HeProtocol.Build("SetInput", "1 2", false));
            Assert.Throws<ArgumentException>(() => HeProtocol.Build("SetInput", "1\t", false));
            Assert.Throws<ArgumentException>(() => HeProtocol.Build("SetAdminPassword", "p\u00e4ssword", false));
        }

        [Fact]
        public void SetTimeTakesTheLeapDayOnlyInALeapYear()
        {
            // The comma list gets spaced with ", " and wrapped in angle brackets; 2027 has no 29
            // February.
            Assert.Equal("set time <2028, 2, 29, 13, 5, 0>\r\n", HeProtocol.Build("SetTime", "2028,2,29,13,5,0", false));
            Assert.Throws<ArgumentException>(() => HeProtocol.Build("SetTime", "2027,2,29,13,5,0", false));
        }

        [Fact]
        public void AudioGainBoundsDependOnTargetAndModel()
        {
            // With the flag true, target 2 takes +12 (sent as 12) while target 0 refuses both -61
            // and +1; with it false, target 1 takes -79 and target 2 refuses even 0.
            Assert.Equal("set audio 2 gain 12\r\n", HeProtocol.Build("SetAudioGain", "2 +12.0", true));
            Assert.Equal("set audio 1 gain -79\r\n", HeProtocol.Build("SetAudioGain", "1 -79", false));
            Assert.Throws<ArgumentException>(() => HeProtocol.Build("SetAudioGain", "0 -61", true));
            Assert.Throws<ArgumentException>(() => HeProtocol.Build("SetAudioGain", "0 1", true));
            Assert.Throws<ArgumentException>(() => HeProtocol.Build("SetAudioGain", "2 0", false));
        }

        [Fact]
        public void EdidNeedsExactly256HexBytes()
        {
            Assert.StartsWith("set user edid 2 <AA AA ", HeProtocol.Build("UserEDID", "2 " + EdidHex, false));
            // Dropping the first two hex digits leaves 255 bytes, which is refused.
            Assert.Throws<ArgumentException>(() => HeProtocol.Build("UserEDID", "1 " + EdidHex.Substring(2), false));
        }

        [Fact]
        public void AddressesAndTimeServersAreChecked()
        {
            // Up to three digits an octet loses its leading zeros; four digits are refused.
            Assert.Equal("set gateway 10.0.0.1\r\n", HeProtocol.Build("SetGateway", "010.0.0.001", false));
            Assert.Throws<ArgumentException>(() => HeProtocol.Build("SetGateway", "10.0.0", false));
            Assert.Throws<ArgumentException>(() => HeProtocol.Build("SetGateway", "10.0.0.256", false));
            Assert.Throws<ArgumentException>(() => HeProtocol.Build("SetGateway", "0010.0.0.1", false));
            Assert.Equal("set ntp server <time.example>\r\n", HeProtocol.Build("SetNtpServer", "time.example", false));
            // Build adds the angle brackets itself, so a name that already has them is refused.
            Assert.Throws<ArgumentException>(() => HeProtocol.Build("SetNtpServer", "<time.example>", false));
        }

        [Fact]
        public void FollowUpsReadTheUserEdidSlotAndSkipSecrets()
        {
            // User slots 1 and 2 are read back from EDID slots 4 and 5, and a password change has
            // no follow-up read.
            Assert.Equal("get edid data 4\r\n", HeProtocol.FollowUp("UserEDID", "1 " + EdidHex, false));
            Assert.Equal("get edid data 5\r\n", HeProtocol.FollowUp("UserEDID", "2 " + EdidHex, false));
            Assert.Equal("", HeProtocol.FollowUp("SetAdminPassword", "secret9", false));
        }
    }
}
