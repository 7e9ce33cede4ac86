/*
 * Turns an action name and a space-separated argument string into one CRLF-terminated device line,
 * using a command catalog read once from an embedded tab-separated resource. Build and FollowUp
 * both look up the command, run Arguments to split and check each value against its parameter
 * spec, then hand the values to Wire, which fills {1} to {3} in the template. FollowUp reuses the
 * same checked values for the command named in the follow-up column. The catalog is built by a
 * static initializer, so a missing or malformed resource fails the first use of the class.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace Talmelin.HeCore
{
    internal static class HeProtocol
    {
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        /// <summary>
        /// Lookups ignore case, and a repeated action name in the resource makes Dictionary.Add
        /// throw while loading.
        /// </summary>
        private static readonly Dictionary<string, Command> Catalog = LoadCatalog();

        private sealed class Command
        {
            internal string Action;
            internal string Template;
            internal string FollowUp;
            internal bool Query;
            internal bool Secret;
            internal string[] Parameters;
        }

        private static Dictionary<string, Command> LoadCatalog()
        {
            var result = new Dictionary<string, Command>(StringComparer.OrdinalIgnoreCase);
            Stream stream = typeof(HeProtocol).Assembly.GetManifestResourceStream("Talmelin.HeCore.actions.tsv");
            if (stream == null) throw new InvalidOperationException("HE-2150 command catalog missing.");
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                // The first line is a header row and is skipped without being checked.
                reader.ReadLine();
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string[] row = line.Split('\t');
                    // Every row needs exactly eight tab-separated columns with "core" in the
                    // second; the last column is never read. The number of specs in column four
                    // fixes how many arguments the action takes.
                    if (row.Length != 8 || row[1] != "core") throw new InvalidDataException("Invalid HE-2150 catalog row.");
                    result.Add(row[0], new Command { Action = row[0], Query = row[2] == "read", Parameters = row[3].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries), Template = row[4], FollowUp = row[5], Secret = row[6] == "yes" });
                }
            }
            return result;
        }

        private static Command Lookup(string action)
        {
            Command command;
            if (action == null || !Catalog.TryGetValue(action, out command)) 
                throw new ArgumentException("Unknown HE-2150 action.", "action");
            return command;
        }

        internal static bool IsQuery(string action) { return Lookup(action).Query; }
        internal static bool IsSecret(string action) { return Lookup(action).Secret; }

        internal static string Build(string action, string args, bool dante)
        {
            Command command = Lookup(action);
            return Wire(command, Arguments(command, args, dante));
        }

        internal static string FollowUp(string action, string args, bool dante)
        {
            Command command = Lookup(action);
            string[] values = Arguments(command, args, dante);
            // Arguments has already run, so bad arguments throw even when there is no follow-up;
            // secret actions and actions without a follow-up give an empty string.
            if (command.FollowUp.Length == 0 || command.Secret) return "";
            Command nested = Lookup(command.FollowUp);
            // For UserEDID the first checked value is rewritten before filling the follow-up
            // template: "1" becomes "4", any other value "5".
            if (command.Action == "UserEDID") values[0] = values[0] == "1" ? "4" : "5";
            return Wire(nested, values);
        }

        private static string Wire(Command command, string[] values)
        {
            // Placeholder {n} takes values[n-1], so {2} gets values[1]; a template naming a
            // position past the end of values throws. Trailing spaces are trimmed before CRLF is
            // added.
            return Regex.Replace(command.Template, "\\{([1-3])\\}", match => values[match.Groups[1].Value[0] - '1']).TrimEnd(' ') + "\r\n";
        }

        private static string[] Arguments(Command command, string args, bool dante)
        {
            args = args ?? "";
            // Length and printable-ASCII checks run before trimming, so tabs and line breaks are
            // rejected instead of acting as separators.
            if (args.Length > 2048) throw new ArgumentException("Arguments exceed 2048 characters.");
            foreach (char character in args)
                if (character < 0x20 || character > 0x7e) throw new ArgumentException("Use printable ASCII on one line.");
            args = args.Trim(' ');
            string[] values;
            // SetTime keeps the whole text as one value because Time parses its commas. UserEDID
            // splits into at most two, so "1 00 FF ..." gives ["1", "00 FF ..."] and the spaced
            // hex stays together.
            if (command.Action == "SetTime") values = new[] { args };
            else if (command.Action == "UserEDID") values = args.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            else values = args.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (values.Length != command.Parameters.Length) throw new ArgumentException("Incorrect number of arguments for " + command.Action + ".");
            // Values are checked in order and each normalized result is written back first, so
            // audioGain reads the already normalized values[0], with "01" having become "1".
            for (int index = 0; index < values.Length; index++) values[index] = Validate(command.Parameters[index], values[index], values, dante);
            return values;
        }

        private static string Validate(string spec, string text, string[] values, bool dante)
        {
            string[] parts = spec.Split(':');
            switch (parts[0])
            {
                case "word":
                    if (text.Length < int.Parse(parts[1], Invariant) || text.Length > int.Parse(parts[2], Invariant))
                        throw new ArgumentException("Text length outside permitted range.");
                    return text;
                case "time": return Time(text);
                case "edid": return Edid(text);
                case "choice":
                    foreach (string option in parts[1].Split('|'))
                        if (string.Equals(text, option, StringComparison.OrdinalIgnoreCase)) return option;
                    throw new ArgumentException("Expected one of " + parts[1] + ".");
                case "integer":
                    // The spec has the form "integer:min:max"; the result is re-rendered, so "007"
                    // becomes "7".
                    return Integer(text, int.Parse(parts[1], Invariant), int.Parse(parts[2], Invariant)).ToString(Invariant);
                case "delta":
                    return Number(text, int.Parse(parts[1], Invariant), int.Parse(parts[2], Invariant));
                case "audioTarget":
                    // Dante allows targets 0 to 2; otherwise only 0 or 1.
                    return Integer(text, 0, dante ? 2 : 1).ToString(Invariant);
                case "ntp":
                    if (text.Length == 0 || text.Length > 253 || text.IndexOfAny(new[] { '<', '>' }) >= 0)
                        throw new ArgumentException("Expected an NTP server name or URL.");
                    // The name is sent inside angle brackets, which is why brackets are refused in
                    // the text.
                    return "<" + text + ">";
                case "audioGain":
                    // Bounds depend on the first value: with dante and target "2" the range is
                    // -60..12, with target "0" it is -60..0, and target "1" or no dante gives a
                    // minimum of -79.
                    int minimum = values[0] == "1" || !dante ? -79 : -60;
                    int maximum = values[0] == "2" ? 12 : 0;
                    return Number(text, minimum, maximum);
                case "ip":
                    return IPv4(text);
            }
            throw new InvalidDataException("Unknown HE-2150 argument type.");
        }

        private static int Integer(string text, int min, int max)
        {
            int result;
            // The pattern allows digits only, with no sign or spaces, and TryParse then rejects
            // values too large for int, such as "99999999999".
            if (!Regex.IsMatch(text, "\\A[0-9]+\\z") || !int.TryParse(text, NumberStyles.None, Invariant, out result) || result < min || result > max)
                throw new ArgumentException("Expected an integer in " + min + ".." + max + ".");
            return result;
        }

        private static string Number(string text, int min, int max)
        {
            decimal result;
            if (!Regex.IsMatch(text, "\\A[+-]?[0-9]+(\\.[0-9]+)?\\z") || !decimal.TryParse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, Invariant, out result) || result < min || result > max)
                throw new ArgumentException("Expected a decimal number in " + min + ".." + max + ".");
            // The format drops trailing zeros and a leading plus, so "+3.50" becomes "3.5".
            return result.ToString("0.############################", Invariant);
        }

        private static string IPv4(string text)
        {
            string[] octets = text.Split('.');
            if (octets.Length != 4) throw new ArgumentException("Expected four IPv4 octets.");
            for (int index = 0; index < octets.Length; index++)
            {
                // The length cap limits each octet to three characters, and Integer strips leading
                // zeros, so "010" becomes "10".
                if (octets[index].Length > 3) throw new ArgumentException("IPv4 octet too long.");
                octets[index] = Integer(octets[index], 0, 255).ToString(Invariant);
            }
            return string.Join(".", octets);
        }

        private static string Time(string text)
        {
            string[] parts = text.Split(',');
            if (parts.Length != 6) throw new ArgumentException("Expected year, month, day, hour, minute, second.");
            // The day limit comes from the year and month, so "2028,2,29,13,5,0" gives "<2028, 2,
            // 29, 13, 5, 0>" while 2027,2,29 is rejected.
            int year = Integer(parts[0].Trim(), 2025, 2125), month = Integer(parts[1].Trim(), 1, 12);
            int day = Integer(parts[2].Trim(), 1, DateTime.DaysInMonth(year, month)), hour = Integer(parts[3].Trim(), 0, 23);
            int minute = Integer(parts[4].Trim(), 0, 59), second = Integer(parts[5].Trim(), 0, 59);
            return string.Format(Invariant, "<{0}, {1}, {2}, {3}, {4}, {5}>", year, month, day, hour, minute, second);
        }

        private static string Edid(string text)
        {
            // Spaces are removed and letters uppercased, then exactly 512 hex digits are required
            // and regrouped as 256 two-digit bytes joined by single spaces inside angle brackets.
            string clean = text.Replace(" ", "").ToUpperInvariant();
            if (!Regex.IsMatch(clean, "\\A[0-9A-F]{512}\\z")) throw new ArgumentException("Expected 256 hex bytes of EDID.");
            var bytes = new string[256];
            for (int index = 0; index < bytes.Length; index++) bytes[index] = clean.Substring(index * 2, 2);
            return "<" + string.Join(" ", bytes) + ">";
        }
    }
}
