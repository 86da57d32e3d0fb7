/*
 * Drives a gateway device through an action table loaded from an embedded tab-separated resource.
 * Callers queue validated commands with Send, and Tick or PollSerialTx releases one job at a time
 * after a pacing delay. Incoming bytes, from the TCP reader or from hex pushed by the host,
 * collect in one body buffer until Advance judges the active job complete or timed out. Completed
 * query text is cached per action and read back through Get, GetPart and GetPrivatePart. All state
 * is guarded by one lock, and a generation counter makes stale async callbacks from earlier
 * connections exit without effect.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace GarviTec
{
    /// <summary>
    /// One row of the action table; an instance is shared by every lookup, so the queue tells
    /// duplicate queries apart by reference.
    /// </summary>
    internal sealed class WpgAction
    {
        internal string Id;
        internal string Base;
        internal string Kind;
        internal string Follow;
        /// <summary>
        /// Allowed literal arguments for an enum action; for other kinds this is split from the
        /// same column but is not checked.
        /// </summary>
        internal string[] Values;
        /// <summary>
        /// When set, Find returns this action only while model 650 is selected.
        /// </summary>
        internal bool Only650;
        internal bool Sensitive;

        internal bool Query { get { return Kind == "query"; } }
    }

    internal static class WpgProtocol
    {
        /// <summary>
        /// Filled once during static initialisation; a missing resource or a duplicate id throws
        /// there and leaves the whole class unusable.
        /// </summary>
        private static readonly Dictionary<string, WpgAction> Actions = LoadActions();
        /// <summary>
        /// Queries sent by Refresh, in order; Send skips any already active or queued, so a slow
        /// poll does not pile up copies.
        /// </summary>
        internal static readonly string[] Poll = new string[]
        {
            "ReadDevice", "ReadStandby", "ReadAirplay", "ReadMiracast",
            "ReadDongleConnected", "ReadDongleCasting", "ReadWiFiCount",
            "ReadVolume", "ReadMute"
        };

        /// <summary>
        /// Each row maps, in column order, to id, model limit, command base, kind, pipe-separated
        /// values, follow-up id or "-", and a sensitivity flag of "1". Lookups ignore case.
        /// </summary>
        private static Dictionary<string, WpgAction> LoadActions()
        {
            Dictionary<string, WpgAction> set = new Dictionary<string, WpgAction>(StringComparer.OrdinalIgnoreCase);
            using (StreamReader rows = new StreamReader(typeof(WpgProtocol).Assembly.GetManifestResourceStream("GarviTec.actions.tsv")))
            {
                // The first row holds headers and is skipped.
                rows.ReadLine();
                string line;
                while ((line = rows.ReadLine()) != null)
                {
                    string[] columns = line.Split('\t');
                    set.Add(columns[0], new WpgAction
                    {
                        Id = columns[0], Only650 = columns[1] == "650", Base = columns[2], Kind = columns[3],
                        Values = columns[4].Split('|'), Follow = columns[5] == "-" ? null : columns[5],
                        Sensitive = columns[6] == "1"
                    });
                }
            }
            return set;
        }

        /// <summary>
        /// Returns null for any model other than 100 or 650, for a null or unknown id, and for a
        /// 650-only action while model 100 is selected.
        /// </summary>
        internal static WpgAction Find(ushort model, string id)
        {
            WpgAction result;
            return (model == 100 || model == 650) && id != null &&
                Actions.TryGetValue(id, out result) && (!result.Only650 || model == 650) ? result : null;
        }

        /// <summary>
        /// Returns the CRLF-terminated command text, or null when the argument fails the kind's
        /// rules; Send reports null as an invalid argument.
        /// </summary>
        internal static string Build(WpgAction action, string value)
        {
            if (action == null) return null;
            // Null and empty arguments are treated alike, so queries and buttons accept either but
            // reject any other text.
            value = value == null ? "" : value;
            switch (action.Kind)
            {
                case "query":
                case "button":
                    return value.Length == 0 ? action.Base + "\r\n" : null;
                case "enum":
                    return Array.IndexOf(action.Values, value) < 0 ? null : action.Base + " " + value + "\r\n";
                case "number":
                    // Only digits pass after trimming, so "-1" and "+5" fail, an empty string
                    // fails TryParse, and " 007 " becomes "Base 7". Values above 100 are rejected.
                    value = value.Trim();
                    foreach (char c in value)
                    {
                        if (c < '0' || c > '9') return null;
                    }
                    int n;
                    if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out n) || n > 100) return null;
                    return action.Base + " " + n.ToString(CultureInfo.InvariantCulture) + "\r\n";
                case "text":
                    // Text must be 1 to 24 printable ASCII characters with at least one non-space;
                    // any control byte rejects the whole argument.
                    if (value.Length > 24 || string.IsNullOrWhiteSpace(value)) return null;
                    foreach (char c in value)
                    {
                        if (c < 0x20 || c > 0x7e) return null;
                    }
                    return action.Base + " " + value + "\r\n";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Turns captured bytes into display text: code page 28591 maps each byte to one char, ANSI
        /// CSI escape sequences are removed, and the remaining lines are joined with '\n'.
        /// </summary>
        internal static string Display(byte[] bytes, int count, string command)
        {
            string raw = Encoding.GetEncoding(28591).GetString(bytes, 0, count);
            raw = Regex.Replace(raw, "\\x1B\\[[0-9;]*[A-Za-z]", "");
            StringBuilder text = new StringBuilder();
            foreach (string line in raw.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Drops the echoed command line and blank lines; the echo is matched by exact
                // equality with the action's base text.
                if (line == command || line.Trim().Length == 0) continue;
                if (text.Length > 0) text.Append('\n');
                foreach (char c in line)
                {
                    // Tabs and printable ASCII pass through, and other chars appear as escapes, so
                    // a bell byte after "VOL 20" reads as "VOL 20\x07".
                    if (c == '\t' || (c >= 0x20 && c <= 0x7e)) text.Append(c);
                    else text.Append("\\x").Append(((int)c).ToString("X2", CultureInfo.InvariantCulture));
                }
            }
            return text.ToString();
        }
    }

    public sealed class WpgDriver
    {
        /// <summary>
        /// Parser position inside the Telnet byte stream; it lives in the field so a sequence split
        /// across two reads is still handled.
        /// </summary>
        private enum TelnetState { Text, Command, Option, Sub, SubCommand }

        /// <summary>
        /// Raw is the cleaned reply text, Received the stopwatch time of its last byte, and Utc the
        /// estimated wall-clock time of that byte.
        /// </summary>
        private sealed class Capture { public string Raw; public string Utc; public long Received; }

        private readonly object gate = new object();
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private readonly List<Job> queue = new List<Job>();
        /// <summary>
        /// Latest capture per query id; it is cleared on every Reset and when a private session
        /// begins.
        /// </summary>
        private readonly Dictionary<string, Capture> reports = new Dictionary<string, Capture>(StringComparer.Ordinal);
        /// <summary>
        /// Reply bytes for the active job; used counts the filled prefix, and Receive drops the
        /// connection rather than write past 16384 bytes.
        /// </summary>
        private readonly byte[] body = new byte[16384];
        /// <summary>
        /// Telnet refusals waiting to be written; Tick sends them ahead of any queued job.
        /// </summary>
        private readonly List<byte> replies = new List<byte>();
        private TcpClient socket;
        private NetworkStream stream;
        private Job active;
        private ushort model;
        private int used;
        private bool online;
        private bool serial;
        private bool telnet;
        private int telnetVerb;
        private TelnetState telnetState;
        private bool writing;
        private bool pollPaused;
        /// <summary>
        /// Zero disables scheduled polling; SetPoll stores any other value as at least 30.
        /// </summary>
        private int pollSeconds;
        /// <summary>
        /// Set once a sensitive job is taken; general queries are then refused, and only Reset
        /// clears it.
        /// </summary>
        private bool privateSession;
        /// <summary>
        /// Survives Reset, so every later OpenSerial restarts in private mode once credential
        /// traffic has used the serial path.
        /// </summary>
        private bool serialEverPrivate;
        /// <summary>
        /// Incremented by Reset; async TCP callbacks capture it and do nothing once it no longer
        /// matches.
        /// </summary>
        private long generation;
        private long connectedAt;
        private long nextSend;
        private long nextPoll;
        private long writeStarted;
        /// <summary>
        /// -1 means nothing has been received since the last Reset, which ReceiveAge reports as
        /// "Unknown".
        /// </summary>
        private long lastRxAt = -1;
        private string result = "Disconnected";
        private string lastReply = "";
        private string lastAction = "";
        private string lastError = "";
        private string lastReadKey = "";

        /// <summary>
        /// One queued command: Wire is the text to send, Queued drives expiry, Sent starts the
        /// reply timers, and LastByte marks the last data seen.
        /// </summary>
        private sealed class Job
        {
            public WpgAction Action;
            public string Wire;
            public bool Written;
            public long Queued, Sent, LastByte;
        }

        /// <summary>
        /// Monotonic milliseconds since construction; every delay and timeout here compares against
        /// this rather than the wall clock.
        /// </summary>
        private long Now { get { return clock.ElapsedMilliseconds; } }

        public ushort Online { get { lock (gate) { return online ? (ushort)1 : (ushort)0; } } }
        public ushort PrivateSession { get { lock (gate) { return privateSession ? (ushort)1 : (ushort)0; } } }
        public ushort QueueDepth { get { lock (gate) { return (ushort)queue.Count; } } }
        public string Result { get { lock (gate) { return result; } } }
        public string LastReply { get { lock (gate) { return lastReply; } } }
        public string LastAction { get { lock (gate) { return lastAction; } } }
        public string LastError { get { lock (gate) { return lastError; } } }
        public string LastReadKey { get { lock (gate) { return lastReadKey; } } }
        /// <summary>
        /// Whole seconds since the last received byte, truncated toward zero.
        /// </summary>
        public string ReceiveAge { get { lock (gate) { return lastRxAt < 0 ? "Unknown" : Age(lastRxAt); } } }

        private string Age(long at) { return ((Now - at) / 1000).ToString(CultureInfo.InvariantCulture); }

        /// <summary>
        /// A key is either a query id, which returns the raw capture, or a property word, a space
        /// and an id, such as "age ReadVolume".
        /// </summary>
        public string Get(string key)
        {
            lock (gate)
            {
                if (string.IsNullOrEmpty(key)) return "";
                int split = key.IndexOf(' ');
                string property = split < 0 ? "" : key.Substring(0, split);
                WpgAction action = WpgProtocol.Find(model, split < 0 ? key : key.Substring(split + 1));
                Capture capture;
                if (action == null || !action.Query || !reports.TryGetValue(action.Id, out capture))
                    return property == "valid" ? "0" : (property == "" ? "" : "Unknown");
                // Fresh means online and captured within three poll intervals, never less than 180
                // s: polling every 30 s gives 180 s, every 120 s gives 360 s.
                bool fresh = online && Now - capture.Received <= Math.Max(180, pollSeconds * 3) * 1000L;
                switch (property)
                {
                    case "valid": return fresh ? "1" : "0";
                    case "age": return Age(capture.Received);
                    case "time": return capture.Utc;
                    case "status": return fresh ? "Raw capture. Format unverified." : "Stale raw capture.";
                    // Sensitive captures never come back through this path, only through
                    // GetPrivatePart.
                    case "": return action.Sensitive ? "" : capture.Raw;
                    default: return "";
                }
            }
        }

        private static string Part(string raw, ushort offset, ushort count)
        {
            // Clamps to the text: for "ABCDEF", offset 2 and count 10 give "CDEF", and offset 6 or
            // more gives "".
            return offset >= raw.Length ? "" : raw.Substring(offset, Math.Min(count, raw.Length - offset));
        }

        public string GetPart(string key, ushort offset, ushort count) { return Part(Get(key), offset, count); }
        public string GetLastReplyPart(ushort offset, ushort count) { lock (gate) return Part(lastReply, offset, count); }

        // Authentication captures live only in the transient private session.
        public string GetPrivatePart(string key, ushort offset, ushort count)
        {
            // Returns text only for a sensitive query that has a capture; everything else yields
            // an empty string.
            lock (gate)
            {
                WpgAction action = WpgProtocol.Find(model, key);
                Capture capture;
                return action != null && action.Query && action.Sensitive &&
                    reports.TryGetValue(action.Id, out capture) ? Part(capture.Raw, offset, count) : "";
            }
        }

        public void Configure(ushort selected)
        {
            lock (gate)
            {
                // Choosing the same valid model again keeps the connection; any other choice
                // resets it and discards queued work.
                if (selected == model && model != 0) return;
                Reset("Model changed. Reconnect to send.");
                model = selected == 100 || selected == 650 ? selected : (ushort)0;
                if (model == 0) Error("Select WPG-100UP or WPG-650UPH-B.");
            }
        }

        private void Error(string text) { result = text; lastError = text; }

        /// <summary>
        /// Like Reset, but keeps the message in LastError, because Reset clears lastError before
        /// setting result.
        /// </summary>
        private void Drop(string text)
        {
            Reset(text);
            lastError = text;
        }

        public void Close() { lock (gate) Reset("Disconnected. Pending work discarded."); }

        /// <summary>
        /// Clears the connection, queue, captures and reply buffer under the caller's lock, then
        /// closes the old socket last.
        /// </summary>
        private void Reset(string text)
        {
            // Bumping the generation first makes any pending read or write callback for the old
            // socket exit when it wakes.
            generation++;
            TcpClient old = socket;
            socket = null;
            stream = null;
            online = serial = telnet = writing = privateSession = false;
            active = null;
            queue.Clear();
            reports.Clear();
            Array.Clear(body, 0, used);
            used = 0;
            replies.Clear();
            telnetState = TelnetState.Text;
            lastRxAt = -1;
            lastReply = lastAction = lastError = lastReadKey = "";
            result = text;
            if (old != null) old.Close();
        }

        /// <summary>
        /// For example, 10 becomes 30, 45 stays 45, and 0 turns polling off.
        /// </summary>
        public void SetPoll(ushort seconds)
        {
            lock (gate)
            {
                pollSeconds = seconds == 0 ? 0 : Math.Max(30, (int)seconds);
                nextPoll = Now + 1000L * pollSeconds;
            }
        }

        /// <summary>
        /// Queues every poll query and pushes the next scheduled poll a full interval ahead. Manual
        /// use also clears a pause left by a read timeout.
        /// </summary>
        public void Refresh()
        {
            lock (gate)
            {
                if (!online) { Error("Connect before requesting a refresh."); return; }
                // Once credential traffic has started, general reads stay off until the next
                // Reset.
                if (privateSession) { result = "General captures paused after credential traffic."; return; }
                pollPaused = false;
                foreach (string id in WpgProtocol.Poll) Send(id, "");
                nextPoll = Now + 1000L * pollSeconds;
            }
        }

        /// <summary>
        /// Marks the link usable, holds off the first send for 2 s, and starts an immediate poll
        /// when scheduled polling is active.
        /// </summary>
        private void Ready()
        {
            online = true;
            nextSend = Now + 2000L;
            result = serial ? "Local COM path enabled. Device state unverified." : "Network connected. Device state unverified.";
            if (pollSeconds > 0 && !pollPaused && !privateSession) Refresh();
        }

        /// <summary>
        /// No socket is involved: the host moves bytes with PollSerialTx and ReceiveSerialHex, and
        /// the link counts as online at once.
        /// </summary>
        public void OpenSerial()
        {
            lock (gate)
            {
                Reset("Opening serial");
                if (model == 0) { Error("Select a supported model before opening."); return; }
                serial = true;
                privateSession = serialEverPrivate;
                Ready();
            }
        }

        private static IPAddress Address(string host)
        {
            string[] octets = (host ?? "").Trim().Split('.');
            if (octets.Length != 4) return null;
            byte[] bytes = new byte[4];
            for (int i = 0; i < 4; i++)
            {
                foreach (char ch in octets[i]) if (ch < '0' || ch > '9') return null;
                if (octets[i].Length > 3 || !byte.TryParse(octets[i], NumberStyles.None, CultureInfo.InvariantCulture, out bytes[i])) return null;
            }
            return new IPAddress(bytes);
        }

        // Raw TCP uses WPG-100/650's direct WPG port; Telnet optionally uses 23.
        public void OpenTcp(string host, ushort port, ushort telnetMode)
        {
            lock (gate)
            {
                Reset("Connecting");
                IPAddress address = Address(host);
                // A telnetMode of 0 means raw TCP, 1 means Telnet, and any other value is
                // rejected.
                if (model == 0 || address == null || telnetMode > 1)
                {
                    Error("Check the selected model, transport, dotted IPv4 address and TCP port.");
                    return;
                }
                telnet = telnetMode == 1;
                // Port 0 picks the transport's default port.
                if (port == 0) port = telnet ? (ushort)23 : (ushort)5656;
                connectedAt = Now;
                // The connect runs on a pool thread that carries this generation, so a Close or
                // reconnect before it finishes turns it into a no-op.
                long session = generation;
                TcpClient own;
                try
                {
                    own = new TcpClient(AddressFamily.InterNetwork);
                    socket = own;
                    own.NoDelay = true;
                    ThreadPool.QueueUserWorkItem(delegate { RunTcp(own, address, port, session); });
                }
                catch (Exception error) { Drop("TCP open failed: " + error.Message); }
            }
        }

        /// <summary>
        /// Connects, publishes the stream under the lock, then reads until the peer closes or the
        /// session changes. Each chunk passes through the Telnet filter before Receive.
        /// </summary>
        private async void RunTcp(TcpClient own, IPAddress address, int port, long session)
        {
            try
            {
                await own.ConnectAsync(address, port).ConfigureAwait(false);
                NetworkStream net = own.GetStream();
                lock (gate)
                {
                    if (generation != session) return;
                    stream = net;
                    Ready();
                }
                byte[] buffer = new byte[4096];
                while (true)
                {
                    int count = await net.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
                    lock (gate)
                    {
                        if (generation != session) return;
                        if (count == 0) { Drop("TCP peer closed. Pending work discarded."); return; }
                        // The filter compacts the buffer in place and may return 0 when a chunk
                        // held only negotiation bytes.
                        if (telnet) count = FilterTelnet(buffer, count);
                        if (online && count > 0) Receive(buffer, count);
                        // Checked again because Receive can reach Advance, which may drop the
                        // connection.
                        if (generation != session) return;
                    }
                }
            }
            catch (Exception error)
            {
                // Errors after a Reset, including those from closing the old socket, are ignored
                // because the generation no longer matches.
                lock (gate) if (generation == session) Drop("TCP failed: " + error.Message);
            }
        }

        // Decline requested options and strip negotiation traffic from the text.
        private int FilterTelnet(byte[] bytes, int count)
        {
            // Write index for kept text bytes; it never passes the read index, so compacting in
            // the same array is possible.
            int output = 0;
            for (int i = 0; i < count; i++)
            {
                byte value = bytes[i];
                switch (telnetState)
                {
                    case TelnetState.Text:
                        // Byte 255 is the Telnet IAC; any other byte in text state is data.
                        if (value == 255) telnetState = TelnetState.Command;
                        else bytes[output++] = value;
                        break;
                    case TelnetState.Command:
                        telnetState = TelnetState.Text;
                        // IAC IAC stands for one literal 255, 250 starts a subnegotiation, and 251
                        // to 254 take an option byte next.
                        if (value == 255) bytes[output++] = value;
                        else if (value == 250) telnetState = TelnetState.Sub;
                        else if (value >= 251 && value <= 254) { telnetVerb = value; telnetState = TelnetState.Option; }
                        break;
                    case TelnetState.Option:
                        // WILL is answered with DONT and DO with WONT, refusing every option; WONT
                        // and DONT get no reply.
                        if (telnetVerb == 251 || telnetVerb == 253)
                        {
                            // Caps pending refusals at 8192 bytes, dropping the link if a peer
                            // negotiates faster than Tick writes.
                            if (replies.Count + 3 > 8192) { Drop("Telnet negotiation buffer limit exceeded."); return 0; }
                            replies.Add(255); replies.Add(telnetVerb == 251 ? (byte)254 : (byte)252); replies.Add(value);
                        }
                        telnetState = TelnetState.Text;
                        break;
                    case TelnetState.Sub:
                        if (value == 255) telnetState = TelnetState.SubCommand;
                        break;
                    case TelnetState.SubCommand:
                        telnetState = value == 240 ? TelnetState.Text : TelnetState.Sub;
                        break;
                }
            }
            return output;
        }

        /// <summary>
        /// Validates and queues one action; failures set result and LastError instead of throwing.
        /// </summary>
        public void Send(string id, string args)
        {
            lock (gate)
            {
                if (!online) { Error("Connect before sending. Request discarded."); return; }
                WpgAction action = WpgProtocol.Find(model, id);
                if (action == null) { Error("Unsupported action for selected model."); return; }
                // Only sensitive queries are accepted during a private session; controls still go
                // out.
                if (action.Query && privateSession && !action.Sensitive)
                {
                    result = "General captures paused after credential traffic.";
                    return;
                }
                string wire = WpgProtocol.Build(action, args);
                if (wire == null) { Error("Invalid argument for " + action.Id + "."); return; }
                // A query already active or queued is silently ignored, and each one is compared
                // by its shared action instance.
                if (action.Query && ((active != null && object.ReferenceEquals(active.Action, action)) ||
                    queue.Exists(delegate(Job queued) { return object.ReferenceEquals(queued.Action, action); })))
                    return;
                if (queue.Count >= 48) { Error("Queue full. Request discarded."); return; }
                Job job = new Job { Action = action, Wire = wire, Queued = Now };
                // Controls go in before the first queued query, so they overtake pending reads but
                // keep their order among themselves.
                int before = action.Query ? -1 : queue.FindIndex(delegate(Job existing) { return existing.Action.Query; });
                if (before < 0) queue.Add(job); else queue.Insert(before, job);
            }
        }

        /// <summary>
        /// Takes the next job once the link is idle and the pacing delay has passed; expired
        /// controls are skipped and the loop moves on.
        /// </summary>
        private Job Take(long now)
        {
            while (online && active == null && now >= nextSend && queue.Count > 0)
            {
                Job job = queue[0];
                queue.RemoveAt(0);
                // A control left in the queue over 10 s is discarded, while queries never expire
                // here.
                if (!job.Action.Query && now - job.Queued > 10000L) { Error("Expired unsent control discarded."); continue; }
                // Taking the first sensitive job starts the private session: queued general
                // queries, cached captures and the last reply text are all discarded.
                if (!privateSession && job.Action.Sensitive)
                {
                    privateSession = true;
                    if (serial) serialEverPrivate = true;
                    queue.RemoveAll(delegate(Job existing) { return existing.Action.Query && !existing.Action.Sensitive; });
                    reports.Clear();
                    lastReadKey = lastReply = "";
                }
                active = job;
                return job;
            }
            return null;
        }

        private void Written(Job job)
        {
            job.Written = true;
            job.Sent = Now;
            // Sensitive actions are logged by id only, so their arguments never show in
            // LastAction.
            lastAction = job.Action.Sensitive ? job.Action.Id + " [private]" : job.Wire.TrimEnd('\r', '\n');
            result = job.Action.Id + " sent. Device state unverified.";
            // A reboot command resets the driver right after the write, and the marker is set
            // after Reset so it survives.
            if (job.Action.Id == "SetReboot")
            {
                Reset("Reboot sent. Pending work discarded. Reconnect after restart.");
                lastAction = "reboot";
            }
        }

        /// <summary>
        /// Each call can release at most one job, as uppercase hex without separators, so "A\r\n"
        /// comes back as "410D0A"; an empty result means nothing is ready.
        /// </summary>
        public string PollSerialTx()
        {
            lock (gate)
            {
                if (!serial) return "";
                long now = Now;
                Advance(now);
                Job job = Take(now);
                if (job == null) return "";
                byte[] wire = Encoding.ASCII.GetBytes(job.Wire);
                Written(job);
                return BitConverter.ToString(wire).Replace("-", "");
            }
        }

        /// <summary>
        /// Accepts hex in either case with any whitespace between digits; an invalid digit or an
        /// odd count rejects the whole call.
        /// </summary>
        public void ReceiveSerialHex(string hex)
        {
            lock (gate)
            {
                if (!serial || string.IsNullOrEmpty(hex)) return;
                // Bound both body bytes and whitespace seen for one incoming record.
                if (hex.Length > 98304) { Drop("Serial receive buffer limit exceeded."); return; }
                // Each pair of hex digits makes one byte, so half the input length is enough,
                // capped at 32768 bytes.
                byte[] bytes = new byte[Math.Min(32768, hex.Length / 2)];
                int high = -1, count = 0;
                foreach (char c in hex)
                {
                    if (char.IsWhiteSpace(c)) continue;
                    int value = c >= '0' && c <= '9' ? c - '0' : c >= 'A' && c <= 'F' ? c - 'A' + 10 : c >= 'a' && c <= 'f' ? c - 'a' + 10 : -1;
                    if (value < 0) { Error("Invalid serial hex input."); return; }
                    if (high < 0) high = value;
                    else { if (count == bytes.Length) { Drop("Serial receive buffer limit exceeded."); return; } bytes[count++] = (byte)((high << 4) | value); high = -1; }
                }
                if (high >= 0) { Error("Incomplete serial hex byte."); return; }
                if (count > 0) Receive(bytes, count);
            }
        }

        // Responses without an active request are discarded.
        private void Receive(byte[] bytes, int count)
        {
            // Checks the active job's timeout before taking new bytes, so a late reply to a job
            // that just expired is not credited to it.
            long now = Now;
            Advance(now);
            if (!online) return;
            lastRxAt = now;
            // Bytes that arrive while no job is active are discarded, and the next send waits
            // until at least 1 s after them.
            if (active == null) { nextSend = Math.Max(nextSend, now + 1000L); return; }
            if (used + count > body.Length) { Drop("Response capture limit exceeded. Pending work discarded."); return; }
            Buffer.BlockCopy(bytes, 0, body, used, count);
            used += count;
            active.LastByte = now;
        }

        /// <summary>
        /// Must be called regularly: it enforces the connect and write timeouts, finishes or times
        /// out the active job, runs scheduled polls and starts the next TCP write.
        /// </summary>
        public void Tick()
        {
            lock (gate)
            {
                long now = Now;
                if (!online)
                {
                    // A TCP connect that has not completed within 10 s is abandoned.
                    if (socket != null && now - connectedAt >= 10000L) Drop("TCP connect timeout.");
                    return;
                }
                if (writing && now - writeStarted >= 5000L) { Drop("TCP write timeout. Pending work discarded."); return; }
                Advance(now);
                if (!online) return;
                if (pollSeconds > 0 && !pollPaused && !privateSession && now >= nextPoll) Refresh();
                // Serial output is pulled by the host through PollSerialTx, and only one TCP write
                // is outstanding at a time.
                if (serial || writing) return;

                byte[] wire;
                Job job = null;
                // Pending Telnet refusals take priority and go out in one write of their own,
                // without a job.
                if (replies.Count > 0) { wire = replies.ToArray(); replies.Clear(); }
                else
                {
                    job = Take(now);
                    if (job == null) return;
                    wire = Encoding.ASCII.GetBytes(job.Wire);
                }
                writing = true;
                writeStarted = now;
                WriteTcp(stream, wire, job, generation);
            }
        }

        /// <summary>
        /// When the write finishes for the same session, the writing flag is cleared and the job is
        /// stamped as sent, which starts its reply timers.
        /// </summary>
        private async void WriteTcp(NetworkStream net, byte[] bytes, Job job, long session)
        {
            try
            {
                await net.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
                lock (gate)
                {
                    if (generation != session) return;
                    writing = false;
                    if (job != null) Written(job);
                }
            }
            catch (Exception error) { lock (gate) if (generation == session) Drop("TCP write failed: " + error.Message); }
        }

        // Timeout and complete framing ends an action; only an active query is cached.
        private void Advance(long now)
        {
            // Finishes the active job once it is complete or timed out; until the write is done no
            // timer runs.
            Job job = active;
            if (job == null || !job.Written) return;
            long elapsed = now - job.Sent;
            // A reply counts as complete once at least one byte arrived and 750 ms have passed
            // since the last one.
            bool complete = used > 0 && now - job.LastByte >= 750L;
            // Queries wait up to 5 s. A control with no reply completes after 1 s, and one with a
            // partial reply waits for quiet or 5 s. For example, a query whose last byte came at
            // 1200 ms completes at 1950 ms.
            if (!complete && elapsed < 5000L && (job.Action.Query || used > 0 || elapsed < 1000L)) return;
            // A lost read endpoint must stop automatic polling until the operator
            // explicitly reconnects and refreshes; set actions expect no response.
            if (job.Action.Query && !complete)
            {
                pollPaused = true;
                Drop("Read timed out. Pending work discarded. Reconnect and Refresh to resume polling.");
                return;
            }
            // Every finished job leaves a 1 s gap before the next send.
            nextSend = now + 1000L;
            active = null;
            if (job.Action.Query)
            {
                string text = WpgProtocol.Display(body, used, job.Action.Base);
                lastReadKey = job.Action.Id;
                // The reply text is hidden while the action is sensitive or a private session is
                // active, even though the capture below is still stored.
                lastReply = job.Action.Sensitive || privateSession ? "" : text;
                if (text.Length == 0) { reports.Remove(job.Action.Id); result = job.Action.Id + " returned only echo or whitespace. State unknown."; }
                else
                {
                    // The wall-clock stamp is moved back by the time since the last byte,
                    // approximating when the reply actually arrived.
                    reports[job.Action.Id] = new Capture { Raw = text, Received = job.LastByte,
                        Utc = DateTime.UtcNow.AddMilliseconds(job.LastByte - now).ToString("o", CultureInfo.InvariantCulture) };
                    result = job.Action.Id + " captured raw bytes. Attribution and format unverified.";
                }
            }
            else
            {
                lastReply = "";
                result = job.Action.Id + " sent. Acknowledgement and state unverified.";
                // A follow-up runs through Send, so it is validated and queued like any caller
                // request and may be refused in a private session.
                if (job.Action.Follow != null) Send(job.Action.Follow, "");
            }
            // The buffer is zeroed before reuse so the next job's capture starts empty.
            Array.Clear(body, 0, used);
            used = 0;
        }
    }
}
