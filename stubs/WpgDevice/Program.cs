/*
 * A stand-in for the wireless presentation gateway, not the device itself: it listens on 127.0.0.1,
 * echoes each CR LF line as a command-line unit does, and answers the command words of
 * src/actions.tsv from its own state, so the driver's TCP, Telnet and serial paths can be run here.
 *
 *     dotnet run --project stubs/WpgDevice -- [--port N] [--telnet] [--model 100|650] [WORD=VALUE ...]
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace WpgDevice
{
    internal static class Program
    {
        private static readonly string[] Settable = { "STANDBY", "AIRPLAY", "MIRACAST", "VOL", "MUTE", "HDMI", "PASSWORD" };
        private static readonly string[] Verbs = { "WILL", "WONT", "DO", "DONT" };

        private static void Main(string[] args)
        {
            int port = 5656;
            bool telnet = false;
            string model = "650";
            List<string> starts = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--port") port = int.Parse(args[++i]);
                else if (args[i] == "--telnet") telnet = true;
                else if (args[i] == "--model") model = args[++i];
                else starts.Add(args[i]);
            }
            if (model != "100" && model != "650") throw new ArgumentException("--model takes 100 or 650.");
            Dictionary<string, string> state = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { "DEVICE", model == "650" ? "WPG-650UPH-B" : "WPG-100UP" }, { "STANDBY", "OFF" },
                { "AIRPLAY", "ON" }, { "MIRACAST", "ON" }, { "DONGLE", "0" }, { "CASTING", "0" },
                { "WIFI", "0" }, { "VOL", "30" }, { "MUTE", "OFF" }, { "PASSWORD", "guest1234" }
            };
            if (model == "650") state["HDMI"] = "ON";
            foreach (string start in starts)
            {
                string[] pair = start.Split('=', 2);
                if (pair.Length < 2 || !state.ContainsKey(pair[0])) throw new ArgumentException("Unknown start value " + start + ".");
                state[pair[0]] = pair[1];
            }

            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("Gateway stand-in, model " + model + (telnet ? ", Telnet" : ", raw TCP") + ", on 127.0.0.1:" + port);
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    Console.WriteLine("client connected");
                    try { Serve(client.GetStream(), telnet, state); }
                    catch (IOException error) { Console.WriteLine("client lost: " + error.Message); }
                    Console.WriteLine("client left");
                }
            }
        }

        /// <summary>
        /// Reads CR LF lines until the client leaves or sends REBOOT; Telnet commands are taken out
        /// of the text and each option answer is printed.
        /// </summary>
        private static void Serve(NetworkStream stream, bool telnet, Dictionary<string, string> state)
        {
            // IAC WILL ECHO, IAC WILL SUPPRESS-GO-AHEAD, IAC DO NAWS.
            if (telnet) stream.Write(new byte[] { 255, 251, 1, 255, 251, 3, 255, 253, 31 });
            StringBuilder line = new StringBuilder();
            int verb = 0;
            bool command = false, sub = false;
            int b;
            while ((b = stream.ReadByte()) >= 0)
            {
                if (telnet && verb != 0) { Console.WriteLine("telnet: " + Verbs[verb - 251] + " " + b); verb = 0; }
                else if (telnet && command)
                {
                    command = false;
                    if (b == 250) sub = true;
                    else if (b == 240) sub = false;
                    else if (b >= 251 && b <= 254) verb = b;
                    else if (b == 255 && !sub) line.Append((char)b);
                }
                else if (telnet && b == 255) command = true;
                else if (sub || b == '\r') continue;
                else if (b != '\n') line.Append((char)b);
                else if (line.Length > 0)
                {
                    string text = line.ToString();
                    line.Clear();
                    Write(stream, text);
                    if (text == "REBOOT") { Console.WriteLine("REBOOT -> restarting, connection closed"); return; }
                    string answer = Answer(text, state);
                    Write(stream, answer);
                    Console.WriteLine(text + " -> " + answer);
                }
            }
        }

        private static string Answer(string text, Dictionary<string, string> state)
        {
            string[] parts = text.Split(' ', 2);
            string value;
            if (!state.TryGetValue(parts[0], out value)) return "ERR";
            if (parts.Length == 1) return parts[0] + " " + value;
            if (Array.IndexOf(Settable, parts[0]) < 0) return "ERR";
            state[parts[0]] = parts[1];
            return "OK";
        }

        private static void Write(NetworkStream stream, string text) { stream.Write(Encoding.Latin1.GetBytes(text + "\r\n")); }
    }
}
