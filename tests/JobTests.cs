/*
 * Runs the driver end to end against the test hosts and checks what it sends, what it captures and
 * how its status properties move. On serial the test itself ticks the driver, takes each outgoing
 * command as hex and feeds back an echo and a reply, so every step happens in a fixed order. On
 * TCP and Telnet a loopback listener plays the gateway while a timer ticks, so those tests wait
 * for states instead of stepping.
 */
using Xunit;

namespace GarviTec.Tests
{
    public class ModelAndSerialTests
    {
        [Fact]
        public void ModelChoiceLimitsActions()
        {
            WpgDriver driver = new WpgDriver();
            // 7 is neither supported model, so Configure reports the choice in Result and the
            // following OpenSerial is refused through LastError.
            driver.Configure(7);
            Assert.Equal("Select WPG-100UP or WPG-650UPH-B.", driver.Result);
            driver.OpenSerial();
            Assert.Equal("Select a supported model before opening.", driver.LastError);

            SerialHost model100 = new SerialHost(100);
            // The serial path goes online as soon as it is opened, with no connection step.
            Assert.Equal(1, model100.Driver.Online);
            // HDMI is accepted only for model 650; on 100 the send is refused before anything is
            // queued.
            model100.Driver.Send("SetHdmi", "ON");
            Assert.Equal("Unsupported action for selected model.", model100.Driver.LastError);

            SerialHost model650 = new SerialHost(650);
            model650.Driver.Send("SetHdmi", "ON");
            // An accepted action leaves as one command line ending in CR LF.
            Assert.Equal(SerialHost.Hex("HDMI ON\r\n"), model650.NextHex());
        }

        [Fact]
        public void SerialControlIsFollowedByItsQuery()
        {
            SerialHost host = new SerialHost(650);
            host.Driver.Send("SetVolume", "20");
            Assert.Equal("564F4C2032300D0A", host.NextHex());
            // The answer carries the echo and then OK; the driver then sends the read query VOL,
            // which Exchange checks and answers.
            host.Answer("VOL 20", "OK");
            host.Exchange("VOL", "VOL 20");
            // Get returns an empty string until the capture is stored, and Until keeps ticking
            // meanwhile.
            host.Until(() => host.Driver.Get("ReadVolume") != "");
            Assert.Equal("VOL 20", host.Driver.Get("ReadVolume"));
            Assert.Equal("1", host.Driver.Get("valid ReadVolume"));
            // Offset 4 skips "VOL " in "VOL 20", and a count of 10 past the end is cut short,
            // leaving "20".
            Assert.Equal("20", host.Driver.GetPart("ReadVolume", 4, 10));
            Assert.Equal("VOL 20", host.Driver.LastReply);
        }

        [Fact]
        public void RebootTakesTheLinkDownAndCloseDiscardsTheQueue()
        {
            SerialHost host = new SerialHost(650);
            host.Driver.Send("SetReboot", "");
            Assert.Equal(SerialHost.Hex("REBOOT\r\n"), host.NextHex());
            // Online drops as soon as REBOOT is taken, without waiting for any reply.
            Assert.Equal(0, host.Driver.Online);
            Assert.Equal("reboot", host.Driver.LastAction);

            host.Driver.OpenSerial();
            host.Driver.Send("SetMute", "ON");
            host.Driver.Send("ReadMute", "");
            // Both sends queue without a tick, so nothing has left yet and the depth is 2.
            Assert.Equal(2, host.Driver.QueueDepth);
            host.Driver.Close();
            Assert.Equal(0, host.Driver.QueueDepth);
            Assert.Equal(0, host.Driver.Online);
            Assert.Equal("Disconnected. Pending work discarded.", host.Driver.Result);
        }
    }

    public class NetworkTests
    {
        [Fact]
        public void RawTcpQueryIsCapturedAndPeerCloseIsReported()
        {
            // Mode 0 is raw TCP, with no Telnet handling.
            using (TcpGateway gateway = new TcpGateway(0))
            {
                gateway.Driver.Send("ReadVolume", "");
                Assert.Equal("VOL", gateway.ReadLine());
                // The gateway's side echoes the command before the reply, as the device does.
                gateway.Write("VOL\r\nVOL 30\r\n");
                Wait.Until(() => gateway.Driver.Get("ReadVolume") == "VOL 30");
                // Closing the gateway's end is noticed by the driver on a later tick, so the test
                // waits for Online to fall.
                gateway.Client.Close();
                Wait.Until(() => gateway.Driver.Online == 0);
                Assert.Equal("TCP peer closed. Pending work discarded.", gateway.Driver.Result);
            }
        }

        [Fact]
        public void TelnetOptionsAreRefusedAndKeptOutOfTheCapture()
        {
            // Mode 1 turns on Telnet handling.
            using (TcpGateway gateway = new TcpGateway(1))
            {
                gateway.Driver.Send("ReadMute", "");
                Assert.Equal("MUTE", gateway.ReadLine());
                // WILL ECHO and DO NAWS arrive inside the reply.
                gateway.Write("MUTE\r\n\u00FF\u00FB\u0001MUTE OFF\u00FF\u00FD\u001F\r\n");
                // The driver answers DONT ECHO and WONT NAWS, refusing both options.
                Assert.Equal(new byte[] { 255, 254, 1, 255, 252, 31 }, gateway.Read(6));
                Wait.Until(() => gateway.Driver.Get("ReadMute") != "");
                // The capture holds only the text, with the option bytes taken out.
                Assert.Equal("MUTE OFF", gateway.Driver.Get("ReadMute"));
            }
        }
    }

    public class RefreshTests
    {
        [Fact]
        public void RefreshSendsEveryPollQueryInOrder()
        {
            WpgDriver offline = new WpgDriver();
            offline.Configure(650);
            // Refresh on a driver that was never opened is refused.
            offline.Refresh();
            Assert.Equal("Connect before requesting a refresh.", offline.LastError);

            SerialHost host = new SerialHost(650);
            host.Driver.Refresh();
            // The nine poll queries leave one at a time in this order, each sent only after the
            // previous one is answered.
            foreach (string command in new[] { "DEVICE", "STANDBY", "AIRPLAY", "MIRACAST", "DONGLE", "CASTING", "WIFI", "VOL", "MUTE" })
                host.Exchange(command, command + " 1");
        }
    }

    public class PrivateSessionTests
    {
        [Fact]
        public void CredentialTrafficIsReadOnlyThroughThePrivatePath()
        {
            SerialHost host = new SerialHost(650);
            host.Driver.Send("SetPassword", "secret99");
            host.Exchange("PASSWORD secret99", "OK");
            // LastAction shows the action marked private instead of its argument.
            Assert.Equal("SetPassword [private]", host.Driver.LastAction);
            host.Exchange("PASSWORD", "PASSWORD secret99");
            // Offset 9 skips "PASSWORD " in the reply, and the count of 24 is cut short at its
            // end.
            host.Until(() => host.Driver.GetPrivatePart("ReadPassword", 9, 24) != "");
            Assert.Equal("secret99", host.Driver.GetPrivatePart("ReadPassword", 9, 24));
            // The credential reply reaches neither the general Get nor LastReply.
            Assert.Equal("", host.Driver.Get("ReadPassword"));
            Assert.Equal("", host.Driver.LastReply);

            host.Driver.Send("ReadVolume", "");
            // Once credentials have passed, a general read is refused and Result says why.
            Assert.Equal("General captures paused after credential traffic.", host.Driver.Result);
            // The serial path stays private after a reopen.
            host.Driver.OpenSerial();
            Assert.Equal(1, host.Driver.PrivateSession);
        }
    }
}
