/*
 * Lets a user hold the right mouse button anywhere on the desktop, draw up to two direction
 * segments, and run the action bound to that sequence on release. Configure loads gesture.json
 * through GestureFile, builds a GestureState, and installs low-level keyboard and mouse hooks only
 * when the file is readable and enabled and has a binding to a runnable action. OnMouse passes
 * each mouse event to GestureState.Accept; a release that should be consumed goes to Queue, which
 * posts the action to the dispatcher. The posted work checks the window, pause state, blocklist
 * and action again before running it. A generation counter, raised by Configure, ShowSettings and
 * Dispose, makes any dispatch posted under an older configuration do nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Fingertip {
// Hooks are installed, removed and disposed on the UI thread. Low-level callbacks never block on
// the UI thread.
public sealed class GestureSupport : IDisposable {
    /// <summary>
    /// Keys and buttons that ConflictingInputDown checks at press time; if any of them is held, the
    /// right-button press starts no stroke and the combination is left to the target program.
    /// </summary>
    private const int VkEscape = 27, VkShift = 16, VkControl = 17, VkMenu = 18, VkLWin = 91, VkRWin = 92,
        VkLButton = 1, VkMButton = 4, VkXButton1 = 5, VkXButton2 = 6;
    /// <summary>
    /// Window messages the hook tells apart; the right-button values are the same ones GestureState
    /// uses.
    /// </summary>
    private const int WmKeyDown = 256, WmSysKeyDown = 260, WmRButtonDown = 516, WmRButtonUp = 517;
    /// <summary>
    /// Flag bit in the low-level mouse data that marks synthesized input; such events cancel the
    /// stroke instead of extending it.
    /// </summary>
    private const uint LlmhfInjected = 1u;
    private readonly ToolboxApp app;
    /// <summary>
    /// Started once and never reset, so its elapsed milliseconds give Accept a steadily increasing
    /// timestamp.
    /// </summary>
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private readonly int ownPid;
    /// <summary>
    /// target is the foreground window captured at the right-button press; SameTarget compares
    /// later events against it, and Queue receives it as a snapshot.
    /// </summary>
    private nint mouseHook, keyboardHook, target;
    /// <summary>
    /// Kept in fields so the delegates stay reachable for as long as Windows holds them as hook
    /// callbacks.
    /// </summary>
    private Native.HookProc mouseProc, keyboardProc;
    /// <summary>
    /// targetPid belongs with target; generation is compared against the epoch captured in Queue to
    /// drop stale dispatches.
    /// </summary>
    private int targetPid, generation;
    /// <summary>
    /// readError comes from loading gesture.json and keeps the hooks off; hookError records install
    /// or removal failures for DiagnosticText.
    /// </summary>
    private string readError, hookError;
    private string path;
    /// <summary>
    /// matched counts releases posted to the dispatcher; dispatched counts only those that passed
    /// the later checks and reached app.Run.
    /// </summary>
    private long matched, dispatched;
    /// <summary>
    /// editing is true while the settings window is open. pending is true from posting until the
    /// dispatch runs; because Ready reads it, no second gesture can start or queue in that time.
    /// </summary>
    private bool disposed, editing, pending;
    private GestureDocument document = new GestureDocument();
    /// <summary>
    /// Placeholder until Configure replaces it; because it has no bindings, it can never consume a
    /// release.
    /// </summary>
    private GestureState stroke = new GestureState(40, null);
    private string targetProcess = "";
    private string lastEvent = "尚未触发";
    private Window settings;

    public GestureSupport(ToolboxApp app) {
        if (app == null) throw new ArgumentNullException("app");
        app.Dispatcher.VerifyAccess();
        this.app = app;
        // Own process id, passed to IsEligible so gestures over this program's own windows are
        // never eligible.
        using (var self = Process.GetCurrentProcess()) ownPid = self.Id;
    }

    private IEnumerable<ActionSpec> Actions() {
        // Treats a missing data object or action list as an empty list, so callers never see null.
        return app.Data != null && app.Data.Actions != null ? app.Data.Actions : System.Linq.Enumerable.Empty<ActionSpec>();
    }
    private bool Paused { get { return app.Triggers != null && app.Triggers.Paused; } }
    /// <summary>
    /// Gates all gesture work. It is false after disposal, while settings are open, while a
    /// dispatch is pending, when the file failed to load, when gestures are disabled, or before app
    /// data exists.
    /// </summary>
    private bool Ready { get { return !disposed && !editing && !pending && readError == null && document.Enabled && app.Data != null; } }
    private bool Allowed(string process, int pid) {
        return Ready && GestureRules.IsEligible(true, Paused, app.Data.BlockedProcesses, process, pid, ownPid);
    }
    /// <summary>
    /// Cancels the stroke first. Both handles are cleared even when unhooking fails, so a failed
    /// handle is never passed to Windows again; the error code is kept in hookError.
    /// </summary>
    private void StopHooks() {
        stroke.Cancel();
        if (mouseHook != IntPtr.Zero && !RemoveHook(mouseHook)) hookError = "注销鼠标钩子失败：" + Marshal.GetLastWin32Error();
        mouseHook = IntPtr.Zero;
        if (keyboardHook != IntPtr.Zero && !RemoveHook(keyboardHook)) hookError = "注销键盘钩子失败：" + Marshal.GetLastWin32Error();
        keyboardHook = IntPtr.Zero;
    }
    public void Configure() {
        app.Dispatcher.VerifyAccess();
        if (disposed) return;
        // Raising generation here makes any dispatch still waiting in the dispatcher queue return
        // without running. hookError is reset so the diagnostics show only this attempt.
        generation++; pending = false; hookError = null;
        StopHooks(); target = IntPtr.Zero;
        // Recomputed on every call, so the path follows the current Store.Home.
        path = Path.Combine(Store.Home, "gesture.json");
        var state = GestureFile.Load(path);
        document = state.Document; readError = state.Error;
        // The stroke is rebuilt before any hook exists, so the first hooked event already uses the
        // fresh threshold and bindings.
        stroke = new GestureState(document.Threshold, document.Bindings);
        // While editing, after a read error, or when disabled, the new stroke is kept but no hook
        // is installed.
        if (editing || readError != null || !document.Enabled) return;
        // A configuration with no actionable binding leaves the hooks uninstalled entirely.
        var ids = GestureRules.LiveIds(Actions());
        if (!document.Bindings.Values.Any(delegate(string id) { return id != null && ids.Contains(id); })) {
            lastEvent = "已启用，但没有可运行的绑定；未安装钩子。";
            return;
        }
        // The keyboard hook goes in first, and the mouse hook only if that succeeded, so gestures
        // never run without key presses being able to cancel them.
        keyboardProc = OnKey; mouseProc = OnMouse;
        keyboardHook = SetHook(Native.WH_KEYBOARD_LL, keyboardProc, Native.GetModuleHandle(null), 0);
        if (keyboardHook == IntPtr.Zero) hookError = "无法安装 Esc 取消钩子：" + Marshal.GetLastWin32Error();
        else {
            mouseHook = SetHook(Native.WH_MOUSE_LL, mouseProc, Native.GetModuleHandle(null), 0);
            if (mouseHook == IntPtr.Zero) hookError = "无法安装鼠标钩子：" + Marshal.GetLastWin32Error();
        }
        // Any install failure removes whatever was installed, which leaves either both hooks or
        // neither.
        if (hookError != null) {
            StopHooks();
            if (app.Main != null) app.Main.Status("方向手势未能启动。" + hookError);
        }
    }
    /// <summary>
    /// GetAsyncKeyState sets the sign bit while a key is down, so a negative value means that key
    /// or button is held now.
    /// </summary>
    private static bool ConflictingInputDown() {
        foreach (var key in new[] { VkEscape, VkShift, VkControl, VkMenu,
            VkLWin, VkRWin, VkLButton, VkMButton, VkXButton1,
            VkXButton2 })
            if (Native.GetAsyncKeyState(key) < 0) return true;
        return false;
    }
    /// <summary>
    /// Requires that the press-time window still exists and is still foreground, that pid still
    /// owns it (a reused handle fails this check), and that it is allowed under the current pause
    /// state and blocklist.
    /// </summary>
    private bool SameTarget(nint window, int pid, string process) {
        if (window == IntPtr.Zero || Native.GetForegroundWindow() != window || !Native.IsWindow(window) || !Allowed(process, pid)) return false;
        uint actual;
        return GetWindowThreadProcessId(window, out actual) != 0 && (int)actual == pid;
    }
    private nint OnMouse(int code, IntPtr w, nint l) {
        // Never execute or block on the UI thread. Malformed activity is canceled and passed through.
        if (code < 0) return Native.CallNextHookEx(mouseHook, code, w, l);
        // Any exception in this block cancels the stroke, records the message as the last event,
        // and passes the event on.
        try {
            var data = (MouseData)Marshal.PtrToStructure(l, typeof(MouseData));
            int message = w.ToInt32();
            // Synthesized mouse input never forms or extends a gesture; the stroke is dropped and
            // the event continues.
            if ((data.Flags & LlmhfInjected) != 0) { stroke.Cancel(); return Native.CallNextHookEx(mouseHook, code, w, l); }
            bool allowed = false; uint processId;
            if (message == WmRButtonDown) {
                // The foreground window and its process are captured once per stroke; later moves
                // and the release are judged against this capture.
                target = Native.GetForegroundWindow(); GetWindowThreadProcessId(target, out processId);
                targetPid = (int)processId; targetProcess = Native.ProcessName(target);
                // A false result makes Accept cancel any old stroke without starting a new one, so
                // the press simply passes through.
                allowed = target != IntPtr.Zero && Native.IsWindow(target) && Allowed(targetProcess, targetPid) && !ConflictingInputDown();
            } else if (stroke.Active) {
                // Moves and the release are only allowed while the target is unchanged; a change
                // of foreground window cancels the stroke inside Accept.
                allowed = SameTarget(target, targetPid, targetProcess);
            }
            // Live ids are built only for an allowed release, which saves the work on every move;
            // Accept treats null as matching nothing.
            var decision = stroke.Accept(message, data.Point.X, data.Point.Y, clock.ElapsedMilliseconds, allowed,
                message == WmRButtonUp && allowed ? GestureRules.LiveIds(Actions()) : null);
            // Returning nonzero swallows the release only when the action was actually posted. If
            // Queue refuses, the target gets a normal right-button release.
            if (decision.Consume && Queue(decision, target, targetPid, targetProcess)) {
                return new IntPtr(1);
            }
        } catch (Exception error) { stroke.Cancel(); lastEvent = "已安全取消：" + error.Message; }
        return Native.CallNextHookEx(mouseHook, code, w, l);
    }
    private nint OnKey(int code, IntPtr w, nint l) {
        if (code >= 0) {
            try {
                int message = w.ToInt32();
                if (message == WmKeyDown || message == WmSysKeyDown) {
                    var data = (KeyData)Marshal.PtrToStructure(l, typeof(KeyData));
                    // Only key-down messages cancel a stroke, and the key itself is always passed
                    // to the next hook; key-up messages are ignored.
                    if (stroke.Active) { stroke.Cancel(); lastEvent = data.Key == VkEscape ? "Esc 已取消手势。" : "按键已取消手势。"; }
                }
            } catch { stroke.Cancel(); }
        }
        return Native.CallNextHookEx(keyboardHook, code, w, l);
    }
    /// <summary>
    /// Called from the mouse hook. Returns whether the action was posted; the posted work runs
    /// later on the UI thread at Input priority.
    /// </summary>
    private bool Queue(GestureDecision decision, nint window, int pid, string process) {
        if (!Ready || app.Dispatcher.HasShutdownStarted || app.Dispatcher.HasShutdownFinished) return false;
        // The epoch is captured before posting. If Configure, ShowSettings or Dispose raises
        // generation before the work runs, the work returns without doing anything.
        int epoch = generation; pending = true;
        try {
            app.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, (Action)delegate {
            if (epoch != generation) return;
            pending = false;
            try {
                // Checked again on the UI thread because focus, pause state, blocklist or the
                // process behind the handle can change between release and dispatch. The name is
                // compared case-insensitively with the one captured at press time.
                if (!SameTarget(window, pid, process) || !string.Equals(Native.ProcessName(window), process, StringComparison.OrdinalIgnoreCase)) {
                    lastEvent = "目标、暂停状态或黑名单已改变，已取消执行。"; return;
                }
                // The action list may have changed since Accept checked the live ids, so the
                // action is looked up again by ordinal id and checked once more.
                var action = Actions().FirstOrDefault(delegate(ActionSpec a) {
                    return a != null && string.Equals(a.Id, decision.ActionId, StringComparison.Ordinal);
                });
                if (!GestureRules.Runnable(action)) { lastEvent = "动作已删除或不可运行，已取消执行。"; return; }
                // An exception thrown here is caught below and recorded as the last event, so the
                // action does not run.
                Executor.Validate(action);
                // Target window and process are set right before Run, so the action works on the
                // window where the gesture was drawn.
                app.Target = window; app.ContextProcess = process;
                lastEvent = "已分发 " + decision.Sequence + " → " + (action.Title ?? action.Id); dispatched++;
                app.Run(action);
            } catch (Exception error) { lastEvent = "执行已取消：" + error.Message; }
        });
            // If BeginInvoke throws, the catch clears pending so later gestures are not blocked,
            // and the release is passed through.
            matched++; lastEvent = "已匹配 " + decision.Sequence + "，等待 UI 分发。"; return true;
        } catch { pending = false; return false; }
    }
    public string DiagnosticText() {
        app.Dispatcher.VerifyAccess();
        var live = GestureRules.LiveIds(Actions());
        // Counts bindings whose non-blank id is not in the live set, that is ids of deleted or
        // unrunnable actions; empty slots are not counted.
        int orphaned = document.Bindings.Values.Count(delegate(string id) { return !string.IsNullOrWhiteSpace(id) && !live.Contains(id); });
        return "方向手势（基础子集）：" + (document.Enabled ? "已启用" : "关闭（默认）") + "\n鼠标/取消钩子："
            + (mouseHook != IntPtr.Zero ? "已安装" : "未安装") + " / " + (keyboardHook != IntPtr.Zero ? "已安装" : "未安装")
            + "\n配置：" + (path ?? Path.Combine(Store.Home, "gesture.json")) + "\n每段阈值：" + document.Threshold + " 像素"
            + "\n暂停：" + Paused + "\n不可用动作绑定：" + orphaned + "\n匹配/分发：" + matched + " / " + dispatched
            + "\n当前轨迹：" + (stroke.Sequence == "" ? "无" : stroke.Sequence) + "\n最近状态：" + lastEvent
            + (readError == null ? "" : "\n" + readError) + (hookError == null ? "" : "\n" + hookError) + (disposed ? "\n已释放" : "");
    }
    /// <summary>
    /// Allows a single settings window: a second call restores and activates the existing one.
    /// Opening stops the hooks and sets editing, so no gesture can run during editing; the Closed
    /// handler calls Configure to load whatever was saved.
    /// </summary>
    public void ShowSettings() {
        app.Dispatcher.VerifyAccess();
        if (disposed) return;
        if (settings != null) { settings.WindowState = WindowState.Normal; settings.Activate(); return; }
        generation++; pending = false; StopHooks(); editing = true;
        // If building the window throws, the catch clears the flags, reinstalls the hooks through
        // Configure, then rethrows.
        try {
            // Loaded separately from Configure; the Bytes in this state are what Save compares
            // with the file on disk.
            var state = GestureFile.Load(Path.Combine(Store.Home, "gesture.json"));
            var window = new Window { Title = "方向手势设置", Width = 620, Height = 720, MinWidth = 480, MinHeight = 440, ShowInTaskbar = true, Topmost = true,
                FontFamily = new FontFamily("Microsoft YaHei UI"), FontSize = 13,
                Background = new SolidColorBrush(Color.FromRgb(246, 245, 242)), WindowStartupLocation = WindowStartupLocation.CenterScreen };
            if (app.Main != null && app.Main.IsVisible) { window.Owner = app.Main; window.WindowStartupLocation = WindowStartupLocation.CenterOwner; }
            settings = window;
            // Runs however the window closes, including from Dispose, in which case Configure is
            // skipped.
            window.Closed += delegate { settings = null; editing = false; if (!disposed) Configure(); };
            var root = new DockPanel { Margin = new Thickness(24) }; window.Content = root;
            var header = new StackPanel(); DockPanel.SetDock(header, Dock.Top); root.Children.Add(header);
            header.Children.Add(new TextBlock { Text = "方向手势 · 基础方向组合", FontSize = 21 });
            header.Children.Add(new TextBlock { Text = "按住右键移动，松开后运行。U 上 / D 下 / L 左 / R 右。\n"
                + "支持单方向和两个不同方向的组合；每段均需达到阈值。\nEsc 或其他按键取消。受暂停与进程黑名单控制。",
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 12), Foreground = Brushes.DimGray });
            // After a read error, the checkbox, threshold box, combo boxes and Save are all
            // disabled, and the notice shows the error instead.
            var enabled = new CheckBox { Content = "启用全局右键方向手势（默认关闭）", IsChecked = state.Document.Enabled,
                IsEnabled = state.Error == null, Margin = new Thickness(0, 0, 0, 12) }; header.Children.Add(enabled);
            var thresholdRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 14) };
            thresholdRow.Children.Add(new TextBlock { Text = "每段距离（20～160 像素）", VerticalAlignment = VerticalAlignment.Center });
            var threshold = new TextBox { Text = state.Document.Threshold.ToString(), Width = 70, Padding = new Thickness(6), Margin = new Thickness(12, 0, 0, 0), IsEnabled = state.Error == null };
            thresholdRow.Children.Add(threshold); header.Children.Add(thresholdRow);
            var footer = new StackPanel(); DockPanel.SetDock(footer, Dock.Bottom); root.Children.Add(footer);
            var notice = new TextBlock { Text = state.Error ?? "选择动作不会执行。普通右击、未匹配和已取消的拖动仍交给原软件。\n仅在完整匹配后拦截右键抬起；按下时弹出的菜单无法撤回。", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 12), Foreground = state.Error == null ? Brushes.DimGray : Brushes.Firebrick };
            footer.Children.Add(new ScrollViewer { Content = notice, MaxHeight = 120, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right }; footer.Children.Add(buttons);
            var cancel = new Button { Content = "取消", Padding = new Thickness(18, 7, 18, 7), Margin = new Thickness(0, 0, 10, 0) };
            cancel.Click += delegate { window.Close(); }; buttons.Children.Add(cancel);
            var save = new Button { Content = "保存", Padding = new Thickness(18, 7, 18, 7), IsEnabled = state.Error == null }; buttons.Children.Add(save);
            var rows = new StackPanel(); var scroll = new ScrollViewer { Content = rows, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }; root.Children.Add(scroll);
            // The first choice is the empty slot with a null id. liveChoices removes duplicate ids
            // so each action appears once.
            var choices = new List<Choice> { new Choice { Id = null, Label = "（空，不触发）" } }; var liveChoices = new HashSet<string>(StringComparer.Ordinal);
            foreach (var action in Actions()) {
                // Unrunnable actions are still offered, with a marker, so an existing binding to
                // one is shown rather than lost.
                if (action != null && !string.IsNullOrWhiteSpace(action.Id) && liveChoices.Add(action.Id))
                    choices.Add(new Choice { Id = action.Id, Label = (action.Scene ?? "未分类") + " · " + (action.Title ?? "未命名动作") + (GestureRules.Runnable(action) ? "" : "（不可运行）") });
            }
            // Ids bound in the file but missing from the action list get their own entry, so
            // opening the window and saving does not clear them.
            foreach (var orphanId in state.Document.Bindings.Values)
                if (!string.IsNullOrWhiteSpace(orphanId) && liveChoices.Add(orphanId))
                    choices.Add(new Choice { Id = orphanId, Label = "（动作已删除） " + orphanId });
            var boxes = new Dictionary<string, ComboBox>(StringComparer.Ordinal);
            foreach (var sequence in GestureRules.Sequences) {
                var row = new Grid { Margin = new Thickness(0, 0, 0, 8) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(55) }); row.ColumnDefinitions.Add(new ColumnDefinition());
                rows.Children.Add(row);
                row.Children.Add(new TextBlock { Text = sequence, VerticalAlignment = VerticalAlignment.Center });
                string selectedId; state.Document.Bindings.TryGetValue(sequence, out selectedId);
                // Falls back to the empty choice when no entry matches, for example a
                // whitespace-only id, which is never added as a choice.
                var box = new ComboBox { ItemsSource = choices, DisplayMemberPath = "Label", MinHeight = 30, IsEnabled = state.Error == null,
                    SelectedItem = choices.FirstOrDefault(delegate(Choice choice) { return string.Equals(choice.Id, selectedId, StringComparison.Ordinal); }) ?? choices[0] };
                AutomationProperties.SetName(box, sequence + " 手势动作"); Grid.SetColumn(box, 1); row.Children.Add(box); boxes.Add(sequence, box);
            }
            save.Click += delegate {
                try {
                    // Same 20 to 160 range as Validate. Throwing here keeps the window open and
                    // shows the message in the notice.
                    int value; if (!int.TryParse(threshold.Text, out value) || value < 20 || value > 160) throw new ArgumentException("每段距离请输入 20～160 的整数。");
                    var doc = new GestureDocument { Enabled = enabled.IsChecked == true, Threshold = value };
                    // Every sequence row is written, with null for an empty slot, so the saved
                    // file lists all sixteen sequences.
                    foreach (var pair in boxes) { var choice = pair.Value.SelectedItem as Choice; doc.Bindings.Add(pair.Key, choice == null ? null : choice.Id); }
                    // Save throws if the file changed on disk since this window loaded it. Close
                    // runs only on success and then triggers Configure.
                    GestureFile.Save(state, doc); if (app.Main != null) app.Main.Status("方向手势设置已保存。"); window.Close();
                } catch (Exception error) { notice.Foreground = Brushes.Firebrick; notice.Text = "保存失败，原文件已保留。\n" + error.Message; }
            };
            // Esc closes the window unless a combo box dropdown is open, in which case Esc is left
            // to close the dropdown.
            window.PreviewKeyDown += delegate(object sender, KeyEventArgs e) { if (e.Key == Key.Escape && !boxes.Values.Any(delegate(ComboBox box) { return box.IsDropDownOpen; })) { e.Handled = true; window.Close(); } };
            window.Show(); window.Activate();
        } catch { settings = null; editing = false; Configure(); throw; }
    }
    public void Dispose() {
        if (!app.Dispatcher.CheckAccess()) {
            // Called from another thread, this blocks until the UI thread has disposed. Once
            // dispatcher shutdown has started, it returns without releasing anything.
            if (!app.Dispatcher.HasShutdownStarted && !app.Dispatcher.HasShutdownFinished) app.Dispatcher.Invoke((Action)Dispose);
            return;
        }
        if (disposed) return;
        // Raising generation drops any posted dispatch. Closing the settings window runs its
        // Closed handler, which skips Configure because disposed is already set.
        disposed = true; generation++; pending = false; StopHooks(); if (settings != null) settings.Close();
    }
    [StructLayout(LayoutKind.Sequential)] private struct PointData { public int X, Y; }
    /// <summary>
    /// Sequential layout matching the low-level mouse hook data; only Point and Flags are read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct MouseData { public PointData Point; public uint Mouse; public uint Flags, Time; public nuint Extra; }
    /// <summary>
    /// Sequential layout matching the low-level keyboard hook data; only Key is read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct KeyData { public uint Key, Scan, Flags, Time; public nuint Extra; }
    /// <summary>
    /// Item type for the combo boxes; Label is shown through DisplayMemberPath and Id is what gets
    /// saved.
    /// </summary>
    private sealed class Choice { public string Id { get; set; } public string Label { get; set; } }
    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error report why installing or removing a hook failed.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SetWindowsHookEx", CharSet = CharSet.Auto, SetLastError = true)] private static extern nint SetHook(int kind, Native.HookProc callback, nint module, uint thread);
    [DllImport("user32.dll", EntryPoint = "UnhookWindowsHookEx", SetLastError = true)] private static extern bool RemoveHook(nint hook);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint window, out uint pid);
}

/// <summary>
/// Sequences, eligibility and action checks shared by the gesture hook, the settings window and
/// the gesture.json validation of a sync bundle.
/// </summary>
public static class GestureRules {
    /// <summary>
    /// The four single directions and every ordered pair of two different ones, in the order the
    /// settings window lists them. U is up on screen, where y grows downward.
    /// </summary>
    public static readonly string[] Sequences = { "U", "D", "L", "R", "UD", "UL", "UR", "DU", "DL", "DR", "LU", "LD", "LR", "RU", "RD", "RL" };
    /// <summary>
    /// Exact ordinal lookup, so null, "u", "URD" and "UU" are all invalid.
    /// </summary>
    public static bool ValidSequence(string sequence) { return sequence != null && Array.IndexOf(Sequences, sequence) >= 0; }
    /// <summary>
    /// False for a blank process name, this program's own process, and a process on the blocked
    /// list, which uses the same matching as the other triggers.
    /// </summary>
    public static bool IsEligible(bool enabled, bool paused, string blockedProcesses, string process, int pid, int ownPid) {
        // The hook always passes true for enabled, because Ready has already checked
        // document.Enabled.
        return enabled && !paused && !string.IsNullOrWhiteSpace(process) && pid != ownPid && !TriggerRules.IsBlocked(blockedProcesses, process);
    }
    /// <summary>Ids (ordinal) of the actions that can run; actions with a blank id are left out.</summary>
    public static ISet<string> LiveIds(IEnumerable<ActionSpec> actions) {
        // Ordinal set, so ids that differ only by case count as different actions.
        return new HashSet<string>(actions.Where(a => Runnable(a) && !string.IsNullOrWhiteSpace(a.Id)).Select(a => a.Id), StringComparer.Ordinal);
    }
    /// <summary>
    /// An action can run only when it exists, carries no Unsupported text, and has at least one
    /// step.
    /// </summary>
    public static bool Runnable(ActionSpec action) { return action != null && string.IsNullOrEmpty(action.Unsupported) && action.Steps != null && action.Steps.Count > 0; }
}
/// <summary>The content of gesture.json. Bindings maps a sequence to an action id, or to null for an empty slot.</summary>
public sealed class GestureDocument {
    public bool Enabled { get; set; }
    public int Threshold { get; set; }
    public Dictionary<string, string> Bindings { get; set; }
    /// <summary>
    /// The default threshold of 40 matches the placeholder stroke. Bindings use ordinal keys, like
    /// Sequences.
    /// </summary>
    public GestureDocument() { Threshold = 40; Bindings = new Dictionary<string, string>(StringComparer.Ordinal); }
}
/// <summary>
/// Consume starts false, so a decision that is never filled in lets the event pass.
/// </summary>
public sealed class GestureDecision { public bool Consume { get; set; } public string ActionId { get; set; } public string Sequence { get; set; } }
/// <summary>
/// Tracks one right-button stroke. Only a completed, allowed and bound release is consumed; every
/// other event passes through to the program under the pointer.
/// </summary>
public sealed class GestureState {
    private const int WmMouseMove = 512, WmRButtonDown = 516, WmRButtonUp = 517;
    private readonly int threshold;
    private readonly IDictionary<string, string> bindings;
    /// <summary>
    /// The point where the current segment began; it is reset at the press and after each counted
    /// segment.
    /// </summary>
    private int cornerX, cornerY;
    public GestureState(int threshold, IDictionary<string, string> bindings) {
        this.threshold = threshold; this.bindings = bindings ?? new Dictionary<string, string>(StringComparer.Ordinal); Sequence = "";
    }
    public bool Active { get; private set; }
    /// <summary>The directions so far; a third different direction makes it three letters long, which matches nothing.</summary>
    public string Sequence { get; private set; }
    public void Cancel() { Active = false; Sequence = ""; }
    /// <summary>
    /// With threshold 40 and a press at (100,100), a move to (130,110) gives max(30,10) &lt; 40, so
    /// nothing happens. A move to (145,120) gives R and the corner moves there; (150,170) then
    /// gives dy 50, which is D, making "RD". A release then consumes only if "RD" is bound to a
    /// live id.
    /// </summary>
    public GestureDecision Accept(int message, int x, int y, long milliseconds, bool allowed, ISet<string> liveIds) {
        var decision = new GestureDecision();
        if (message == WmRButtonDown) {
            // The press always passes: a menu the target shows on press cannot be withdrawn later.
            Cancel(); if (allowed) { Active = true; cornerX = x; cornerY = y; }
        } else if (Active && (message == WmMouseMove || message == WmRButtonUp) && !allowed) {
            // A disallowed move or release during a stroke ends it; the release is then not
            // consumed.
            Cancel();
        } else if (Active && message == WmMouseMove) {
            int dx = x - cornerX, dy = y - cornerY;
            // A segment counts once the pointer travels the threshold along the dominant axis from
            // the last corner; the corner then moves to the pointer.
            if (Math.Max(Math.Abs(dx), Math.Abs(dy)) < threshold) return decision;
            // Ties go to the horizontal axis, so dx -40 with dy 40 gives L. Screen y grows
            // downward, so a positive dy is D.
            string direction = Math.Abs(dx) >= Math.Abs(dy) ? (dx > 0 ? "R" : "L") : (dy > 0 ? "D" : "U");
            cornerX = x; cornerY = y;
            // Repeating the last direction adds nothing, so R, R stays "R". The length cap stops
            // growth at three letters, for example U, D, U gives "UDU", which ValidSequence
            // rejects.
            if (!Sequence.EndsWith(direction, StringComparison.Ordinal) && Sequence.Length < 3) Sequence += direction;
        } else if (Active && message == WmRButtonUp) {
            // The stroke ends before the match is checked, so the next press starts clean whether
            // or not this release is consumed.
            string sequence = Sequence, id; Cancel();
            // A null liveIds, passed for a disallowed release, never matches, and neither does an
            // empty slot.
            if (GestureRules.ValidSequence(sequence) && bindings.TryGetValue(sequence, out id) && id != null && liveIds != null && liveIds.Contains(id)) {
                decision.Consume = true; decision.ActionId = id; decision.Sequence = sequence;
            }
        }
        return decision;
    }
}
/// <summary>What GestureFile.Load found. Bytes is null when no file existed; Save compares them with the disk.</summary>
public sealed class GestureLoadState {
    internal string Path;
    internal byte[] Bytes;
    public GestureDocument Document { get; internal set; }
    public string Error { get; internal set; }
}
/// <summary>Reads and writes gesture.json. A file that cannot be read is reported and never overwritten.</summary>
public static class GestureFile {
    /// <summary>
    /// One 64 KB limit applies both to reading and to the serialized output on save.
    /// </summary>
    private const int MaxBytes = 64 * 1024;
    /// <summary>
    /// No BOM is written, and decoding throws on invalid byte sequences instead of replacing them.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
    /// <summary>
    /// The only top-level keys Parse accepts.
    /// </summary>
    private static readonly string[] Keys = { "Version", "Enabled", "Threshold", "Bindings" };
    /// <summary>A missing file or folder gives null.</summary>
    private static byte[] Read(string path) {
        try {
            using (var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var copy = new MemoryStream()) {
                // The length is checked before copying so an oversized file is never read into
                // memory.
                if (source.Length > MaxBytes) throw new InvalidDataException("gesture.json 超过 64 KB。");
                source.CopyTo(copy);
                // Checked again because the file can grow between the length test and the read.
                if (copy.Length > MaxBytes) throw new InvalidDataException("gesture.json 超过 64 KB。");
                // Other IO errors, such as access denied or a sharing violation, are not caught
                // here and reach Load, which records them as the Error.
                return copy.ToArray();
            }
        } catch (FileNotFoundException) { return null; } catch (DirectoryNotFoundException) { return null; }
    }
    /// <summary>Runs on load and on save, with the same rules as gesture.json in a sync bundle.</summary>
    private static void Validate(GestureDocument document) {
        // Shared by Parse and Save, so a file that Save writes always passes the checks in Load.
        if (document == null || document.Threshold < 20 || document.Threshold > 160) throw new InvalidDataException("每段距离必须为 20～160 像素。");
        if (document.Bindings == null || document.Bindings.Keys.Any(key => !GestureRules.ValidSequence(key))) throw new InvalidDataException("手势绑定含未知的方向组合。");
    }
    private static GestureDocument Parse(byte[] bytes) {
        // The strict decoder throws on invalid UTF-8; a leading BOM is dropped.
        var root = Store.Json().DeserializeObject(Utf8.GetString(bytes).TrimStart('\uFEFF')) as IDictionary<string, object>;
        // Top-level JSON that is not an object becomes a null root and is rejected with the
        // version error.
        object version, enabled, threshold, bindings;
        // Unknown keys reject the file rather than being dropped by the next save.
        if (root == null || root.Keys.Any(key => !Keys.Contains(key, StringComparer.Ordinal)) || !root.TryGetValue("Version", out version) || !(version is int) || (int)version != 1)
            throw new InvalidDataException("需要 Version=1，且只能包含 Version、Enabled、Threshold、Bindings。");
        if (!root.TryGetValue("Enabled", out enabled) || !(enabled is bool) || !root.TryGetValue("Threshold", out threshold) || !(threshold is int)
            || !root.TryGetValue("Bindings", out bindings) || !(bindings is IDictionary<string, object>))
            throw new InvalidDataException("Enabled、Threshold 或 Bindings 缺失或类型不对。");
        // Enabled, Threshold and Bindings must all be present with the exact types; nothing is
        // filled in from defaults.
        var document = new GestureDocument { Enabled = (bool)enabled, Threshold = (int)threshold };
        foreach (var pair in (IDictionary<string, object>)bindings) {
            // Each value must be a string id or null; numbers, arrays or objects reject the whole
            // file.
            if (pair.Value != null && !(pair.Value is string)) throw new InvalidDataException("手势绑定只能保存动作 ID 或 null。");
            document.Bindings[pair.Key] = (string)pair.Value;
        }
        // Runs after the document is built, catching an out-of-range threshold or a key that is
        // not a known sequence.
        Validate(document);
        return document;
    }
    /// <summary>A missing file gives the defaults. Any other failure gives the defaults with an Error naming the file.</summary>
    public static GestureLoadState Load(string path) {
        // Defaults are set first so that every failure still returns a usable, disabled-by-default
        // document.
        var state = new GestureLoadState { Path = path, Document = new GestureDocument() };
        try {
            // A missing file leaves Bytes null and the defaults in place, with no Error.
            state.Bytes = Read(path);
            if (state.Bytes != null) state.Document = Parse(state.Bytes);
        } catch (Exception error) { state.Error = "无法读取方向手势配置，原文件已保留。修复或移走该文件后重新打开设置。\n" + path + "\n" + error.Message; }
        return state;
    }
    private static void CheckUnchanged(GestureLoadState state, string path) {
        byte[] current = Read(path);
        // Both absent counts as unchanged. One absent and one present, or different bytes, throws;
        // for example, a file created by another process after a Load that found none.
        if ((current == null) != (state.Bytes == null) || (current != null && !current.SequenceEqual(state.Bytes)))
            throw new IOException("gesture.json 已被其他操作修改。请关闭设置，重新打开后再保存；原文件已保留。");
    }
    /// <summary>
    /// Writes a temporary file in the same folder and swaps it in only while the file on disk
    /// still holds the bytes that were loaded; null bytes mean the file must still be absent.
    /// </summary>
    public static void Save(GestureLoadState state, GestureDocument document) {
        // A state loaded with an Error can never be saved, so an unreadable file is never
        // overwritten.
        if (state == null || state.Error != null) throw new InvalidOperationException("不能覆盖未能读取的方向手势配置。");
        Validate(document);
        // Serialized before the disk is touched, so a failure here leaves everything unchanged.
        byte[] bytes = Utf8.GetBytes(Store.Json().Serialize(new Dictionary<string, object> {
            { "Version", 1 }, { "Enabled", document.Enabled }, { "Threshold", document.Threshold }, { "Bindings", document.Bindings } }));
        // Checked before any disk access; the same limit Read enforces, so an oversized file is
        // never written.
        if (bytes.Length > MaxBytes) throw new InvalidDataException("方向手势配置超过 64 KB，未保存。");
        string path = Path.GetFullPath(state.Path), directory = Path.GetDirectoryName(path);
        // First comparison before anything is written, so a changed file stops the save with no
        // temporary file left behind.
        CheckUnchanged(state, path);
        // Creates the folder when gesture.json has never existed, so the temporary file can be
        // created next to it.
        Directory.CreateDirectory(directory);
        // Same folder keeps Move/Replace on one volume; CreateNew never reuses an existing file.
        string temp = Path.Combine(directory, ".gesture-" + Guid.NewGuid().ToString("N") + ".tmp");
        // The finally deletes the temporary file only if it is still there, meaning a step before
        // the swap failed; after a successful Move or Replace that name no longer exists.
        try {
            // Flush(true) pushes the bytes to disk before the swap, so the replaced file never has
            // partial content from this write.
            using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { output.Write(bytes, 0, bytes.Length); output.Flush(true); }
            // Checked again after writing, to narrow the gap before the swap.
            CheckUnchanged(state, path);
            // File.Move fails if a file appeared meanwhile; File.Replace needs an existing target.
            if (state.Bytes == null) File.Move(temp, path); else File.Replace(temp, path, null);
            // The state now matches the disk, so a later save compares against what was written.
            state.Bytes = bytes; state.Document = document;
        } finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
}
