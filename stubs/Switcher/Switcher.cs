/*
 * Stand-in for the switcher, which can't be had here: not the device, only enough of its line
 * protocol for HeDriver to run against. It listens on 127.0.0.1 (port from the first argument,
 * default 8000), serves one client at a time, echoes each line it receives and then answers it from
 * settings kept in memory.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

// Starts a server on the port from the first argument, or 8000, prints the port actually bound,
// and sleeps forever so that the background serving thread keeps the process alive. Switcher keeps
// one settings dictionary, EDID slots 1 to 5 and a log of every received line, and all of them
// last across connections. Serve echoes each line and then appends the text that Answer builds.
// Answer tries exact commands first, then the read-only reports, the writable "set" words, audio,
// user EDID writes (user slot N is stored at index N+3) and EDID reads, and otherwise falls back
// to "unknown command". A pending reset is cleared by whichever line comes next, and only a "yes"
// or "no" line acts on it.
int port = args.Length > 0 ? int.Parse(args[0], CultureInfo.InvariantCulture) : 8000;
Console.WriteLine("Switcher stand-in listening on 127.0.0.1:" + new Switcher().Start(port));
Thread.Sleep(Timeout.Infinite);

public sealed class Switcher
{
    private static readonly Dictionary<string, string> SystemDefaults = new Dictionary<string, string>
    {
        ["input"] = "1", ["autoswitch"] = "off", ["output"] = "on", ["pattern"] = "off",
        ["analog audio gain"] = "-12", ["dante audio gain"] = "3", ["analog audio mute"] = "off", ["dante audio mute"] = "off",
        ["time"] = "2025, 1, 1, 0, 0, 0", ["NTP server"] = "time.local", ["Admin password"] = "admin", ["User password"] = "user",
    };
    private static readonly Dictionary<string, string> NetworkDefaults = new Dictionary<string, string>
    {
        ["IP mode"] = "dhcp", ["IP address"] = "192.168.1.50", ["subnet mask"] = "255.255.255.0", ["gateway"] = "192.168.1.1",
    };
    // The word of each plain "set WORD VALUE" command, and the setting it stores.
    private static readonly Dictionary<string, string> Writable = new Dictionary<string, string>
    {
        ["input"] = "input", ["autoswitch"] = "autoswitch", ["output"] = "output", ["pattern"] = "pattern",
        ["ip mode"] = "IP mode", ["ip addr"] = "IP address", ["subnet"] = "subnet mask", ["gateway"] = "gateway",
        ["admin password"] = "Admin password", ["user password"] = "User password", ["time"] = "time", ["ntp server"] = "NTP server",
    };
    private static readonly Dictionary<string, string[]> Reports = new Dictionary<string, string[]>
    {
        ["get input"] = new[] { "input" }, ["get autoswitch"] = new[] { "autoswitch" }, ["get output status"] = new[] { "output", "pattern" },
        ["get ip mode"] = new[] { "IP mode" }, ["get ipconfig"] = new[] { "IP mode", "IP address", "subnet mask", "gateway" },
        ["get admin password"] = new[] { "Admin password" }, ["get user password"] = new[] { "User password" },
    };
    private static readonly string[] Forms =
    {
        "status", "help", "?", "get system log", "get input", "set input N", "get autoswitch", "set autoswitch on|off",
        "get output status", "set output on|off", "set pattern on|off", "get edid data S", "set user edid N <256 hex bytes>",
        "get audio T gain", "set audio T gain V", "set audio T gain+D", "set audio T gain-D", "get audio T mute", "set audio T mute on|off",
        "get ip mode", "set ip mode static|dhcp", "get ipconfig", "set ip addr A", "set subnet A", "set gateway A",
        "get admin password", "set admin password X", "get user password", "set user password X",
        "set time <Y, M, D, h, m, s>", "set ntp server <name>", "reset", "reset all", "reboot", "set net reboot",
    };
    private static readonly string[] DefaultEdid = "00 FF FF FF FF FF FF 00".Split(' ').Concat(Enumerable.Repeat("00", 248)).ToArray();
    private readonly Dictionary<string, string> state = new Dictionary<string, string>();
    private readonly string[][] edid = new string[6][];
    private readonly List<string> log = new List<string>();
    private string? pendingReset;

    public Switcher() { Restore(true); }

    /// <summary>Listens on 127.0.0.1 at the port (0 for a free one) and returns the port.</summary>
    public int Start(int port)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        new Thread(() => Serve(listener)) { IsBackground = true }.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    private void Serve(TcpListener listener)
    {
        while (true)
        {
            using TcpClient client = listener.AcceptTcpClient();
            using NetworkStream stream = client.GetStream();
            var reader = new StreamReader(stream, Encoding.ASCII);
            try
            {
                for (string? line; (line = reader.ReadLine()) != null;)
                {
                    log.Add(line);
                    // The answer changes the settings before anything is written, so a client that
                    // leaves right after "yes" still gets its reset.
                    string? answer = Answer(line.Trim());
                    if (answer == null) break;
                    stream.Write(Encoding.ASCII.GetBytes(line + "\r\n" + answer));
                }
            }
            catch (IOException) { }
        }
    }

    /// <summary>The reply lines to one received line, or null to close the connection.</summary>
    private string? Answer(string line)
    {
        string? reset = pendingReset;
        pendingReset = null;
        if (reset != null && (line == "yes" || line == "no"))
        {
            if (line == "yes") Restore(reset == "reset all");
            return line == "yes" ? "Settings restored to default\r\n" : "Reset cancelled\r\n";
        }
        if (line == "reset" || line == "reset all")
        {
            pendingReset = line;
            return "Sure to reset " + (line == "reset" ? "system" : "system and network") + " settings to default? Type 'yes' after next prompt to confirm\r\n";
        }
        if (line == "reboot" || line == "set net reboot") return null;
        if (line == "status") return Lines(state.Keys.Where(key => !key.EndsWith("password")));
        if (line == "help" || line == "?") return string.Concat(Forms.Select(form => form + "\r\n"));
        if (line == "get system log") return string.Concat(log.Select((entry, index) => (index + 1) + ": " + entry + "\r\n"));
        if (Reports.TryGetValue(line, out string[]? keys)) return Lines(keys);
        Match match = Regex.Match(line, "^set (" + string.Join("|", Writable.Keys) + ") (.+)$");
        if (match.Success)
        {
            string key = Writable[match.Groups[1].Value];
            state[key] = match.Groups[2].Value.Trim('<', '>');
            return Lines(new[] { key });
        }
        match = Regex.Match(line, "^(get|set) audio ([012]) (gain|mute)(.*)$");
        if (match.Success)
        {
            string target = match.Groups[2].Value;
            keys = (target == "0" ? new[] { "analog", "dante" } : new[] { target == "1" ? "analog" : "dante" })
                .Select(domain => domain + " audio " + match.Groups[3].Value).ToArray();
            string change = match.Groups[4].Value;
            if (match.Groups[1].Value == "get" ? change.Length == 0 : Change(keys, change)) return Lines(keys);
        }
        match = Regex.Match(line, "^set user edid ([12]) <((?:[0-9A-F]{2} ){255}[0-9A-F]{2})>$");
        if (match.Success)
        {
            edid[int.Parse(match.Groups[1].Value) + 3] = match.Groups[2].Value.Split(' ');
            return "user edid " + match.Groups[1].Value + ": 256 bytes stored\r\n";
        }
        match = Regex.Match(line, "^get edid data ([1-5])$");
        if (match.Success) return string.Concat(edid[int.Parse(match.Groups[1].Value)].Chunk(16).Select(row => string.Join(" ", row) + "\r\n"));
        return "unknown command\r\n";
    }

    /// <summary>Applies " on", " off", " V" (a new gain) or "+D" and "-D" (added to the gain).</summary>
    private bool Change(string[] keys, string change)
    {
        bool mute = keys[0].EndsWith("mute");
        if (mute ? change != " on" && change != " off" : !Regex.IsMatch(change, "^(?: -?|[+-])[0-9]+(?:\\.[0-9]+)?$")) return false;
        foreach (string key in keys)
            state[key] = mute ? change.Trim() : ((change[0] == ' ' ? 0 : decimal.Parse(state[key], CultureInfo.InvariantCulture))
                + decimal.Parse(change.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture)).ToString(CultureInfo.InvariantCulture);
        return true;
    }

    private string Lines(IEnumerable<string> keys)
    {
        return string.Concat(keys.Select(key => key + ": " + state[key] + (key.EndsWith("gain") ? " dB" : "") + "\r\n"));
    }

    private void Restore(bool network)
    {
        foreach (var pair in network ? SystemDefaults.Concat(NetworkDefaults) : SystemDefaults) state[pair.Key] = pair.Value;
        for (int slot = 1; slot < edid.Length; slot++) edid[slot] = DefaultEdid;
    }
}
