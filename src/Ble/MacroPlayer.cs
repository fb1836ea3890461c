/*
 * Runs a macro's script text on a background task and turns it into reports through DongleManager.
 * The text is split into lines and handed to a Playback, which walks them in order. It expands
 * LOOP blocks by recursion and types STRING ... END_STRING blocks whole. REPEAT re-runs the last
 * executed line, and every other line becomes keyboard, mouse or consumer reports. Runs started
 * between two StopAll calls share one token source. Every run ends with ReleaseAll and a decrement
 * of the running count.
 */
using System.IO;
using TargetFlow.Capture;
using TargetFlow.Models;

namespace TargetFlow.Ble;

/// <summary>
/// Plays macro scripts on dongles in the background: the commands of the Macros tab's Command
/// Reference. Lines it does not know are skipped.
/// </summary>
public sealed class MacroPlayer
{
    private readonly DongleManager _dongles;
    /// <summary>
    /// The token source shared by the current runs; StopAll replaces it, so runs started afterwards
    /// get a fresh token.
    /// </summary>
    private CancellationTokenSource _stop = new();
    /// <summary>
    /// How many runs are in progress; it is only changed through Interlocked, so IsRunning can read
    /// it from any thread.
    /// </summary>
    private int _running;

    public MacroPlayer(DongleManager dongles)
    {
        _dongles = dongles;
    }

    public bool IsRunning => Volatile.Read(ref _running) > 0;

    /// <summary>Plays the script file when ScriptFilePath is set (a missing file plays nothing), else Script.</summary>
    public Task Run(Macro macro, Guid dongleId)
    {
        // The token is taken before the task starts, so a StopAll right after this call still
        // cancels this run.
        var cancel = _stop.Token;
        // The count rises before the task is queued, so IsRunning is already true when Run
        // returns.
        Interlocked.Increment(ref _running);
        return Task.Run(async () =>
        {
            try
            {
                var script = macro.ScriptFilePath == "" ? macro.Script
                    : File.Exists(macro.ScriptFilePath) ? await File.ReadAllTextAsync(macro.ScriptFilePath, cancel) : "";
                // Dropping "\r" first makes CRLF and LF scripts split into the same lines.
                await new Playback(_dongles, dongleId, cancel).Block(script.Replace("\r", "").Split('\n'));
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                // However the script ended, nothing stays held on the dongle.
                _dongles.ReleaseAll(dongleId);
                Interlocked.Decrement(ref _running);
            }
        });
    }

    /// <summary>Cancels every macro playing now; each releases its keys as it ends.</summary>
    public void StopAll() => Interlocked.Exchange(ref _stop, new CancellationTokenSource()).Cancel();

    /// <summary>One script playing on one dongle, with the delays its commands have set.</summary>
    private sealed class Playback
    {
        private readonly DongleManager _dongles;
        private readonly Guid _id;
        private readonly CancellationToken _cancel;
        private int _defaultDelay;
        private int _charDelay;
        private int _charJitter;

        public Playback(DongleManager dongles, Guid id, CancellationToken cancel)
        {
            _dongles = dongles;
            _id = id;
            _cancel = cancel;
        }

        /// <summary>
        /// previous is the last line Execute ran, for REPEAT; it is reset after a LOOP or STRING
        /// block, so a REPEAT straight after one does nothing.
        /// </summary>
        public async Task Block(IReadOnlyList<string> lines)
        {
            string? previous = null;
            for (var i = 0; i < lines.Count; i++)
            {
                var line = lines[i].TrimStart();
                var (command, argument) = Split(line);
                if (command == "LOOP")
                {
                    // Finds the END_LOOP that matches this LOOP by counting nesting. In LOOP 2 /
                    // LOOP 3 / X / END_LOOP / END_LOOP, depth goes 2, 2, 1, 0 and stops on the
                    // last line. With no match, the body runs to the end of the script.
                    var end = i + 1;
                    for (var depth = 1; end < lines.Count; end++)
                    {
                        var word = Split(lines[end].TrimStart()).Command;
                        depth += word == "LOOP" ? 1 : word == "END_LOOP" ? -1 : 0;
                        if (depth == 0) break;
                    }
                    var body = lines.Skip(i + 1).Take(end - i - 1).ToList();
                    // Number turns a missing or negative count into 0, so the body is then
                    // skipped. Nested Blocks share this Playback, so delays set inside a loop stay
                    // in force after it.
                    for (var n = Number(argument); n > 0; n--) await Block(body);
                    (i, previous) = (end, null);
                }
                else if (line.TrimEnd() == "STRING")
                {
                    // STRING ... END_STRING: the lines between are typed as they stand.
                    var end = i + 1;
                    while (end < lines.Count && lines[end].Trim() != "END_STRING") end++;
                    // The lines are joined with "\n", which TypeText sends as Enter; indentation
                    // inside the block is typed too. A block with no END_STRING types up to the
                    // end of the script.
                    await Type(string.Join("\n", lines.Skip(i + 1).Take(end - i - 1)));
                    await Pause(_defaultDelay);
                    (i, previous) = (end, null);
                }
                else if (command == "REPEAT")
                {
                    // Re-runs previous through Execute without updating it, so REPEAT 3 after
                    // DELAY 100 pauses three more times.
                    for (var n = Number(argument); n > 0 && previous is not null; n--) await Execute(previous);
                }
                else
                {
                    await Execute(line);
                    previous = line;
                }
            }
        }

