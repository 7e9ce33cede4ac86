/*
 * Each test gets its own Switcher on a free loopback port and a HeDriver that is already online,
 * because xUnit builds a new class instance for every test, so settings changed in one test never
 * reach another. The tests work only through Send, Get, GetPart, Connect and Close and the Online,
 * Result and ResetPending properties, and they wait by polling. Run waits for an exact Result
 * string; where several sends come before a check, the wait is on a cached value instead.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Xunit;

namespace Talmelin.HeCore.Tests
{
    /// <summary>One test a job, through HeDriver as a host calls it, against the switcher stand-in.</summary>
    public class DriverTests
    {
        private const string Dante = "HE-2150UMD-R";
        /// <summary>
        /// Port 0 lets the system pick a free port; the cast to ushort fits because TCP ports never
        /// exceed 65535.
        /// </summary>
        private readonly ushort port = (ushort)new Switcher().Start(0);
        private readonly HeDriver driver = new HeDriver();

        public DriverTests() { Connect(); }

        private void Connect()
        {
            driver.Connect(Dante, "127.0.0.1", port);
            // Connect returns before the session is up, so the test polls until Online reads 1.
            Until(() => driver.Online == 1);
        }

        private void Until(Func<bool> done)
        {
            var timer = Stopwatch.StartNew();
            while (!done() && timer.ElapsedMilliseconds < 20000) Thread.Sleep(20);
            // Checks once more after the 20 s limit, so a timeout fails with the driver's last
            // Result in the message instead of hanging.
            Assert.True(done(), "Result: " + driver.Result);
        }

        /// <summary>Sends, then waits for the result, which must differ from the one before it.</summary>
        private void Run(string action, string args, string result)
        {
            driver.Send(action, args);
            // Until only compares strings, so if the expected Result is already showing from the
            // previous step, the wait returns at once without seeing the new reply.
            Until(() => driver.Result == result);
        }

        [Fact]
        public void SessionOpensClosesAndRefusesBadModelOrAddress()
        {
            Assert.Equal("TCP connected", driver.Result);
            driver.Close();
            Assert.Equal(0, driver.Online);
            Assert.Equal("Disconnected", driver.Result);
            // No Until here: the test expects a bad model name and an out-of-range octet to be
            // refused before Connect returns.
            driver.Connect("HE-2150", "127.0.0.1", port);
            Assert.Equal("Select HE-2150UM-R or HE-2150UMD-R", driver.Result);
            driver.Connect(Dante, "127.0.0.256", port);
            Assert.Equal("Enter a valid IPv4 address", driver.Result);
        }

        [Fact]
        public void ReportsAreCachedAndSliced()
        {
            Run("GetInput", "", "Core response captured");
            Assert.Equal("input: 1", driver.Get("core:get input"));
            driver.Send("Status", "");
            // A non-empty cache entry shows that the status reply has arrived.
            Until(() => driver.Get("core:status").Length > 0);
            string status = driver.Get("core:status");
            Assert.Equal("input", driver.GetPart("core:status", 0, 5));
            // Asking for 10 characters from two before the end gives only the last two, so the
            // test expects GetPart to stop at the end of the text.
            Assert.Equal(status.Substring(status.Length - 2), driver.GetPart("core:status", (ushort)(status.Length - 2), 10));
        }

        [Fact]
        public void SetInputReadsBackTheNewInput()
        {
            Run("SetInput", "2", "Core readback captured");
            Assert.Equal("input: 2", driver.Get("core:get input"));
        }

        [Fact]
        public void AudioGainStepsStayWithinHeadroomAndMuteReachesBothDomains()
        {
            // The first relative step is expected to be refused until the driver has read the
            // current gain. Setting the gain to -10 gives it a reading, -10 + 3 gives -7, and then
            // -7 + 8 = +1 is refused as beyond the headroom.
            Run("AudioGainUp", "1 3", "Read current audio gain before relative adjustment");
            driver.Send("SetAudioGain", "1 -10");
            Until(() => driver.Get("gain.analog") == "-10");
            driver.Send("AudioGainUp", "1 3");
            Until(() => driver.Get("gain.analog") == "-7");
            Run("AudioGainUp", "1 8", "Relative adjustment exceeds current headroom");
            driver.Send("SetAudioMute", "0 on");
            // Target 0 is expected to mute both domains, and the cache holds "ON" although the
            // switcher replies "on".
            Until(() => driver.Get("mute.dante") == "ON");
            Assert.Equal("ON", driver.Get("mute.analog"));
        }

        [Fact]
        public void AddressingWaitsForAStaticModeReading()
        {
            // Changing the address is refused until the driver has read static mode, and the
            // SetIpMode readback supplies that reading.
            Run("SetIpAddress", "10.0.0.9", "Read current static IP mode before changing addressing");
            Run("SetIpMode", "static", "Core readback captured");
            driver.Send("SetIpAddress", "10.0.0.9");
            Until(() => driver.Get("core:get ipconfig").Contains("IP address: 10.0.0.9"));
        }

        [Fact]
        public void StatusShowsTheClockAndTimeServer()
        {
            // The three sends go out with no waits between them; the test only checks that status
            // eventually shows both values.
            driver.Send("SetTime", "2028,2,29,13,5,0");
            driver.Send("SetNtpServer", "time.example");
            driver.Send("Status", "");
            Until(() => driver.Get("core:status").Length > 0);
            Assert.Contains("time: 2028, 2, 29, 13, 5, 0", driver.Get("core:status"));
            Assert.Contains("NTP server: time.example", driver.Get("core:status"));
        }

        [Fact]
        public void UserEdidIsReadBackFromSlotFour()
        {
            string[] bytes = Enumerable.Range(0, 256).Select(value => value.ToString("X2")).ToArray();
            driver.Send("UserEDID", "1 " + string.Concat(bytes));
            // The follow-up after UserEDID reads slot 4, which is where user slot 1 is kept.
            Until(() => driver.Get("core:get edid data 4").Length > 0);
            // The switcher returns 16 rows of 16 bytes; the test expects the cached rows to be
            // separated by newlines, so turning those into spaces should give the plain byte list.
            Assert.Equal(string.Join(" ", bytes), driver.Get("core:get edid data 4").Replace('\n', ' '));
        }

        [Fact]
        public void PasswordsAreHandedOutOnceAndEndTheSession()
        {
            // Reading a password is expected to end the session, and Get gives the value only
            // once: a second Get returns empty.
            Run("GetAdminPassword", "", "Credential response received; reconnect");
            Assert.Equal(0, driver.Online);
            Assert.Equal("admin", driver.Get("password.admin"));
            Assert.Equal("", driver.Get("password.admin"));
            Connect();
            Run("SetUserPassword", "secret9", "Credential response received; reconnect");
            Connect();
            Run("GetUserPassword", "", "Credential response received; reconnect");
            Assert.Equal("secret9", driver.Get("password.user"));
        }

        [Fact]
        public void ConfirmedResetRestoresDefaultsAndCancelledKeepsSettings()
        {
            foreach (bool confirm in new[] { true, false })
            {
                Run("SetInput", "2", "Core readback captured");
                Run("Reset", "", "Device requests reset confirmation");
                // While a reset waits for confirmation, other actions are refused at once instead
                // of being queued.
                Assert.Equal(1, driver.ResetPending);
                driver.Send("GetInput", "");
                Assert.Equal("Exclusive operation in progress", driver.Result);
                // Confirming and cancelling both end the session, so the test reconnects before it
                // reads the input: 1 after a confirmed reset, 2 after a cancelled one.
                Run(confirm ? "ConfirmReset" : "CancelReset", "", "Command sent; reconnect to verify device state");
                Connect();
                Run("GetInput", "", "Core response captured");
                Assert.Equal(confirm ? "input: 1" : "input: 2", driver.Get("core:get input"));
            }
        }

        [Fact]
        public void RebootEndsTheSession()
        {
            Run("Reboot", "", "Command sent; reconnect to verify device state");
            Assert.Equal(0, driver.Online);
        }

        [Fact]
        public void MistakesAreRefused()
        {
            // This driver never connects, so Send is refused without any network traffic.
            var idle = new HeDriver();
            idle.Send("GetInput", "");
            Assert.Equal("Connect before sending", idle.Result);
            // The switcher would store any input, so a refusal of input 3 has to come from the
            // driver's own check, and it comes before Send returns.
            driver.Send("SetInput", "3");
            Assert.Equal("Unknown action or invalid arguments", driver.Result);
            // A successful GetInput between the two refusals shows that a refused Send leaves the
            // session usable.
            Run("GetInput", "", "Core response captured");
            driver.Send("NoSuchAction", "");
            Assert.Equal("Unknown action or invalid arguments", driver.Result);
        }
    }
}
