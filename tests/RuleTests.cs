/*
 * Checks the driver's input rules on the serial host. Refused action arguments set LastError and
 * queue nothing, malformed serial hex is reported, replies are cleaned before capture, and a query
 * left unanswered takes the link down and stops polling until Refresh.
 */
using Xunit;

namespace GarviTec.Tests
{
    public class ArgumentRuleTests
    {
        [Fact]
        public void EachKindChecksItsArgument()
        {
            SerialHost host = new SerialHost(650);
            string[][] refused =
            {
                new[] { "SetMute", "MAYBE" }, new[] { "SetVolume", "101" }, new[] { "SetVolume", "+5" },
                new[] { "SetPassword", new string('a', 25) }, new[] { "SetPassword", "ab\u0007c" },
                new[] { "ReadVolume", "x" }
            };
            foreach (string[] send in refused)
            {
                host.Driver.Send(send[0], send[1]);
                Assert.Equal("Invalid argument for " + send[0] + ".", host.Driver.LastError);
                Assert.Equal(0, host.Driver.QueueDepth);
            }
            // Surrounding spaces and leading zeros are dropped before sending: " 007 " goes out as
            // VOL 7.
            host.Driver.Send("SetVolume", " 007 ");
            Assert.Equal(SerialHost.Hex("VOL 7\r\n"), host.NextHex());
        }

        [Fact]
        public void BadSerialHexIsRejected()
        {
            SerialHost host = new SerialHost(650);
            // A lone final digit is reported as an incomplete byte, while a non-hex digit such as
            // G is reported as invalid.
            host.Driver.ReceiveSerialHex("41 0");
            Assert.Equal("Incomplete serial hex byte.", host.Driver.LastError);
            host.Driver.ReceiveSerialHex("4G");
            Assert.Equal("Invalid serial hex input.", host.Driver.LastError);
        }
    }

    public class ReplyRuleTests
    {
        [Fact]
        public void DisplayDropsEchoAndEscapesAndShowsControlBytes()
        {
            SerialHost host = new SerialHost(650);
            host.Driver.Send("ReadVolume", "");
            host.Exchange("VOL", "\u001B[1mVOL 20\u0007\u001B[0m");
            host.Until(() => host.Driver.Get("ReadVolume") != "");
            // The echoed line and the escape sequences are gone, and the BEL byte appears as the
            // four characters \x07.
            Assert.Equal("VOL 20\\x07", host.Driver.Get("ReadVolume"));

            host.Driver.Send("ReadMute", "");
            host.Exchange("MUTE", "");
            host.Until(() => host.Driver.Result == "ReadMute returned only echo or whitespace. State unknown.");
        }

        [Fact]
        public void UnansweredQueryPausesPolling()
        {
            SerialHost host = new SerialHost(650);
            host.Driver.SetPoll(30);
            host.Driver.OpenSerial();
            Assert.Equal(9, host.Driver.QueueDepth);
            // The first of the nine queries is taken and never answered; as ticking goes on, the
            // read times out and the driver goes offline.
            host.NextHex();
            host.Until(() => host.Driver.Online == 0);
            Assert.Equal("Read timed out. Pending work discarded. Reconnect and Refresh to resume polling.", host.Driver.LastError);

            // A reopen queues nothing; polling comes back only with Refresh.
            host.Driver.OpenSerial();
            Assert.Equal(0, host.Driver.QueueDepth);
            host.Driver.Refresh();
            Assert.Equal(9, host.Driver.QueueDepth);
        }
    }
}
