/*
 * Checks the hotkey rules and the hotkeys.json store. The rules parse a shortcut into canonical
 * text and a modifiers:key identity, scope actions by process allow and block lists, and find
 * conflicts among live actions. Saving takes the byte snapshot from Read, so a file changed since
 * then is not overwritten. xUnit makes a new instance per test, so each test has its own temporary
 * folder, which is created only when a test writes into it and is removed in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Fingertip.Tests
{
    public class ActionHotkeyTests : IDisposable
    {
        /// <summary>
        /// Not created here; Read on a path inside a missing folder gives an empty document and a
        /// null snapshot, as the save test shows.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private string File { get { return Path.Combine(dir, "hotkeys.json"); } }

        public void Dispose()
        {
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }

        private static ActionHotkeyBinding B(string id, string shortcut)
        {
            return new ActionHotkeyBinding { ActionId = id, Shortcut = shortcut, AllowedProcesses = "", BlockedProcesses = "" };
        }

        /// <summary>
        /// The identity is the modifier sum, then the key code. The rows fix the weights as Alt 1,
        /// Ctrl 2, Shift 4 and Win 8, so shift+ctrl+a gives 2 + 4 = 6. In these rows the text lists
        /// modifiers as Ctrl, Alt, Shift, Win whatever the input order, case or spacing.
        /// </summary>
        [Theory]
        [InlineData("shift+ctrl+a", "Ctrl+Shift+A", "6:65")]
        [InlineData("F8", "F8", "0:119")]
        [InlineData("f24", "F24", "0:135")]
        [InlineData("control+alt+shift+q", "Ctrl+Alt+Shift+Q", "7:81")]
        [InlineData(" Win + pgdn ", "Win+PageDown", "8:34")]
        [InlineData("alt+Esc", "Alt+Escape", "1:27")]
        [InlineData("Ctrl+9", "Ctrl+9", "2:57")]
        public void ParseGivesCanonicalTextAndCodes(string text, string canonical, string identity)
        {
            ActionHotkeyChord chord = ActionHotkeyRules.Parse(text);
            Assert.Equal(canonical, chord.Text);
            Assert.Equal(identity, chord.Identity);
        }

        /// <summary>
        /// Covers blank text, an empty or doubled part, a key before a modifier, one modifier under
        /// two names, two keys, a letter or a modifier alone, and a zero-padded or out-of-range
        /// function key. F8 alone passes above, but A alone does not.
        /// </summary>
        [Theory]
        [InlineData(" ")]
        [InlineData("Ctrl+")]
        [InlineData("Ctrl++A")]
        [InlineData("A+Ctrl")]
        [InlineData("Ctrl+Control+A")]
        [InlineData("Ctrl+A+B")]
        [InlineData("A")]
        [InlineData("Shift")]
        [InlineData("F08")]
        [InlineData("F25")]
        [InlineData("Ctrl+Pause")]
        [InlineData("Alt+Ctrl+R")]
        public void ParseRefuses(string text)
        {
            Assert.Throws<ArgumentException>(() => ActionHotkeyRules.Parse(text));
        }

        /// <summary>
        /// The allow list is checked first, then the block list. An empty allow list, or one
        /// holding only separators, admits any name. Names match regardless of case and with or
        /// without .exe, and a blank process name is refused even when both lists are empty.
        /// </summary>
        [Theory]
        [InlineData("", "", "notepad", true)]
        [InlineData("", "", " ", false)]
        [InlineData("", "chrome;code", "Chrome.EXE", false)]
        [InlineData("", "chrome", "notepad", true)]
        [InlineData("notepad.exe", "notepad", "NOTEPAD", true)]
        [InlineData("notepad,code", "", "chrome", false)]
        [InlineData(" ; ", "", "chrome", true)]
        public void AllowsFollowsAllowThenBlockList(string allowed, string blocked, string process, bool expected)
        {
            Assert.Equal(expected, ActionHotkeyRules.Allows(allowed, blocked, process));
        }

        /// <summary>
        /// Only semicolons separate names, and spaces and an empty trailing entry are tolerated.
        /// Commas, paths, wildcards and an entry that is just .exe fail with ArgumentException.
        /// </summary>
        [Theory]
        [InlineData("", true)]
        [InlineData(" chrome; msedge.exe ;", true)]
        [InlineData("chrome,msedge", false)]
        [InlineData("C:\\app.exe", false)]
        [InlineData("*.exe", false)]
        [InlineData("chrome;.exe", false)]
        public void ValidateScopeTakesSemicolonSeparatedNames(string text, bool ok)
        {
            Exception error = Record.Exception(() => ActionHotkeyRules.ValidateScope(text));
            Assert.Equal(ok, error == null);
            if (!ok) Assert.IsType<ArgumentException>(error);
        }

        /// <summary>
        /// a and b parse to the same chord, so both are reported. c shares F8 only with dead, which
        /// is not in the live set, so c is not reported. bad does not parse, so it is skipped
        /// instead of making the call throw.
        /// </summary>
        [Fact]
        public void ConflictsCountOnlyLiveActionsAndParsedChords()
        {
            var bindings = new[]
            {
                B("a", "Ctrl+Shift+A"), B("b", "shift+ctrl+a"), B("c", "F8"),
                B("dead", "F8"), B("bad", "Ctrl+Shift+A+B")
            };
            ISet<string> ids = ActionHotkeyRules.ConflictingActionIds(bindings, new HashSet<string> { "a", "b", "c", "bad" });
            Assert.Equal(new[] { "a", "b" }, ids.OrderBy(x => x));
        }

        /// <summary>
        /// The snapshot holds the exact bytes Read found, or null when there was no file. The last
        /// Save, given the refreshed snapshot, must pass.
        /// </summary>
        [Fact]
        public void SaveThenReadKeepsBindings()
        {
            byte[] snapshot;
            ActionHotkeyDocument doc = ActionHotkeyFile.Read(File, out snapshot);
            Assert.Null(snapshot);
            Assert.Empty(doc.Bindings);
            doc.Bindings.Add(new ActionHotkeyBinding { ActionId = "a", Shortcut = "F8", AllowedProcesses = "code", BlockedProcesses = "" });
            ActionHotkeyFile.Save(File, doc, snapshot);

            ActionHotkeyDocument back = ActionHotkeyFile.Read(File, out snapshot);
            Assert.Equal(System.IO.File.ReadAllBytes(File), snapshot);
            ActionHotkeyBinding b = Assert.Single(back.Bindings);
            Assert.Equal(new[] { "a", "F8", "code", "" }, new[] { b.ActionId, b.Shortcut, b.AllowedProcesses, b.BlockedProcesses });
            ActionHotkeyFile.Save(File, back, snapshot);
        }

        /// <summary>
        /// Each row breaks one rule: an unknown property at file or binding level, a version other
        /// than 1 or none, a blank shortcut, a scope that is not a string, or the same ActionId
        /// twice.
        /// </summary>
        [Theory]
        [InlineData("{\"Version\":1,\"Bindings\":[],\"Extra\":0}")]
        [InlineData("{\"Version\":1,\"Bindings\":[{\"ActionId\":\"a\",\"Shortcut\":\"F8\",\"Note\":\"\"}]}")]
        [InlineData("{\"Version\":2,\"Bindings\":[]}")]
        [InlineData("{\"Bindings\":[]}")]
        [InlineData("{\"Version\":1,\"Bindings\":[{\"ActionId\":\"a\",\"Shortcut\":\" \"}]}")]
        [InlineData("{\"Version\":1,\"Bindings\":[{\"ActionId\":\"a\",\"Shortcut\":\"F8\",\"BlockedProcesses\":1}]}")]
        [InlineData("{\"Version\":1,\"Bindings\":[{\"ActionId\":\"a\",\"Shortcut\":\"F8\"},{\"ActionId\":\"a\",\"Shortcut\":\"F9\"}]}")]
        public void ReadRefusesUnknownOrInvalidContent(string json)
        {
            Directory.CreateDirectory(dir);
            System.IO.File.WriteAllText(File, json);
            byte[] snapshot;
            Assert.Throws<InvalidDataException>(() => ActionHotkeyFile.Read(File, out snapshot));
        }

        /// <summary>
        /// Runs both with and without a file at Read, so a null snapshot also guards against a file
        /// created since. The other writer's content must survive, and the folder must hold a
        /// single file, so nothing temporary is left behind.
        /// </summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void SaveRefusesFileChangedSinceRead(bool existedAtRead)
        {
            Directory.CreateDirectory(dir);
            if (existedAtRead) System.IO.File.WriteAllText(File, "{\"Version\":1,\"Bindings\":[]}");
            byte[] snapshot;
            ActionHotkeyDocument doc = ActionHotkeyFile.Read(File, out snapshot);
            string changed = "{\"Version\":1,\"Bindings\":[{\"ActionId\":\"x\",\"Shortcut\":\"F9\"}]}";
            System.IO.File.WriteAllText(File, changed);
            doc.Bindings.Add(B("a", "F8"));

            IOException error = Assert.Throws<IOException>(() => ActionHotkeyFile.Save(File, doc, snapshot));
            Assert.Contains("已被其他操作修改", error.Message);
            Assert.Equal(changed, System.IO.File.ReadAllText(File));
            Assert.Single(Directory.GetFiles(dir));
        }
    }
}
