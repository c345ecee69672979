/*
 * Drives MouseTriggerState.Accept through press and release sequences for each trigger mode and
 * checks the Activate and Consume flags it returns. Also checks TriggerRules.IsBlocked, which
 * matches a process name against a separator-delimited block list.
 */
using Xunit;

namespace Fingertip.Tests
{
    public class TriggerTests
    {
        /// <summary>
        /// Compares both flags at once, so a failure shows the activate and consume pair together.
        /// </summary>
        static void Is(bool activate, bool consume, TriggerDecision d) { Assert.Equal(new[] { activate, consume }, new[] { d.Activate, d.Consume }); }

        /// <summary>
        /// For X buttons, the high word of the data value selects the button: 0x10000 is X1 and
        /// 0x20000 is X2.
        /// </summary>
        [Theory]
        [InlineData("middle", Native.WM_MBUTTONDOWN, 0u, false, true)]
        [InlineData("middle", Native.WM_XBUTTONDOWN, 0x10000u, false, false)]
        [InlineData("ctrl-middle", Native.WM_MBUTTONDOWN, 0u, true, true)]
        [InlineData("ctrl-middle", Native.WM_MBUTTONDOWN, 0u, false, false)]
        [InlineData("x1", Native.WM_XBUTTONDOWN, 0x10000u, false, true)]
        [InlineData("x1", Native.WM_XBUTTONDOWN, 0x20000u, false, false)]
        [InlineData("x2", Native.WM_XBUTTONDOWN, 0x20000u, false, true)]
        [InlineData("x2", Native.WM_MBUTTONDOWN, 0u, true, false)]
        [InlineData("none", Native.WM_MBUTTONDOWN, 0u, true, false)]
        public void MouseTriggerAccept(string mode, int down, uint data, bool control, bool trigger)
        {
            // Picks the release message that belongs to the pressed button.
            int up = down == Native.WM_MBUTTONDOWN ? Native.WM_MBUTTONUP : Native.WM_XBUTTONUP;
            var s = new MouseTriggerState(mode);
            // An ineligible press passes and claims nothing.
            Is(false, false, s.Accept(down, data, control, false));
            // A press that was not claimed leaves its release unclaimed too, even when the release
            // is eligible.
            Is(false, false, s.Accept(up, data, control, true));
            // The trigger press activates and is consumed; its release is consumed once, even when
            // no longer eligible, and the other X button's release is not.
            Is(trigger, trigger, s.Accept(down, data, control, true));
            // XOR with 0x30000 swaps X1 and X2, giving the other X button's release.
            if (up == Native.WM_XBUTTONUP) Is(false, false, s.Accept(up, data ^ 0x30000u, control, true));
            Is(false, trigger, s.Accept(up, data, control, false));
            // Only one release is consumed per claimed press; a further release passes through.
            Is(false, false, s.Accept(up, data, control, true));
        }

        /// <summary>
        /// Entries are trimmed and split on ;, , or newlines, and compared case-insensitively with
        /// .exe optional on either side. A fragment such as note does not match notepad, and a null
        /// list blocks nothing.
        /// </summary>
        [Theory]
        [InlineData("notepad.exe", "notepad", true)]
        [InlineData("Notepad.EXE", "NOTEPAD", true)]
        [InlineData("notepad", "notepad.exe", true)]
        [InlineData("chrome; notepad ", "notepad", true)]
        [InlineData("chrome,notepad", "notepad", true)]
        [InlineData("chrome\r\nnotepad", "notepad", true)]
        [InlineData("note;pad", "notepad", false)]
        [InlineData(";, ;\n", "", false)]
        [InlineData(null, "notepad", false)]
        public void IsBlocked(string list, string process, bool blocked)
        {
            Assert.Equal(blocked, TriggerRules.IsBlocked(list, process));
        }
    }
}
