using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace GarviTec.Tests
{
    internal static class Wait
    {
        // The deadline only ends a broken run; no test asserts how long anything took.
        internal static void Until(Func<bool> done)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), "The driver never reached the awaited state.");
                Thread.Sleep(20);
            }
        }
    }

    /// <summary>
    /// Plays the control-system host on the serial path: it ticks the driver, pulls each command
    /// with PollSerialTx and answers as the gateway does, echo first, CR LF after each line.
    /// </summary>
    internal sealed class SerialHost
    {
        internal readonly WpgDriver Driver = new WpgDriver();

        internal SerialHost(ushort model)
        {
            Driver.Configure(model);
            Driver.OpenSerial();
        }

        internal static string Hex(string text) { return Convert.ToHexString(Encoding.Latin1.GetBytes(text)); }

        internal void Until(Func<bool> done) { Wait.Until(() => { Driver.Tick(); return done(); }); }

        internal string NextHex()
        {
            string hex = "";
            Until(() => (hex = Driver.PollSerialTx()) != "");
            return hex;
        }

        internal void Answer(string command, string reply) { Driver.ReceiveSerialHex(Hex(command + "\r\n" + reply + "\r\n")); }

        internal void Exchange(string command, string reply)
        {
            Assert.Equal(Hex(command + "\r\n"), NextHex());
            Answer(command, reply);
        }
    }

    /// <summary>
    /// Plays the gateway on a loopback port for the TCP and Telnet paths, while a timer plays the
    /// host that ticks the driver.
    /// </summary>
    internal sealed class TcpGateway : IDisposable
    {
        internal readonly WpgDriver Driver = new WpgDriver();
        internal readonly TcpClient Client;
        private readonly NetworkStream stream;
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly Timer ticker;

        internal TcpGateway(ushort telnetMode)
        {
            listener.Start();
            Driver.Configure(650);
            Driver.OpenTcp("127.0.0.1", (ushort)((IPEndPoint)listener.LocalEndpoint).Port, telnetMode);
            Client = listener.AcceptTcpClient();
            stream = Client.GetStream();
            stream.ReadTimeout = 30000;
            ticker = new Timer(delegate { Driver.Tick(); }, null, 0, 20);
            Wait.Until(() => Driver.Online == 1);
        }

        internal byte[] Read(int count)
        {
            byte[] bytes = new byte[count];
            stream.ReadExactly(bytes);
            return bytes;
        }

        internal string ReadLine()
        {
            StringBuilder line = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) >= 0 && b != '\n') if (b != '\r') line.Append((char)b);
            return line.ToString();
        }

        internal void Write(string text) { stream.Write(Encoding.Latin1.GetBytes(text)); }

        public void Dispose()
        {
            ticker.Dispose();
            Driver.Close();
            Client.Close();
            listener.Stop();
        }
    }
}
