using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;

namespace Fingertip
{
    /// <summary>
    /// One action step. Executor reads Args two ways: "literal" turns off placeholder expansion,
    /// and for launch steps it is passed as the command-line arguments.
    /// </summary>
    public class Step
    {
        public string Kind { get; set; }
        public string Value { get; set; }
        public string Args { get; set; }
        public Step() { Kind = "message"; Value = ""; Args = ""; }
        public Step(string k, string v) { Kind = k; Value = v; Args = ""; }
    }
    public class ActionSpec
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string Scene { get; set; }
        public string Glyph { get; set; }
        public string Color { get; set; }
        public List<Step> Steps { get; set; }
        /// <summary>
        /// A non-empty Unsupported marks an action that cannot run; Executor.Validate throws this
        /// text as the error.
        /// </summary>
        public string Unsupported { get; set; }
        public string OriginalJson { get; set; }
        public int Runs { get; set; }
        /// <summary>
        /// Id is a 32-character hex GUID; Store.Validate rejects a duplicate Id.
        /// </summary>
        public ActionSpec() { Id = Guid.NewGuid().ToString("N"); Title = "新动作"; Description = ""; Scene = "全局"; Glyph = "✦"; Color = "#4F6EF7"; Steps = new List<Step>(); Unsupported = ""; OriginalJson = ""; }
    }
    public class SceneSpec
    {
        public string Name { get; set; }
        public string Processes { get; set; }
        public SceneSpec() { Name = "新场景"; Processes = ""; }
        public SceneSpec(string n, string p) { Name = n; Processes = p; }
    }
    public class Settings
    {
        public int Version { get; set; }
        public bool MiddleMouse { get; set; }
        public List<SceneSpec> Scenes { get; set; }
        public int TriggerVersion { get; set; }
        public string MouseTrigger { get; set; }
        public bool CtrlTap { get; set; }
        public string BlockedProcesses { get; set; }
        public List<ActionSpec> Actions { get; set; }
        /// <summary>
        /// TriggerVersion is left at 0, so a loaded file without it counts as old and
        /// UpgradeTriggers resets its trigger; Defaults sets 1 itself.
        /// </summary>
        public Settings() { Version = 1; MiddleMouse = true; MouseTrigger = "middle"; BlockedProcesses = ""; Scenes = new List<SceneSpec>(); Actions = new List<ActionSpec>(); }
    }
    public static class Store
    {
        /// <summary>
        /// JSON over 4 MB or nested deeper than 64 makes deserialization throw.
        /// </summary>
        public static JavaScriptSerializer Json()
        { var j = new JavaScriptSerializer(); j.MaxJsonLength = 4 * 1024 * 1024; j.RecursionLimit = 64; return j; }

        public static string Home = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
        public static string FilePath { get { return System.IO.Path.Combine(Home, "actions.json"); } }
        /// <summary>
        /// A missing file yields the built-in defaults without writing them. Parse or validation
        /// errors throw and leave the file on disk untouched.
        /// </summary>
        public static Settings Load()
        {
            if (!System.IO.File.Exists(FilePath)) return Defaults();
            var s = Json().Deserialize<Settings>(System.IO.File.ReadAllText(FilePath, System.Text.Encoding.UTF8));
            UpgradeTriggers(s);
            Validate(s);
            return s;
        }

        /// <summary>
        /// Settings below TriggerVersion 1 are forced to the middle-mouse trigger whatever
        /// MiddleMouse holds. Newer ones only get an empty MouseTrigger derived from MiddleMouse.
        /// Null is ignored.
        /// </summary>
        public static void UpgradeTriggers(Settings s)
        {
            if (s == null) return;
            if (s.TriggerVersion < 1)
            {
                s.MiddleMouse = true;
                s.MouseTrigger = "middle";
                s.TriggerVersion = 1;
            }
            else if (string.IsNullOrEmpty(s.MouseTrigger)) s.MouseTrigger = s.MiddleMouse ? "middle" : "none";
            if (s.BlockedProcesses == null) s.BlockedProcesses = "";
        }
        /// <summary>
        /// The first bad action rejects the whole settings object. Validate also edits it: each
        /// action scene that is not listed gets an empty scene, and "全局" is inserted first only
        /// when absent, so an existing one is not moved.
        /// </summary>
        public static void Validate(Settings s)
        {
            if (s == null || s.Version != 1 || s.Scenes == null || s.Actions == null) throw new Exception("配置格式不支持。原文件已保留。");
            if (s.Actions.Count > 5000) throw new Exception("动作不能超过 5000 个。");
            var ids = new HashSet<string>();
            foreach (var q in s.Actions)
            {
                if (q == null || string.IsNullOrWhiteSpace(q.Title) || string.IsNullOrWhiteSpace(q.Scene) ||
                    string.IsNullOrWhiteSpace(q.Id) || !ids.Add(q.Id) || q.Steps == null || q.Steps.Any(x => x == null)) throw new Exception("动作数据无效或 ID 重复。");
                if (!s.Scenes.Any(x => x.Name == q.Scene)) s.Scenes.Add(new SceneSpec(q.Scene ?? "全局", ""));
            }
            if (!s.Scenes.Any(x => x.Name == "全局")) s.Scenes.Insert(0, new SceneSpec("全局", ""));
        }
        /// <summary>
        /// Validate runs first, so invalid settings never reach disk and the scenes it adds are
        /// saved. Writing to .tmp first means a failed write leaves actions.json as it was.
        /// </summary>
        public static void Save(Settings s)
        {
            Validate(s);
            System.IO.Directory.CreateDirectory(Home);
            string tmp = FilePath + ".tmp";
            // UTF-8 without a byte order mark.
            System.IO.File.WriteAllText(tmp, Json().Serialize(s), new System.Text.UTF8Encoding(false));
            // File.Replace needs an existing destination and keeps the old file as .bak; the first
            // save has nothing to replace, so it moves instead.
            if (System.IO.File.Exists(FilePath)) System.IO.File.Replace(tmp, FilePath, FilePath + ".bak");
            else System.IO.File.Move(tmp, FilePath);
        }
        static ActionSpec A(string title, string glyph, string scene, string kind, string value, string desc)
        {
            return new ActionSpec { Title = title, Glyph = glyph, Scene = scene, Description = desc,
                Steps = new List<Step> { new Step(kind, value) } };
        }
        public static Settings Defaults()
        {
            var s = new Settings();
            // Marks the defaults as already upgraded, so UpgradeTriggers leaves their trigger
            // alone.
            s.TriggerVersion = 1;
            s.Scenes.AddRange(new[] {
                new SceneSpec("全局", ""), new SceneSpec("通用", ""), new SceneSpec("浏览器", "chrome;msedge;firefox"),
                new SceneSpec("资源管理器", "explorer"), new SceneSpec("办公", "winword;excel;powerpnt;wps;et;wpp"),
                new SceneSpec("文本编辑", "notepad;code") });
            s.Actions.AddRange(new[] {
                A("复制", "⧉", "全局", "keys", "Ctrl+C", "复制当前选中内容"),
                A("粘贴", "▣", "全局", "keys", "Ctrl+V", "粘贴到原来窗口"),
                A("剪切", "✂", "全局", "keys", "Ctrl+X", "剪切当前选中内容"),
                A("撤销", "↶", "全局", "keys", "Ctrl+Z", "撤销上一步"),
                A("全选", "▤", "全局", "keys", "Ctrl+A", "选中全部内容"),
                A("保存", "▣", "全局", "keys", "Ctrl+S", "保存当前文档"),
                A("记事本", "✎", "全局", "launch", "notepad.exe", "打开 Windows 记事本"),
                A("计算器", "⊞", "全局", "launch", "calc.exe", "打开 Windows 计算器"),
                A("文件管理", "▰", "全局", "launch", "explorer.exe", "打开资源管理器"),
                A("日期时间", "◷", "全局", "text", "{date} {time}", "在当前输入框输入本地日期与时间"),
                A("复制日期", "◴", "全局", "clipboard", "{date}", "将日期复制到剪贴板"),
                A("示例流程", "⌘", "全局", "clipboard", "工作记录 {date}", "多步骤：复制日期、等待、提示"),
                A("百度搜索", "⌕", "通用", "url", "https://www.baidu.com/s?wd={clipboard:url}", "搜索剪贴板中的文字"),
                A("必应搜索", "◎", "通用", "url", "https://www.bing.com/search?q={clipboard:url}", "用必应搜索剪贴板"),
                A("下载文件夹", "↓", "通用", "folder", System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"), "打开下载文件夹"),
                A("桌面文件夹", "▦", "通用", "folder", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "打开桌面文件夹"),
                A("我的文档", "▱", "通用", "folder", Environment.GetFolderPath(Environment.SpecialFolder.Personal), "打开文档文件夹"),
                A("帮助说明", "?", "通用", "message", "Ctrl + Alt + Q 唤出面板；Esc 隐藏。\n右键动作可编辑、复制、移动。\n支持全局区 + 按前台软件匹配的场景。\n导入 Quicker JSON 时会先展示兼容性预览。", "查看快捷操作说明"),
                A("新建标签", "+", "浏览器", "keys", "Ctrl+T", "新建浏览器标签"),
                A("关闭标签", "×", "浏览器", "keys", "Ctrl+W", "关闭当前标签"),
                A("恢复标签", "↶", "浏览器", "keys", "Ctrl+Shift+T", "恢复刚关闭的标签"),
                A("地址栏", "⌕", "浏览器", "keys", "Ctrl+L", "选中浏览器地址"),
                A("向上一级", "↑", "资源管理器", "keys", "Alt+Up", "打开上一级文件夹"),
                A("新建文件夹", "+", "资源管理器", "keys", "Ctrl+Shift+N", "创建新文件夹"),
                A("重命名", "✎", "资源管理器", "keys", "F2", "重命名选中项目"),
                A("查找", "⌕", "办公", "keys", "Ctrl+F", "查找文档"),
                A("加粗", "B", "办公", "keys", "Ctrl+B", "切换加粗"),
                A("另存为", "▣", "办公", "keys", "F12", "另存为文档"),
                A("查找", "⌕", "文本编辑", "keys", "Ctrl+F", "查找文本"),
                A("替换", "↔", "文本编辑", "keys", "Ctrl+H", "查找并替换")
            });
            // First throws unless an action has this title. The sample ends up with three steps:
            // clipboard, a 250 ms delay, then a message.
            var sample = s.Actions.First(x => x.Title == "示例流程"); sample.Steps.Add(new Step("delay", "250")); sample.Steps.Add(new Step("message", "工作记录日期已复制：{date}"));
            return s;
        }
        /// <summary>
        /// Scenes are tried in list order and the first match wins. Scenes with no processes never
        /// match, and no match gives "通用". Entries split on ';' or ',', are trimmed, lose ".exe"
        /// (case-sensitive), then compare ignoring case: "Code.exe" matches process "code".
        /// </summary>
        public static string MatchScene(Settings s, string process)
        {
            var scene = s.Scenes.Where(x => !string.IsNullOrWhiteSpace(x.Processes))
                .FirstOrDefault(x => x.Processes.Split(new[] { ';', ',' }).Any(p => string.Equals(p.Trim().Replace(".exe", ""), process, StringComparison.OrdinalIgnoreCase)));
            return scene == null ? "通用" : scene.Name;
        }
    }
}
