/*
 * Runs one TCP session at a time to the switcher: Connect builds a session and starts a
 * thread-pool worker, Send checks and queues commands, and the worker sends them one by one and
 * captures each reply. All shared state (the current session, the status strings and the feedback
 * cache) is guarded by one lock. Every path that touches a session first checks that it is still
 * the current one, so a worker from an older connection cannot change newer state. Replies are
 * stored in a cache keyed by command or by audio field. Stored gain readings and static-IP
 * readings gate the risky writes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Talmelin.HeCore {
    public sealed class HeDriver {
        private const int QueueLimit = 32;
        private const int CaptureLimit = 65536;
        private readonly object sync = new object();
        private readonly Stopwatch time = Stopwatch.StartNew();
        /// <summary>
        /// Cache read by Get and GetPart; keys are case-insensitive. Command reports are stored
        /// under "core:" plus the command, and audio values under the field name plus a domain
        /// suffix.
        /// </summary>
        private readonly Dictionary<string,string> feedback = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        private Session current;
        private string result = "Disconnected", reply = "", actionName = "";
        /// <summary>
        /// A captured password is held apart from the cache so that Get can hand it out once.
        /// </summary>
        private string passwordKey, passwordValue;

        public ushort Online { get { lock (sync) return (ushort)(current != null && current.Online ? 1 : 0); } }
        /// <summary>
        /// Reads 1 only while a reset prompt is open and its 30-second deadline, measured on the
        /// shared stopwatch, has not passed.
        /// </summary>
        public ushort ResetPending { get { lock (sync) return (ushort)(current != null && current.Prompt && time.ElapsedMilliseconds < current.PromptUntil ? 1 : 0); } }
        public string Result { get { lock (sync) return result; } }
        public string LastReply { get { lock (sync) return reply; } }
        public string LastAction { get { lock (sync) return actionName; } }
        public string Get(string key) {
            lock (sync) {
                if (key == null) return "";
                // Handing out the password clears it, so a second Get with the same key falls
                // through to the cache and returns "".
                if (passwordKey != null && string.Equals(key, passwordKey, StringComparison.OrdinalIgnoreCase)) {
                    string p = passwordValue; passwordKey = passwordValue = null; return p;
                }
                string v; return feedback.TryGetValue(key, out v) ? v : "";
            }
        }
        /// <summary>
        /// Refuses any "password." key. For example, with d = "ABCDEF", offset 4 and count 10,
        /// count is clamped to 6 - 4 = 2, so the result is "EF". An offset at or past the end
        /// returns "".
        /// </summary>
        public string GetPart(string key,ushort offset,ushort count) { lock(sync){ string d; return key!=null && !key.StartsWith("password.",StringComparison.OrdinalIgnoreCase) && feedback.TryGetValue(key,out d) && offset<d.Length ? d.Substring(offset,Math.Min(count,d.Length-offset)) : ""; } }
        public void Connect(string model, string host, ushort port) {
            lock (sync) {
                // Any earlier session is ended first, so even a rejected model or address leaves
                // the driver disconnected.
                Close();
                if (model != "HE-2150UM-R" && model != "HE-2150UMD-R") { result = "Select HE-2150UM-R or HE-2150UMD-R"; return; }
                IPAddress ip;
                if (!IPv4(host, out ip)) {
                    result = "Enter a valid IPv4 address"; return; }
                var s = new Session {
                    Core = new IPEndPoint(ip, port == 0 ? 8000 : port),
                    LastAudioTarget = model == "HE-2150UMD-R" ? 2 : 1
                };
                current = s;
                result = "Connecting";
                // The worker receives the session object itself and compares it with current, so
                // it stops by itself once a newer Connect or Close replaces it.
                ThreadPool.QueueUserWorkItem(delegate { Worker(s); });
            }
        }

        private static readonly CultureInfo Invariant =
            CultureInfo.InvariantCulture;
        private static bool IPv4(string value, out IPAddress ip) {
            ip = null;
            string[] parts = (value ?? "").Trim().Split('.');
            if (parts.Length != 4) return false;
            byte[] bytes = new byte[4];
            for (int i = 0; i < parts.Length; i++)
                if (parts[i].Length > 3 || !byte.TryParse(parts[i],
                        NumberStyles.None, Invariant, out bytes[i]))
                    return false;
            ip = new IPAddress(bytes);
            return true;
        }

        public void Close() {
            lock (sync) {
                // End acts only on the current session. The clearing after it runs even when there
                // is no session.
                if (current != null) End(current, "Disconnected");
                feedback.Clear(); passwordKey = passwordValue = null; result = "Disconnected"; reply = actionName = "";
            }
        }
        private void End(Session s, string reason) {
            lock (sync) {
                // The identity check lets End be called again from the worker's catch and finally
                // blocks without changing state a second time.
                if (!object.ReferenceEquals(s, current)) return;
                current = null; s.Online = false; s.Jobs.Clear();
                feedback.Clear(); passwordKey = passwordValue = null; reply = ""; result = reason;
                // Setting Wake releases a worker waiting for jobs. Closing the socket makes its
                // blocked calls throw, and those exceptions then lead back to End.
                s.Wake.Set(); s.Tcp.Close();
            }
        }

        public void Send(string action, string args) {
            lock (sync) {
                Session s = current;
                if (s == null || !s.Online) { result = "Connect before sending"; return; }
                action = (action ?? "").Trim();
                bool confirm = string.Equals(action, "ConfirmReset", StringComparison.OrdinalIgnoreCase);
                bool cancel = string.Equals(action, "CancelReset", StringComparison.OrdinalIgnoreCase);
                // Confirm and cancel skip the exclusive check and the queue limit, because the
                // reset that opened the prompt keeps Exclusive set. They need empty args and a
                // prompt that has not expired.
                if (confirm || cancel) {
                    if (!string.IsNullOrWhiteSpace(args) || !s.Prompt ||
                        time.ElapsedMilliseconds >= s.PromptUntil) {
                        result = "No matching active reset prompt or invalid confirmation arguments"; return; }
                    // The prompt is cleared at once, so a second confirm is refused before the
                    // worker sends the first.
                    s.Prompt = false;
                    s.Jobs.Enqueue(new Job { Action = confirm ? "ConfirmReset" : "CancelReset",
                        Wire = confirm ? "yes" : "no", QueuedAt = time.ElapsedMilliseconds });
                    s.Wake.Set(); return;
                }
                if (s.Exclusive) { result = "Exclusive operation in progress"; return; }
                Job job;
                try {
                    string w = HeProtocol.Build(action, args, s.LastAudioTarget == 2).TrimEnd('\r', '\n');
                    job = new Job { Action = action, Wire = w,
                        Query = HeProtocol.IsQuery(action), Secret = HeProtocol.IsSecret(action),
                        Reset = w == "reset" || w == "reset all",
                        Follow = HeProtocol.FollowUp(action, args, s.LastAudioTarget == 2).TrimEnd('\r', '\n'),
                        QueuedAt = time.ElapsedMilliseconds };
                    // The checks run after the Job is built, so an empty command or one with
                    // embedded CR, LF or NUL takes the same catch path as a builder failure.
                    if (w.Length == 0 || w.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0) throw new ArgumentException();
                } catch (ArgumentException) { result = "Unknown action or invalid arguments"; return; }
                // Resets, credential commands and reboots need an idle worker and an empty queue.
                // Once queued, they block every other Send until the worker clears Exclusive.
                bool exclusive = job.Reset || job.Secret || job.Wire == "reboot" || job.Wire == "set net reboot";
                if (exclusive && (s.Busy || s.Jobs.Count > 0)) { result = "Wait for pending work before this operation"; return; }
                if (s.Jobs.Count >= QueueLimit) { result = "Queue full; request discarded"; return; }
                s.Exclusive = exclusive;
                s.Jobs.Enqueue(job); s.Wake.Set();
            }
        }

        private void Worker(Session s) {
            try {
                s.Tcp.NoDelay = true; s.Tcp.SendTimeout = 1200;
                IAsyncResult connect = s.Tcp.BeginConnect(s.Core, null, null);
                using (WaitHandle wait = connect.AsyncWaitHandle) {
                    // Connecting is bounded at 5 seconds. The TimeoutException goes to the timeout
                    // reason below.
                    if (!wait.WaitOne(5000)) throw new TimeoutException();
                    s.Tcp.EndConnect(connect);
                }
                lock (sync) {
                    if (!object.ReferenceEquals(s, current)) return;
                    s.Online = true; result = "TCP connected";
                }
                while (true) {
                    Job job = null;
                    lock (sync) {
                        if (!object.ReferenceEquals(s, current)) return;
                        // An unanswered reset prompt ends the session when its deadline passes,
                        // rather than leaving the device waiting at the prompt.
                        if (s.Prompt && time.ElapsedMilliseconds >= s.PromptUntil) { End(s, "Reset prompt expired; reconnect"); return; }
                        if (s.Jobs.Count > 0) {
                            job = s.Jobs.Dequeue();
                            // A job that waited more than 30 seconds is dropped rather than sent
                            // late. Exclusive is cleared because that job may have been the
                            // exclusive one.
                            if (time.ElapsedMilliseconds - job.QueuedAt > 30000) { result = "Expired request discarded"; s.Exclusive = false; continue; }
                            s.Busy = true; actionName = job.Action; reply = "";
                        }
                    }
                    // While idle, the worker drains stray device output and then sleeps up to 100
                    // ms or until Send sets Wake.
                    if (job == null) { DiscardUnsolicited(s); s.Wake.WaitOne(100); continue; }
                    DiscardUnsolicited(s);
                    CoreExchange(s, job);
                    // Exclusive stays set while a reset prompt is open, so only confirm or cancel
                    // can follow the reset.
                    lock (sync) { s.Busy = false; if (!s.Prompt && s.Jobs.Count == 0) s.Exclusive = false; }
                }
            } catch (TimeoutException) { End(s, "TCP response or connection timed out; reconnect");
            } catch (SocketException) { End(s, "TCP connection lost; reconnect");
            } catch (ObjectDisposedException) { End(s, "Connection closed");
            } catch (InvalidOperationException) { End(s, "Protocol capture limit or framing error; reconnect");
            } finally { lock (sync) { End(s, "Disconnected"); s.Wake.Dispose(); } }
        }
        private static void DiscardUnsolicited(Session s) {
            int discarded = 0;
            // Throws away unread bytes so a later Capture sees only the reply to its own command.
            // A readable socket with nothing available means the peer has closed. More than 65536
            // discarded bytes counts as a framing error.
            while (s.Tcp.Poll(0, SelectMode.SelectRead)) {
                int available = s.Tcp.Available;
                if (available == 0) throw new SocketException();
                byte[] data = new byte[Math.Min(available, 4096)];
                int n = s.Tcp.Receive(data);
                if (n == 0) throw new SocketException();
                discarded += n;
                if (discarded > CaptureLimit) throw new InvalidOperationException();
            }
        }
        private static void Transmit(Socket sock, string wire) {
            byte[] b = Encoding.ASCII.GetBytes(wire + "\r\n");
            int sent = 0;
            // Send may write only part of the buffer, so the loop continues from the offset until
            // every byte including the CRLF is out.
            while (sent < b.Length) {
                int n = sock.Send(b, sent, b.Length - sent, SocketFlags.None);
                if (n <= 0) throw new SocketException();
                sent += n;
            }
        }
        private static string Capture(Socket sock, string wire) {
            var timer = Stopwatch.StartNew(); var b = new StringBuilder(); byte[] data = new byte[4096]; long last = 0;
            // Commands with long output get 15 seconds and all others 5. The poll timeout is in
            // microseconds, so each wait lasts 70 ms.
            int limit = wire == "status" || wire == "help" || wire == "?" || wire == "get system log" || wire.StartsWith("get edid data ") ? 15000 : 5000;
            while (timer.ElapsedMilliseconds < limit) {
                if (sock.Poll(70000, SelectMode.SelectRead)) {
                    int n = sock.Receive(data);
                    if (n == 0) throw new SocketException();
                    if (b.Length + n > CaptureLimit) throw new InvalidOperationException();
                    b.Append(Encoding.ASCII.GetString(data, 0, n)); last = timer.ElapsedMilliseconds;
                } else if (b.Length > 0 && timer.ElapsedMilliseconds - last >= 550) {
                    string text = b.ToString();
                    if (text.EndsWith("\n") || wire == "reset" || wire == "reset all") {
                        var lines = new List<string>();
                        foreach (string raw in text.Split('\n')) {
                            string clean = raw.Trim();
                            // Drops blank lines and the device's echo of the command. For wire
                            // "get x" and text "get x\r\nOK\r\n", only "OK" is kept. If nothing
                            // remains, polling continues until the time limit throws.
                            if (clean.Length > 0 && !string.Equals(clean, wire, StringComparison.OrdinalIgnoreCase)) lines.Add(clean);
                        }
                        if (lines.Count > 0) return string.Join("\n", lines.ToArray());
                    }
                }
            }
            throw new TimeoutException();
        }
        private static string Safe(string body) {
            string[] lines = body.Split('\n');
            for (int i=0;i<lines.Length;i++) if (lines[i].IndexOf("password",StringComparison.OrdinalIgnoreCase)>=0) lines[i]="[password line redacted]";
            string text=string.Join("\n",lines);
            // Bodies over 16384 characters keep 16360 of them plus the 19-character marker, for
            // 16379 in all.
            return text.Length <= 16384 ? text : text.Substring(0, 16360) + "\n[report truncated]";
        }
        private static bool Rejected(string body) {
            // Multiline mode lets a failure word at the start of any line mark the whole body as
            // rejected.
            return Regex.IsMatch(body,
                "^(?:fail(?:ed)?|error|invalid|unknown command)\\b",
                RegexOptions.IgnoreCase |
                RegexOptions.Multiline);
        }
        private bool CoreAllowed(Session s, string wire) {
            if (wire.StartsWith("set ip addr ")||wire.StartsWith("set subnet ")||wire.StartsWith("set gateway ")) {
                // Addressing writes need a reading of "static" IP mode taken within the last 180
                // seconds. StaticAt is -1 when there is no such reading.
                if (s.StaticAt<0 || time.ElapsedMilliseconds-s.StaticAt>180000) { result="Read current static IP mode before changing addressing"; return false; } }
            var m=Regex.Match(wire,"^set audio ([012]) gain([+-])(\\d+(?:\\.\\d+)?)?$");
            // A missing magnitude counts as 1, so "gain+" steps by one. Target 0 checks every
            // audio index up to the target count.
            if(m.Success){ int t=int.Parse(m.Groups[1].Value,Invariant); decimal d; if(!decimal.TryParse(m.Groups[3].Value,NumberStyles.AllowDecimalPoint,Invariant,out d)) d=1; if(m.Groups[2].Value=="-") d=-d;
                // Each index needs a gain reading under 180 seconds old. The new value must stay
                // within -79..0 for index 1 or -60..12 for index 2. For example, a stored -5 with
                // "gain+8" gives 3, which is above 0, so the command is refused.
                for(int a=1;a<=s.LastAudioTarget;a++) if(t==0||t==a){ if(s.GainAt[a]<0||time.ElapsedMilliseconds-s.GainAt[a]>180000){result="Read current audio gain before relative adjustment";return false;} decimal n=s.Gain[a]+d; if(n<(a==1?-79:-60)||n>(a==1?0:12)) { result="Relative adjustment exceeds current headroom"; return false; } } }
            return true; }
        private void CoreExchange(Session s, Job job) {
            // Cached results are removed before sending, so a failed or rejected exchange cannot
            // leave a stale report behind. Any IP-mode command voids the static-IP reading.
            lock(sync){ if(!object.ReferenceEquals(s,current)||!CoreAllowed(s,job.Wire)) return; if(job.Query) feedback.Remove("core:"+job.Wire); else InvalidateReportsForWrite(job.Wire); if(job.Wire=="get ip mode"||job.Wire=="get ipconfig"||job.Wire.StartsWith("set ip mode ")) s.StaticAt=-1;
                var am=Regex.Match(job.Wire,"^(?:get|set) audio ([012]) (gain|mute)");
                // Gain and mute caches for the affected indexes are removed, and gain changes also
                // void the reading that CoreAllowed needs.
                if(am.Success){int t=am.Groups[1].Value[0]-'0';string f=am.Groups[2].Value;for(int i=1;i<=s.LastAudioTarget;i++) if(t==0||t==i){feedback.Remove(f+(i==1?".analog":".dante"));if(f=="gain")s.GainAt[i]=-1;}}
                result="Transmitting"; }
            Transmit(s.Tcp, job.Wire);
            // These commands get no reply capture, and the session is ended right after sending
            // them.
            if (job.Wire == "reboot" || job.Wire == "set net reboot" || job.Wire == "yes" || job.Wire == "no") {
                End(s, "Command sent; reconnect to verify device state"); return;
            }
            string body=Capture(s.Tcp,job.Wire);
            lock (sync) {
                if (!object.ReferenceEquals(s, current)) return;
                if (job.Secret) {
                    bool credential = job.Query;
                    bool admin = job.Wire == "get admin password" || job.Wire.StartsWith("set admin password ");
                    var m=Regex.Match(body,"^"+(admin?"Admin":"User")+" password:\\s*([^\\r\\n]{1,16})$",RegexOptions.IgnoreCase);
                    // End clears the password fields, so the captured value is assigned after it
                    // and survives for one Get. The match needs the whole body to be a single
                    // password line.
                    End(s, Rejected(body) ? "Credential request rejected; reconnect" : "Credential response received; reconnect");
                    if (credential && m.Success) {
                        passwordKey = admin ? "password.admin" : "password.user"; passwordValue = m.Groups[1].Value;
                    }
                    reply = "[password traffic redacted]";
                    return;
                }
                reply = Safe(body);
                if (job.Reset) {
                    string scope = job.Wire == "reset all" ? "system and network settings" : "system settings";
                    if (!Regex.IsMatch(body,
                            "^Sure to reset " + scope + " to default\\?\\s*Type\\s+[\"']yes[\"']\\s+after next prompt to confirm",
                            RegexOptions.IgnoreCase |
                            RegexOptions.Multiline)) {
                        End(s, "Reset prompt unrecognized; reconnect"); return;
                    }
                    // The prompt gives the operator 30 seconds, and the worker enforces the same
                    // deadline.
                    s.Prompt=true; s.PromptUntil=time.ElapsedMilliseconds+30000;
                    result="Device requests reset confirmation"; return;
                }
                if (Rejected(body)) { result = "Device rejected command"; return; }
                if (job.Query) { StoreCore(s, job.Wire, body); result="Core response captured"; return; }
                result="Core write response captured";
            }
            // The follow-up readback runs outside the lock, like the main exchange, and its result
            // replaces the reply and result of the write.
            if(!string.IsNullOrEmpty(job.Follow)){ Transmit(s.Tcp,job.Follow);
                string confirmation=Capture(s.Tcp,job.Follow);
                lock(sync){if(!object.ReferenceEquals(s,current))return;reply=Safe(confirmation);if(Rejected(confirmation)){result="Core readback rejected";return;}StoreCore(s,job.Follow,confirmation);result="Core readback captured";}}
        }
        private void StoreCore(Session s, string wire, string body) { feedback["core:"+wire]=Safe(body);
            // A reading of "static" records the time for CoreAllowed. Any other reading sets it
            // back to -1.
            if(wire=="get ip mode"||wire=="get ipconfig") s.StaticAt=Regex.IsMatch(body,"^IP mode:\\s*static\\s*$",RegexOptions.IgnoreCase|RegexOptions.Multiline)?time.ElapsedMilliseconds:-1;
            var m=Regex.Match(wire,"^get audio ([012]) (gain|mute)$"); if(!m.Success)return;
            int t=m.Groups[1].Value[0]-'0'; string f=m.Groups[2].Value;
            for(int i=1;i<=s.LastAudioTarget;i++){ if(t!=0&&t!=i)continue; string dom=i==1?"analog":"dante";
                var vm=Regex.Match(body,"^"+dom+" audio "+f+":[ \\t]*"+(f=="mute"?"(on|off)":"([+-]?\\d+(?:\\.\\d+)?)\\s*dB")+"[ \\t]*$",RegexOptions.IgnoreCase|RegexOptions.Multiline);
                // Gain values outside the index's range are skipped, so they neither update the
                // cache nor refresh the reading time. Values are stored in upper case, for example
                // "ON" or "-12.5".
                if(vm.Success){string v=vm.Groups[1].Value;if(f=="gain"){decimal n;if(!Number(v,out n)||n<(i==1?-79:-60)||n>(i==1?0:12))continue;s.Gain[i]=n;s.GainAt[i]=time.ElapsedMilliseconds;}feedback[f+"."+dom]=v.ToUpperInvariant();}}
        }
        private void InvalidateReportsForWrite(string wire) {
            bool selectorWrite=wire.StartsWith("set input ")||wire.StartsWith("set autoswitch ")||wire.StartsWith("set output ")||wire.StartsWith("set pattern ")||wire.StartsWith("set user edid ");
            var remove=new List<string>();
            // Any write removes every cached command report, except the three selector reports.
            // Those are removed only by writes that change selection.
            foreach(string k in feedback.Keys) if(k.StartsWith("core:",StringComparison.OrdinalIgnoreCase) && (selectorWrite || (k!="core:get input"&&k!="core:get autoswitch"&&k!="core:get output status"))) remove.Add(k);
            foreach(string k in remove) feedback.Remove(k);
        }

        /// <summary>
        /// The regex check first limits the text to plain signed decimals, so forms with exponents
        /// or group separators are rejected before parsing.
        /// </summary>
        private static bool Number(string text,out decimal value){ value=0; return Regex.IsMatch(text,"^[+-]?\\d+(?:\\.\\d+)?$") && decimal.TryParse(text,NumberStyles.AllowLeadingSign|NumberStyles.AllowDecimalPoint,Invariant,out value); }
        private sealed class Session {
            internal IPEndPoint Core; internal int LastAudioTarget; internal bool Online, Busy, Exclusive, Prompt; internal long PromptUntil; internal readonly Queue<Job> Jobs=new Queue<Job>();
            internal readonly AutoResetEvent Wake=new AutoResetEvent(false); internal readonly Socket Tcp=new Socket(AddressFamily.InterNetwork,SocketType.Stream,ProtocolType.Tcp); internal long StaticAt=-1;
            /// <summary>
            /// Gain readings use indexes 1 and 2, and index 0 is not used. A GainAt of -1 means
            /// there is no reading yet.
            /// </summary>
            internal readonly long[] GainAt={-1,-1,-1}; internal readonly decimal[] Gain=new decimal[3];
        }
        private sealed class Job { internal string Action,Wire,Follow; internal bool Query,Secret,Reset; internal long QueuedAt; }
    }
}
