/*
 * Does the control-system program's part for WpgDriver, and no more: it configures and opens the
 * driver, ticks it every 100 ms, prints Result and LastError when they change, and turns each typed
 * line into one driver call. On serial it carries the bytes itself over a TCP connection to
 * HOST:PORT, as a serial-to-network adapter would.
 *
 *     dotnet run --project example -- MODEL tcp|telnet|serial HOST [PORT]
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using GarviTec;

namespace Example
{
    /// <summary>
    /// The one driver instance is used from three threads: the console loop in Main, the timer
    /// callback Tick and, on serial, the Carry reader thread.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Taken by Tick, by Open on the serial path and by the shutdown in Main, so a tick never
        /// runs while the adapter stream is being replaced or closed.
        /// </summary>
        private static readonly WpgDriver Driver = new WpgDriver();
        private static readonly object Gate = new object();
        /// <summary>
        /// Set once in Main from the arguments and read again by every Open, so the open command
        /// reconnects to the same place.
        /// </summary>
        private static string transport, host;
        private static ushort port;
        /// <summary>
        /// The current serial adapter stream; it stays null on TCP and Telnet, where the driver
        /// holds the socket itself.
        /// </summary>
        private static NetworkStream adapter;
        /// <summary>
        /// The last Result and LastError printed, so Tick prints a value only when it differs from
        /// these.
        /// </summary>
        private static string result, error;

        private static int Main(string[] args)
        {
            // MODEL, transport and HOST are required, and the transport must be one of the three
            // exact words; anything else prints usage and exits with 2.
            if (args.Length < 3 || (args[1] != "tcp" && args[1] != "telnet" && args[1] != "serial"))
            {
                Console.Error.WriteLine("usage: MODEL tcp|telnet|serial HOST [PORT]");
                return 2;
            }
            transport = args[1];
            host = args[2];
            // Without PORT this is 0, which OpenTcp receives as is, while the serial path turns it
            // into 5656.
            port = args.Length > 3 ? ushort.Parse(args[3]) : (ushort)0;
            // Configure comes before Open because the driver refuses to open until a supported
            // model is set.
            Driver.Configure(ushort.Parse(args[0]));
            Open();
            // The first tick comes 100 ms after the open and then every 100 ms on a pool thread,
            // alongside this reading loop; leaving the using block stops further ticks.
            using (Timer timer = new Timer(delegate { Tick(); }, null, 100, 100))
            {
                string line;
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                {
                    // Blank lines are skipped; a bad number or a socket failure prints its message
                    // and the loop goes on, while other exceptions end the program.
                    try { if (line.Trim().Length > 0) Run(line.Trim()); }
                    catch (Exception failure) when (failure is FormatException || failure is OverflowException || failure is SocketException)
                    {
                        Console.WriteLine(failure.Message);
                    }
                }
            }
            // Held under Gate, so a tick already under way finishes before the driver and the
            // adapter close.
            lock (Gate)
            {
                Driver.Close();
                if (adapter != null) adapter.Close();
            }
            return 0;
        }

        private static void Open()
        {
            // On TCP and Telnet the driver owns the connection; the third argument is 1 for Telnet
            // and 0 for raw TCP.
            if (transport != "serial") { Driver.OpenTcp(host, port, transport == "telnet" ? (ushort)1 : (ushort)0); return; }
            lock (Gate)
            {
                // A reopen drops the previous adapter first; its Carry thread then ends on the
                // IOException or ObjectDisposedException it catches.
                if (adapter != null) adapter.Close();
                NetworkStream net = new TcpClient(host, port == 0 ? 5656 : port).GetStream();
                adapter = net;
                // The stream is connected before OpenSerial, so the first PollSerialTx output has
                // somewhere to go.
                Driver.OpenSerial();
                // The thread gets the local stream, not the field, so after a reopen an old thread
                // reads only its own closed stream and ends; IsBackground lets the process exit
                // while the thread blocks in Read.
                new Thread(delegate () { Carry(net); }) { IsBackground = true }.Start();
            }
        }

        // Hands each chunk the adapter reads to the driver as hex.
        private static void Carry(NetworkStream net)
        {
            byte[] buffer = new byte[4096];
            try
            {
                // Read returns 0 once the remote side closes, which ends the loop and prints the
                // notice; each chunk goes over as two uppercase hex digits per byte, whatever its
                // line boundaries.
                for (int count; (count = net.Read(buffer, 0, buffer.Length)) > 0;)
                    Driver.ReceiveSerialHex(Convert.ToHexString(buffer, 0, count));
                Console.WriteLine("adapter: connection closed");
            }
            catch (Exception failure) when (failure is IOException || failure is ObjectDisposedException) { }
        }

        private static void Tick()
        {
            lock (Gate)
            {
                // The driver ticks before its serial output is drained; PollSerialTx gives an
                // empty string when there is nothing to send, and then nothing is written.
                Driver.Tick();
                if (transport == "serial")
                {
                    string hex = Driver.PollSerialTx();
                    try { if (hex != "") adapter.Write(Convert.FromHexString(hex)); }
                    catch (Exception failure) when (failure is IOException || failure is ObjectDisposedException) { Console.WriteLine("adapter: " + failure.Message); }
                }
                // The assignment inside the print stores the new value, so each change is printed
                // once.
                if (Driver.Result != result) Console.WriteLine("Result: " + (result = Driver.Result));
                if (Driver.LastError != error) Console.WriteLine("LastError: " + (error = Driver.LastError));
            }
        }

        private static void Run(string line)
        {
            // Example: "part ReadVolume 4 10" splits into four words; key joins words 1 to n-3,
            // here just ReadVolume, and last(2) and last(1) parse 4 and 10.
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            int space = line.IndexOf(' ');
            string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            // KEY may hold a space, so OFFSET and COUNT are the last two words.
            string key = string.Join(" ", words, 1, Math.Max(0, words.Length - 3));
            // With too few words the index clamps to 0, so the command word itself is parsed and
            // Main prints the FormatException.
            Func<int, ushort> last = delegate (int back) { return ushort.Parse(words[Math.Max(0, words.Length - back)]); };
            // words[0] always exists, since Main passes only trimmed, non-empty lines.
            switch (words[0])
            {
                case "open": Open(); break;
                case "close": Driver.Close(); break;
                case "refresh": Driver.Refresh(); break;
                case "poll": Driver.SetPoll(ushort.Parse(rest)); break;
                case "get": Console.WriteLine(Driver.Get(rest)); break;
                case "part": Console.WriteLine(Driver.GetPart(key, last(2), last(1))); break;
                case "private": Console.WriteLine(Driver.GetPrivatePart(key, last(2), last(1))); break;
                // reply takes no key: "reply 0 5" gives last(2) = 0 and last(1) = 5.
                case "reply": Console.WriteLine(Driver.GetLastReplyPart(last(2), last(1))); break;
                case "status":
                    Console.WriteLine("Online " + Driver.Online + ", PrivateSession " + Driver.PrivateSession + ", QueueDepth " + Driver.QueueDepth);
                    Console.WriteLine("LastReply: " + Driver.LastReply);
                    Console.WriteLine("LastAction: " + Driver.LastAction);
                    Console.WriteLine("LastReadKey: " + Driver.LastReadKey + ", ReceiveAge: " + Driver.ReceiveAge);
                    break;
                // Any other first word is taken as an action name and the rest of the line as its
                // argument, as in "SetVolume 20"; the driver checks both and reports refusals in
                // LastError.
                default: Driver.Send(words[0], rest); break;
            }
        }
    }
}
