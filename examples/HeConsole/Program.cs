/*
 * Does the host's part: creates one HeDriver and drives it from typed lines, printing Online,
 * ResetPending, Result and LastReply whenever one of them changes, as a host's feedback would.
 *   connect MODEL HOST [PORT]   close   get KEY   part KEY OFFSET COUNT
 * Any other line is sent as Send(first word, rest of the line).
 */
using Talmelin.HeCore;

var driver = new HeDriver();
var shown = new string[4];
void Show()
{
    string[] now = { "Online: " + driver.Online, "ResetPending: " + driver.ResetPending, "Result: " + driver.Result, "LastReply: " + driver.LastReply };
    lock (shown)
        for (int index = 0; index < now.Length; index++)
            if (now[index] != shown[index]) Console.WriteLine(shown[index] = now[index]);
}
using var poll = new Timer(_ => Show(), null, 0, 100);
for (string? line; (line = Console.ReadLine()) != null;)
{
    string[] words = line.Trim().Split(' ', 2);
    string rest = words.Length > 1 ? words[1] : "";
    string[] fields = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    switch (words[0])
    {
        case "connect": driver.Connect(fields[0], fields[1], fields.Length > 2 ? ushort.Parse(fields[2]) : (ushort)0); break;
        case "close": driver.Close(); break;
        case "get": Console.WriteLine(driver.Get(rest)); break;
        case "part": Console.WriteLine(driver.GetPart(string.Join(" ", fields[..^2]), ushort.Parse(fields[^2]), ushort.Parse(fields[^1]))); break;
        default: driver.Send(words[0], rest); break;
    }
}
driver.Close();
Show();
