/*
 * Edits a copy of an action in a modal window, so the original is never changed: a JSON round trip
 * copies it, and both the step list and the header fields write into that copy. The left ListBox
 * shows one label per step, and the right-hand fields show the selected step; the shared `items`
 * list, the ListBox selection and the `switching` flag keep the two sides in step. Field edits go
 * straight into the selected step, and Flush copies them again before the list changes or the
 * action is saved. Result only holds the finished action after a successful save sets
 * DialogResult.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using Fingertip;

namespace Fingertip {
public class ActionEditor : Window {
    /// <summary>
    /// For a new action this starts empty, with its scene set to initialScene or "全局"; otherwise it
    /// is the deep copy.
    /// </summary>
    public ActionSpec Result;
    TextBox title, desc, glyph, value, args;
    ComboBox scene, kind;
    ListBox steps;
    List<Step> items;
    /// <summary>
    /// Set while LoadStep fills the fields from code, so the change handlers don't write those
    /// values back into a step.
    /// </summary>
    bool switching;

    public ActionEditor(ToolboxApp app, ActionSpec original, string initialScene = null) {
        Title = original == null ? "新建动作" : "编辑动作 · " + original.Title;
        Width = 780; Height = 680; MinWidth = 690; MinHeight = 580;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Serializing and then deserializing gives an independent copy, so edits, even to the
        // Steps list, never reach `original`.
        Result = original == null ? new ActionSpec{ Scene = initialScene ?? "全局" } :
            Store.Json().Deserialize<ActionSpec>(Store.Json().Serialize(original));
        // This is the same list as Result.Steps, so adding, removing or moving steps edits Result
        // directly.
        items = Result.Steps;
        var root = new DockPanel { Margin = new Thickness(24) }; Content = root;
        var header = new StackPanel();
        header.Children.Add(UI.T("动作编辑器", 23, UI.Ink));
        header.Children.Add(UI.T("按顺序执行步骤 · 可插入日期、时间和剪贴板变量", 12, UI.Muted));
        var meta = new Grid { Margin = new Thickness(0,12,0,0) };
        meta.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
        meta.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
        meta.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
        title = UI.Box(Result.Title); title.ToolTip = "动作名称"; meta.Children.Add(title);
        // If Result.Scene is not among app.Data.Scenes nothing is selected, and saving then falls
        // back to "全局".
        scene = new ComboBox {
            ItemsSource = app.Data.Scenes.Select(x => x.Name), SelectedItem = Result.Scene,
            Margin = new Thickness(12,6,12,12), Padding = new Thickness(8) };
        Grid.SetColumn(scene, 1); meta.Children.Add(scene);
        glyph = UI.Box(Result.Glyph); Grid.SetColumn(glyph, 2); meta.Children.Add(glyph);
        header.Children.Add(meta);
        desc = UI.Box(Result.Description); desc.ToolTip = "动作说明"; header.Children.Add(desc);
        // An action with an Unsupported note gets a warning and a read-only view of its
        // OriginalJson.
        if (!string.IsNullOrEmpty(Result.Unsupported)) {
            var warn = UI.T(Result.Unsupported + "\n可以查看原始 JSON，或重新编写独立步骤。", 12, UI.B("#A7681E"));
            header.Children.Add(warn);
            header.Children.Add(UI.Btn("查看原始 JSON", (s,e) => {
                var w = new Window { Title = "原始 Quicker JSON · 只读", Width = 720, Height = 520,
                    Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Content = new TextBox { Text = Result.OriginalJson, IsReadOnly = true, AcceptsReturn = true,
                        TextWrapping = TextWrapping.Wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } };
                w.ShowDialog();
            }, false));
        }
        DockPanel.SetDock(header, Dock.Top); root.Children.Add(header);

        var footer = new WrapPanel { Margin = new Thickness(0,16,0,0), HorizontalAlignment = HorizontalAlignment.Right };
        footer.Children.Add(UI.Btn("取消", (s,e) => Close(), false));
        footer.Children.Add(UI.Btn("保存动作", (s,e) => {
            try {
                // Flush runs first so the selected step's current field values, including its
                // kind, are in `items` before validation.
                Flush();
                if (string.IsNullOrWhiteSpace(title.Text)) throw new Exception("动作名称不能为空。");
                Result.Title = title.Text.Trim();
                Result.Description = desc.Text;
                // An empty glyph is saved as "✦".
                Result.Glyph = string.IsNullOrEmpty(glyph.Text) ? "✦" : glyph.Text;
                Result.Scene = scene.SelectedItem == null ? "全局" : scene.SelectedItem.ToString();
                // Clearing Unsupported marks the rewritten steps as the action's real content.
                // Executor.Validate then checks them, and any exception, including the empty-title
                // one, is shown by UI.Error while the window stays open.
                Result.Steps = items; Result.Unsupported = "";
                Executor.Validate(Result);
                // Setting DialogResult closes a window opened with ShowDialog and returns true to
                // the caller.
                DialogResult = true;
            } catch (Exception ex) { UI.Error(ex); }
        }, true));
        DockPanel.SetDock(footer, Dock.Bottom); root.Children.Add(footer);

        var grid = new Grid { Margin = new Thickness(0,10,0,0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(218) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        root.Children.Add(grid);
        var left = new DockPanel(); grid.Children.Add(left);
        var tools = new WrapPanel { Margin = new Thickness(0,10,0,0) };
        // A new step is a "message" step; Refresh(items.Count-1) selects it, so it is the one
        // being edited.
        tools.Children.Add(UI.Btn("＋", (s,e) => { Flush(); items.Add(new Step("message", "新的步骤")); Refresh(items.Count-1); }, false));
        // Removing index i reselects Math.Min(i, items.Count-1): with 3 steps, removing index 2
        // selects index 1, and removing the last step gives -1, which clears and disables the
        // fields.
        tools.Children.Add(UI.Btn("−", (s,e) => { int i = steps.SelectedIndex; if (i >= 0) { items.RemoveAt(i); Refresh(Math.Min(i, items.Count-1)); } }, false));
        tools.Children.Add(UI.Btn("↑", (s,e) => Move(-1), false));
        tools.Children.Add(UI.Btn("↓", (s,e) => Move(1), false));
        DockPanel.SetDock(tools, Dock.Bottom); left.Children.Add(tools);
        steps = new ListBox { BorderBrush = UI.Line }; steps.SelectionChanged += (s,e) => LoadStep(); left.Children.Add(steps);
        var detail = new StackPanel { Margin = new Thickness(20,0,0,0) };
        Grid.SetColumn(detail,1); grid.Children.Add(detail);
        detail.Children.Add(UI.T("步骤类型", 12, UI.Muted));
        kind = new ComboBox { ItemsSource = Executor.Kinds, Padding = new Thickness(8), Margin = new Thickness(0,6,0,12) };
        // The kind is written into the step at once, so changing it takes effect without a Flush.
        kind.SelectionChanged += (s,e) => { if (!switching && steps.SelectedIndex >= 0) items[steps.SelectedIndex].Kind = Convert.ToString(kind.SelectedItem); };
        detail.Children.Add(kind);
        detail.Children.Add(UI.T("内容 / 路径 / 按键", 12, UI.Muted));
        value = UI.Box(""); value.AcceptsReturn = true; value.TextWrapping = TextWrapping.Wrap; value.Height = 120;
        value.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        value.TextChanged += (s,e) => { if (!switching && steps.SelectedIndex >= 0) items[steps.SelectedIndex].Value = value.Text; };
        detail.Children.Add(value);
        detail.Children.Add(UI.T("启动参数（仅 launch 使用）", 12, UI.Muted));
        args = UI.Box(""); args.TextChanged += (s,e) => { if (!switching && steps.SelectedIndex >= 0) items[steps.SelectedIndex].Args = args.Text; };
        detail.Children.Add(args);
        detail.Children.Add(UI.T("launch 启动程序  ·  url 打开网址  ·  folder 文件夹\nkeys 组合键  ·  text 输入文本  ·  clipboard 写剪贴板\ndelay 等待毫秒  ·  message 提示  ·  powershell 脚本\n按键示例：Ctrl+Shift+S、Alt+Up、F2\n变量：{date} {time} {clipboard} {clipboard:url}", 11, UI.Muted));
        // The first step is selected, or with no steps, nothing, which leaves the detail fields
        // disabled.
        Refresh(items.Count > 0 ? 0 : -1);
    }

    /// <summary>
    /// Returns early while fields are being loaded, before the ListBox exists, or when no step is
    /// selected.
    /// </summary>
    void Flush() {
        if (switching || steps == null || steps.SelectedIndex < 0) return;
        var s = items[steps.SelectedIndex]; s.Kind = Convert.ToString(kind.SelectedItem); s.Value = value.Text; s.Args = args.Text;
    }
    /// <summary>
    /// If the index is out of range, the fields are disabled and the text boxes cleared; the kind
    /// box keeps its last value.
    /// </summary>
    void LoadStep() {
        switching = true; int i = steps.SelectedIndex;
        bool enabled = i >= 0 && i < items.Count;
        kind.IsEnabled = value.IsEnabled = args.IsEnabled = enabled;
        if (enabled) { kind.SelectedItem = items[i].Kind; value.Text = items[i].Value; args.Text = items[i].Args; }
        else { value.Text = ""; args.Text = ""; }
        switching = false;
    }
    void Refresh(int selected) {
        switching = true; steps.ItemsSource = null;
        steps.ItemsSource = items.Select((s,i) => string.Concat(i+1, ". ", s.Kind, " · ", (s.Value ?? "").Split('\n')[0])).ToList();
        steps.SelectedIndex = selected; switching = false; LoadStep();
    }
    /// <summary>
    /// Moves the selected step by delta and keeps it selected; with no selection, or at either end
    /// (index 0 with delta -1 gives j = -1), it does nothing.
    /// </summary>
    void Move(int delta) {
        Flush(); int i = steps.SelectedIndex, j = i + delta;
        if (i < 0 || j < 0 || j >= items.Count) return;
        var item = items[i]; items.RemoveAt(i); items.Insert(j, item); Refresh(j);
    }
}
}
