/*
 * Low-level mouse and keyboard hooks turn a configured mouse-button press, or a brief Ctrl tap
 * with nothing else pressed, into work queued on the UI thread. Pausing and a per-process block
 * list decide which presses count. Configure removes any hooks, reads the settings, builds a fresh
 * MouseTriggerState and installs the hooks. OnMouse passes each mouse message to that state
 * object, which remembers the claimed release so the release is swallowed too. Both callbacks
 * share the Ctrl-chord flag, and the counters and last trigger source are written to
 * trigger-status.json for diagnostics.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Threading;

namespace Fingertip
{
    // 将鼠标/键盘钩子产生的持久事件规则封装为可单独测试的同步对象。
    public sealed class TriggerDecision
    {
        public bool Activate { get; private set; }
        /// <summary>
        /// When true, the hook returns a nonzero result, so the message is withheld from later
        /// hooks and from the target window.
        /// </summary>
        public bool Consume { get; private set; }
        public TriggerDecision(bool activate, bool consume) { Activate = activate; Consume = consume; }
    }

    /// <summary>
    /// Pairs a triggering press with its release so both are swallowed and the target window never
    /// sees half a click.
    /// </summary>
    public sealed class MouseTriggerState
    {
        /// <summary>
        /// Expected values are "none", "middle", "ctrl-middle", "x1" or "x2"; any other value never
        /// matches a press.
        /// </summary>
        private readonly string mode;
        /// <summary>
        /// A claimedRelease of 0 means no release is pending; claimedButton is compared only for
        /// WM_XBUTTONUP.
        /// </summary>
        private int claimedRelease;
        private uint claimedButton;

        public MouseTriggerState(string mode) { this.mode = mode ?? "none"; }

        // 一次按下只改变一次状态。若同一释放被很多窗口共享，也只吞掉最初声明
        // 触发的那一个释放，避免 Spy/录制器卡住或多余转发一个孤立事件。
        public TriggerDecision Accept(int message, uint mouseData, bool control, bool eligible)
        {
            // For X-button messages the high word of mouseData is the button number, 1 or 2.
            uint button = mouseData >> 16;
            // Example: in "x1" mode an XBUTTON1 down claims WM_XBUTTONUP for button 1. A later
            // XBUTTON2 up does not match and passes through, while the XBUTTON1 up is consumed and
            // the claim is cleared.
            if (message == claimedRelease && claimedRelease != 0 && (message != Native.WM_XBUTTONUP || button == claimedButton)) {
                claimedRelease = 0; claimedButton = 0;
                return new TriggerDecision(false, true);
            }
            bool trigger = (mode == "middle" && message == Native.WM_MBUTTONDOWN)
                || (mode == "ctrl-middle" && message == Native.WM_MBUTTONDOWN && control)
                || (mode == "x1" && message == Native.WM_XBUTTONDOWN && button == 1)
                || (mode == "x2" && message == Native.WM_XBUTTONDOWN && button == 2);
            // An ineligible or non-matching press claims nothing, so its release also passes
            // through untouched.
            if (!eligible || !trigger) return new TriggerDecision(false, false);
            claimedRelease = message == Native.WM_MBUTTONDOWN ? Native.WM_MBUTTONUP : Native.WM_XBUTTONUP;
            claimedButton = button;
            return new TriggerDecision(true, true);
        }
    }

    public static class TriggerRules
    {
        // 兼容历史规则：允许带或不带 .exe，并忽略大小写。
        private static string Normalize(string name)
        {
            name = (name ?? "").Trim();
            return name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name.Substring(0, name.Length - 4) : name;
        }

        /// <summary>
        /// Entries are split on semicolons, commas and line breaks, then trimmed and stripped of a
        /// trailing ".exe" without regard to case. For example, "Notepad.EXE; code" blocks process
        /// "notepad". Empty entries are skipped, so an empty process name never matches.
        /// </summary>
        public static bool IsBlocked(string list, string process)
        {
            foreach (string item in (list ?? "").Split(new[] { ';', ',', '\r', '\n' }))
            {
                string norm = Normalize(item);
                if (norm != "" && string.Equals(norm, Normalize(process), StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }
    }

    // 低级钩子只负责把用户意图发送到 UI 线程，绝不在回调里执行动作或写文件。
    public sealed class InputTriggers : IDisposable
    {
        private readonly ToolboxApp app;
        private IntPtr mouseHook = IntPtr.Zero, keyboardHook = IntPtr.Zero;
        /// <summary>
        /// The delegates are held in fields so the garbage collector cannot reclaim them while
        /// native code still holds the callback pointers.
        /// </summary>
        private Native.HookProc mouseProc; private Native.HookProc keyProc;
        private MouseTriggerState state;
        /// <summary>
        /// controlDown is the Stopwatch timestamp of the current Ctrl press, or 0 when none is
        /// pending. controlChord turns true when another key or any non-move mouse message arrives
        /// during that press.
        /// </summary>
        private long controlDown; private bool controlChord; private int mouseError; private int keyError;
        public bool Paused { get; set; }
        public long MousePresses { get; private set; }
        public long Activations { get; private set; }
        public long BlockedPresses { get; private set; }
        public string LastTrigger { get; private set; }
        public string Mode { get; private set; }
        public bool MouseActive { get { return mouseHook != IntPtr.Zero; } }
        public bool KeyboardActive { get { return keyboardHook != IntPtr.Zero; } }

        public InputTriggers(ToolboxApp a) { app = a; LastTrigger = "尚未捕获"; }

        [StructLayout(LayoutKind.Sequential)]
        private struct KeyData { public uint Key, Scan, Flags, Time; public UIntPtr Extra; }
        [StructLayout(LayoutKind.Sequential)]
        private struct PointData { public int X, Y; }
        [StructLayout(LayoutKind.Sequential)]
        private struct MouseData { public PointData Point; public uint Mouse, Flags, Time; public UIntPtr Extra; }

        public void Configure()
        {
            // Unhooking first lets Configure run again after a settings change without stacking
            // hooks.
            Dispose();
            Mode = app.Data.MiddleMouse ? (app.Data.MouseTrigger ?? "middle") : "none";
            state = new MouseTriggerState(Mode);
            mouseError = keyError = 0;
            // The mouse hook is needed even when only the Ctrl tap is on, because clicks during a
            // Ctrl press must mark it as a chord.
            if (Mode != "none" || app.Data.CtrlTap) {
                mouseProc = OnMouse;
                mouseHook = Native.SetWindowsHookEx(Native.WH_MOUSE_LL, mouseProc, Native.GetModuleHandle(null), 0);
                if (mouseHook == IntPtr.Zero) mouseError = Marshal.GetLastWin32Error();
            }
            if (app.Data.CtrlTap) {
                keyProc = OnKey;
                keyboardHook = Native.SetWindowsHookEx(Native.WH_KEYBOARD_LL, keyProc, Native.GetModuleHandle(null), 0);
                if (keyboardHook == IntPtr.Zero) keyError = Marshal.GetLastWin32Error();
            }
            SaveStatus();
        }

        private bool Eligible() { return !Paused && !TriggerRules.IsBlocked(app.Data.BlockedProcesses, Native.ProcessName(Native.GetForegroundWindow())); }

        private IntPtr OnMouse(int code, IntPtr w, IntPtr l)
        {
            // Negative codes must be passed on unprocessed, per the low-level hook contract.
            if (code < 0) return Native.CallNextHookEx(mouseHook, code, w, l);
            try {
                // Clicks and wheel messages break a pending Ctrl tap, so Ctrl+click does not
                // toggle.
                int m = w.ToInt32(); if (m != Native.WM_MOUSEMOVE) controlChord = true;
                var data = (MouseData)Marshal.PtrToStructure(l, typeof(MouseData));
                bool press = m == Native.WM_MBUTTONDOWN || m == Native.WM_XBUTTONDOWN;
                // Only middle and X presses pay for the foreground-process lookup; Accept uses
                // eligibility only for presses.
                bool eligible = !press || Eligible();
                if (press) { MousePresses++; if (!eligible) BlockedPresses++; }
                // GetAsyncKeyState is negative while the key is held, which is the test
                // "ctrl-middle" needs.
                var decision = state.Accept(m, data.Mouse, (Native.GetAsyncKeyState(Native.VK_CONTROL) < 0), eligible);
                // Only counters change on the hook thread. The action and the status write run
                // later on the UI thread at Input priority, which keeps the callback short.
                if (decision.Activate) { Activations++; LastTrigger = Mode; app.Dispatcher.BeginInvoke((Action)(() => { app.MouseActivate(); SaveStatus(); }), DispatcherPriority.Input); }
                if (decision.Consume) return new IntPtr(1);
            } catch { LastTrigger = "鼠标回调异常"; }
            return Native.CallNextHookEx(mouseHook, code, w, l);
        }

        private IntPtr OnKey(int code, IntPtr w, IntPtr l)
        {
            if (code < 0) return Native.CallNextHookEx(keyboardHook, code, w, l);
            try {
                var data = (KeyData)Marshal.PtrToStructure(l, typeof(KeyData));
                // Injected keystrokes are ignored, so synthetic Ctrl events neither start nor
                // break a tap.
                if ((data.Flags & Native.LLKHF_INJECTED) != 0) return Native.CallNextHookEx(keyboardHook, code, w, l);
                int m = w.ToInt32(); bool down = m == Native.WM_KEYDOWN || m == Native.WM_SYSKEYDOWN, up = m == Native.WM_KEYUP || m == Native.WM_SYSKEYUP;
                bool isCtrl = data.Key == Native.VK_CONTROL || data.Key == Native.VK_LCONTROL || data.Key == Native.VK_RCONTROL;
                // The controlDown == 0 check keeps auto-repeated Ctrl downs from restarting the
                // timer.
                if (isCtrl && down && controlDown == 0) { controlDown = Stopwatch.GetTimestamp(); controlChord = false; }
                else if (!isCtrl && down) controlChord = true;
                else if (isCtrl && up && controlDown != 0) {
                    // Ticks convert to milliseconds. At a frequency of 10,000,000, a gap of
                    // 1,500,000 ticks is 150 ms; that is within the 200 ms limit, so an unchorded
                    // tap calls app.Toggle.
                    double elapsed = (Stopwatch.GetTimestamp() - controlDown) * 1000.0 / Stopwatch.Frequency; controlDown = 0;
                    if (!controlChord && elapsed <= 200 && Eligible()) { Activations++; LastTrigger = "短按 Ctrl"; app.Dispatcher.BeginInvoke((Action)(() => { app.Toggle(); SaveStatus(); }), DispatcherPriority.Input); }
                }
            } catch { LastTrigger = "键盘回调异常"; }
            // The keyboard hook never consumes a key; every message is passed on.
            return Native.CallNextHookEx(keyboardHook, code, w, l);
        }

        public object Snapshot()
        {
            return new {
                utc = DateTime.UtcNow.ToString("o"), mode = Mode, paused = Paused, mouseHookActive = MouseActive, keyboardHookActive = KeyboardActive,
                mouseError, keyboardError = keyError, mousePresses = MousePresses, activations = Activations, blockedPresses = BlockedPresses,
                lastTrigger = LastTrigger, panelVisible = app.Panel != null && app.Panel.IsVisible
            };
        }

        public string DiagnosticText()
        {
            return "鼠标方式：" + Mode + "\n"
                + "鼠标钩子：" + (MouseActive ? "正常" : "未启用/失败") + "（Win32 错误 " + mouseError + "）\n"
                + "短按 Ctrl 钩子：" + (KeyboardActive ? "正常" : "未启用/失败") + "（Win32 错误 " + keyError + "）\n"
                + "暂停：" + Paused + "\n捕获按下：" + MousePresses + " 次\n成功触发：" + Activations + " 次\n黑名单/暂停拦截：" + BlockedPresses + " 次\n最近来源：" + LastTrigger;
        }

        public void SaveStatus()
        {
            // Write failures are swallowed, so status reporting cannot break Configure or the
            // queued UI work.
            try { Directory.CreateDirectory(Store.Home); File.WriteAllText(Path.Combine(Store.Home, "trigger-status.json"), Store.Json().Serialize(Snapshot())); } catch { }
        }

        public void Dispose()
        {
            if (mouseHook != IntPtr.Zero) { Native.UnhookWindowsHookEx(mouseHook); mouseHook = IntPtr.Zero; }
            if (keyboardHook != IntPtr.Zero) { Native.UnhookWindowsHookEx(keyboardHook); keyboardHook = IntPtr.Zero; }
            // Clearing controlDown discards any Ctrl press in progress, so it is not judged after
            // the hooks are rebuilt.
            controlDown = 0;
        }
    }
}