        private async Task Execute(string line)
        {
            var (command, argument) = Split(line);
            // A word that is not a number becomes null, so "MOUSE_MOVE 10 x" gives [10, null]. The
            // [int dx, int dy] pattern then fails, and the line falls to the default case.
            var numbers = argument.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(a => int.TryParse(a, out var n) ? n : (int?)null).ToList();
            switch (command)
            {
                case "STRING":
                    await Type(argument);
                    break;
                case "STRINGLN":
                    await Type(argument + "\n");
                    break;
                case "DEFAULTCHARDELAY" or "STRING_DELAY":
                    _charDelay = Number(argument);
                    break;
                case "CHARJITTER":
                    _charJitter = Number(argument);
                    break;
                case "DEFAULT_DELAY":
                    _defaultDelay = Number(argument);
                    break;
                case "DELAY":
                    await Pause(Number(argument));
                    break;
                case "MOUSE_MOVE" when numbers is [int dx, int dy]:
                    _dongles.SendMouse(_id, 0, dx, dy, 0);
                    break;
                case "MOUSE_SCROLL" when numbers is [int wheel]:
                    _dongles.SendMouse(_id, 0, 0, 0, wheel);
                    break;
                case "MOUSE_CLICK" when MouseButton(argument.Trim()) is byte button:
                    _dongles.SendMouse(_id, button, 0, 0, 0);
                    _dongles.SendMouse(_id, 0, 0, 0, 0);
                    break;
                // ALTCODE needs a non-empty argument made only of ASCII digits; anything else
                // falls to the default case.
                case "ALTCODE" when argument.Trim() is { Length: > 0 } digits && digits.All(char.IsAsciiDigit):
                    AltCode(digits);
                    break;
                default:
                    // A media name only counts when it has no argument; "MUTE x" is tried as a key
                    // combo instead.
                    if (KeycodeMap.MediaKey(command) is ushort media && argument == "")
                    {
                        _dongles.SendConsumer(_id, media);
                        _dongles.SendConsumer(_id, 0);
                    }
                    else if (!Combo(line))
                    {
                        // An unknown line, an empty one included, returns here and so adds no
                        // default delay.
                        return;
                    }
                    break;
            }
            // DEFAULT_DELAY follows every recognised command, including the ones that only set a
            // delay.
            await Pause(_defaultDelay);
        }

        /// <summary>
        /// Modifier and key names (or single characters) pressed together, then released; false,
        /// with nothing sent, when a word is none of those.
        /// </summary>
        private bool Combo(string line)
        {
            byte modifiers = 0;
            var usages = new List<byte>();
            foreach (var word in line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                // Modifier names are checked first, so SHIFT sets a bit and is never looked up as
                // a key.
                if (KeycodeMap.ScriptModifier(word) is var bit and not 0) modifiers |= bit;
                else if (KeycodeMap.ScriptKey(word) is byte key) usages.Add(key);
                else if (word.Length == 1 && KeycodeMap.CharacterUsage(word[0]) is (byte usage, bool shift))
                {
                    usages.Add(usage);
                    // A letter names its key whatever its case; a symbol needs the shift it is typed with.
                    if (shift && !char.IsLetter(word[0])) modifiers |= KeycodeMap.LeftShift;
                }
                else return false;
            }
            if (modifiers == 0 && usages.Count == 0) return false;
            _dongles.SendKeyboard(_id, modifiers, usages);
            _dongles.SendKeyboard(_id, 0, Array.Empty<byte>());
            return true;
        }

        /// <summary>
        /// Alt held while the digits go in on the keypad. A leading 0 is added when missing, so
        /// the code is read in the Windows (ANSI) code page: ALTCODE 233 types e-acute.
        /// </summary>
        private void AltCode(string digits)
        {
            // For example, ALTCODE 65 is sent as the digits 0, 6, 5.
            if (digits[0] != '0') digits = "0" + digits;
            _dongles.SendKeyboard(_id, KeycodeMap.LeftAlt, Array.Empty<byte>());
            foreach (var digit in digits)
            {
                // Keypad 1-9 are usages 0x59-0x61, keypad 0 is 0x62.
                var usage = digit == '0' ? (byte)0x62 : (byte)(0x59 + digit - '1');
                // Every report keeps Alt in the modifiers, so Alt stays down between digits until
                // the final report releases it.
                _dongles.SendKeyboard(_id, KeycodeMap.LeftAlt, new[] { usage });
                _dongles.SendKeyboard(_id, KeycodeMap.LeftAlt, Array.Empty<byte>());
            }
            _dongles.SendKeyboard(_id, 0, Array.Empty<byte>());
        }

        private static byte? MouseButton(string name) => name.ToUpperInvariant() switch
        {
            "L" or "LEFT" => 1,
            "R" or "RIGHT" => 2,
            "M" or "MIDDLE" => 4,
            _ => null,
        };

        private Task Type(string text) => _dongles.TypeText(_id, text, _charDelay, _charJitter, _cancel);

        private Task Pause(int ms) => ms > 0 ? Task.Delay(ms, _cancel) : Task.CompletedTask;

        private static (string Command, string Argument) Split(string line)
        {
            var space = line.IndexOf(' ');
            // Splits only at the first space, so the argument keeps any further spaces: "STRING
            // a" types " a".
            return space < 0 ? (line.TrimEnd(), "") : (line[..space], line[(space + 1)..]);
        }

        /// <summary>
        /// A negative number becomes 0, and text that is not a number also gives 0.
        /// </summary>
        private static int Number(string argument) => int.TryParse(argument.Trim(), out var n) ? Math.Max(n, 0) : 0;
    }
}
