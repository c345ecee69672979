/*
 * Converts a deserialized Quicker action dictionary into an ActionSpec whose Steps cover URL,
 * file, folder, program, text, key-sequence and composite actions. Every unsupported option raises
 * an InvalidOperationException through Need. ConvertAction catches it, clears the steps and
 * records the reason in Unsupported, while Title, Glyph and OriginalJson stay filled. Composite
 * actions recurse into their children up to depth 16 and flatten their steps. ParseKeySequence
 * turns line-based key scripts into keys, delay and text steps, and both paths are capped at 100
 * steps.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Fingertip
{
    public static class QuickerActionImport
    {
        /// <summary>
        /// A missing key or a null value gives "". Other values are formatted with the invariant
        /// culture, so a boolean true becomes "True".
        /// </summary>
        private static string S(IDictionary<string, object> d, string key)
        {
            object value;
            return d.TryGetValue(key, out value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) : "";
        }

        /// <summary>
        /// Only a case-insensitive "true" counts, so both a boolean true and the string "true"
        /// pass; anything else is false.
        /// </summary>
        private static bool Flag(IDictionary<string, object> d, string key)
        {
            return S(d, key).Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        private static bool EmptyOrFalse(string value)
        {
            return string.IsNullOrEmpty(value) || value.Equals("false", StringComparison.OrdinalIgnoreCase);
        }

        private static void Need(bool condition, string why)
        {
            if (!condition) throw new InvalidOperationException(why);
        }

        /// <summary>
        /// Data and Path may both hold the target. If both are non-empty they must be equal, and
        /// Data is preferred.
        /// </summary>
        private static string Target(IDictionary<string, object> d)
        {
            string data = S(d, "Data"), path = S(d, "Path");
            Need(data == "" || path == "" || data == path, "动作的 Data 与 Path 含不同目标，不能自动选择。");
            return data != "" ? data : path;
        }

        /// <summary>
        /// Steps built here carry Args "literal". A launch step for a file is built without it, and
        /// its target is screened by HasToolboxVariable instead.
        /// </summary>
        private static Step Literal(string kind, string value)
        {
            return new Step(kind, value) { Args = "literal" };
        }

        public static ActionSpec ConvertAction(IDictionary<string, object> data)
        {
            return ConvertAction(data, 0);
        }

        private static ActionSpec ConvertAction(IDictionary<string, object> data, int depth)
        {
            // This throw sits outside the try. A null top-level action therefore reaches the
            // caller, while a null or non-dictionary child is caught by the parent's handler and
            // marks the parent unsupported.
            if (data == null) throw new ArgumentException("动作数据不能为空。");
            int type;
            var a = new ActionSpec {
                Title = S(data, "Title"),
                Description = S(data, "Description"),
                Scene = "导入动作",
                Glyph = S(data, "Icon"),
                OriginalJson = Store.Json().Serialize(data)
            };
            // Defaults are filled before validation, so even an unsupported action has a title and
            // glyph to show.
            if (string.IsNullOrWhiteSpace(a.Title)) a.Title = "导入动作";
            if (string.IsNullOrEmpty(a.Glyph)) a.Glyph = "↓";
            try {
                Need(int.TryParse(S(data, "ActionType"), out type), "Quicker ActionType 必须是数字。");
                // The root is depth 0, so at most 16 nested levels are accepted; a child at depth
                // 17 fails.
                Need(depth <= 16, "动作嵌套超过 16 层。");
                Need(!Flag(data, "UseTemplate"), "动作引用 Quicker 模板，暂不能独立运行。");
                Need(string.IsNullOrEmpty(S(data, "ContextMenuData")), "动作包含自定义菜单，暂未适配。");
                string target = Target(data), cmdArgs = S(data, "Data2"), admin = S(data, "Data3");
                object childrenValue; object[] children;
                data.TryGetValue("Children", out childrenValue); children = childrenValue as object[];
                // A Children entry must be an array. An empty array is allowed for any type, but a
                // non-empty one only for composite type 21.
                Need(childrenValue == null || (children != null && (children.Length == 0 || type == 21)), "动作含未支持的子动作结构。");
                switch (type)
                {
                case 2:
                    Need(target != "" && cmdArgs == "" && admin == "", "网址动作的目标或指定浏览器参数暂未适配。");
                    a.Steps.Add(Literal("url", target));
                    break;
                case 4:
                case 12:
                    Need(target != "" && cmdArgs == "" && admin == "", "文件或文件夹动作参数暂未适配。");
                    // Folder steps are literal, so only a file launch is rejected when its name
                    // contains a marker such as "{date}".
                    Need(type == 12 || !HasToolboxVariable(target), "文件名包含需要保持字面量的工具箱变量标记，暂未适配。");
                    a.Steps.Add(type == 12 ? Literal("folder", target) : new Step("launch", target));
                    break;
                case 11:
                    var launch = new Step("launch", target);
                    // A "json:" prefix carries a JSON object of launch options. Unknown keys are
                    // refused, and every known option besides FileName, Arguments and a normal
                    // WindowStyle must be empty or false. Settings such as a WorkingDir are
                    // therefore rejected rather than dropped.
                    if (target.StartsWith("json:", StringComparison.Ordinal))
                    {
                        Need(cmdArgs == "" && admin == "", "程序动作含重复的旧版参数。");
                        var obj = Store.Json().DeserializeObject(target.Substring(5)) as IDictionary<string, object>;
                        Need(obj != null, "程序参数 JSON 无效。");
                        string[] known = { "FileName", "Arguments", "RunAsAdmin", "WaitForExit", "WindowStyle",
                            "SetWorkingDir", "WorkingDir", "AlternativePaths",
                            "ActivateWindowIfRunning", "ActivateWindowHotkey" };
                        Need(obj.Keys.All(k => known.Contains(k)), "程序含尚未识别的启动选项。");
                        foreach (string key in new[] { "RunAsAdmin", "WaitForExit", "SetWorkingDir", "ActivateWindowIfRunning" })
                            Need(EmptyOrFalse(S(obj, key)), "程序选项 " + key + " 暂未适配。");
                        foreach (string key in new[] { "WorkingDir", "AlternativePaths", "ActivateWindowHotkey" })
                            Need(S(obj, key) == "", "程序选项 " + key + " 暂未适配。");
                        string style = S(obj, "WindowStyle");
                        Need(style == "" || style == "Normal" || style == "0", "程序的窗口显示方式暂未适配。");
                        launch.Value = S(obj, "FileName"); launch.Args = S(obj, "Arguments");
                    }
                    else { Need(EmptyOrFalse(admin), "原动作要求管理员权限，暂未适配。"); launch.Args = cmdArgs; }
                    Need(!string.IsNullOrWhiteSpace(launch.Value), "程序路径不能为空。");
                    Need(!HasToolboxVariable(launch.Value), "程序路径包含需要保持字面量的工具箱变量标记，暂未适配。");
                    a.Steps.Add(launch);
                    break;
                case 6:
                    Need(S(data, "Path") == "" && S(data, "Data") != "", "文本内容为空或含额外路径参数。");
                    Need(EmptyOrFalse(cmdArgs) || cmdArgs.Equals("true", StringComparison.OrdinalIgnoreCase), "文本换行参数无效。");
                    Need(EmptyOrFalse(admin) || admin.Equals("true", StringComparison.OrdinalIgnoreCase), "文本输入方式无效。");
                    // Data2 "true" appends a line break. Data3 "true" pastes through the clipboard
                    // instead of typing. For example, Data "hi" with both set gives a clipboard
                    // step "hi\n" followed by keys Ctrl+V.
                    if (Flag(data, "Data2")) target += "\n";
                    if (Flag(data, "Data3")) {
                        a.Steps.Add(Literal("clipboard", target)); a.Steps.Add(new Step("keys", "Ctrl+V"));
                    } else a.Steps.Add(Literal("text", target));
                    break;
                case 7:
                    Need(S(data, "Path") == "" && cmdArgs == "" && admin == "", "模拟按键含未知参数。");
                    a.Steps.AddRange(ParseKeySequence(target));
                    break;
                case 21:
                    // Each child is converted at depth + 1 and must be fully supported. Its steps
                    // are appended in order, and the 100-step cap is checked after each child.
                    Need(children != null && children.Length > 0 && target == "" && cmdArgs == "" && admin == "", "组合动作结构暂未适配。");
                    foreach (object child in children) {
                        var c = ConvertAction(child as IDictionary<string, object>, depth + 1);
                        Need(c.Unsupported == "", "子动作无法运行：" + c.Title + "。" + c.Unsupported);
                        a.Steps.AddRange(c.Steps); Need(a.Steps.Count <= 100, "组合动作超过 100 个步骤。");
                    }
                    break;
                default: throw new InvalidOperationException("Quicker 动作类型 " + type + " 尚未适配运行。原始定义会完整保留。");
                }
                // With EnableEvaluateVariable set, any brace in a step value, or in a launch
                // step's arguments, is treated as an expression that cannot be evaluated, and the
                // action is refused.
                Need(!Flag(data, "EnableEvaluateVariable") || !a.Steps.Any(s => (s.Value ?? "").IndexOfAny(new[] { '{', '}' }) >= 0 || (s.Kind == "launch" && (s.Args ?? "").IndexOfAny(new[] { '{', '}' }) >= 0)), "动作包含 Quicker 变量表达式，暂未适配。");
                int delay = 0; string delayText = S(data, "DelayMs");
                // DelayMs is optional. A value from 1 to 60000 becomes a delay step placed before
                // all other steps, and 0 adds none.
                Need(delayText == "" || (int.TryParse(delayText, out delay) && delay >= 0 && delay <= 60000), "动作延时必须为 0～60000 毫秒。");
                if (delay > 0) a.Steps.Insert(0, new Step("delay", delay.ToString(CultureInfo.InvariantCulture)));
                // Any exception thrown by Executor.Validate is caught below just like a Need
                // failure.
                Executor.Validate(a);
            } catch (Exception ex) { a.Steps.Clear(); a.Unsupported = "待适配：" + ex.Message; }
            return a;
        }

        private static bool HasToolboxVariable(string value)
        {
            // These are case-sensitive substring checks, so "{DATE}" is not treated as a marker.
            string[] markers = { "{date}", "{time}", "{clipboard}", "{clipboard:url}" };
            return markers.Any(value.Contains);
        }

        private static string KeyName(string token)
        {
            string t = token.Trim();
            Need(t != "", "按键名称为空。");
            // "VK_RETURN" and "return" both become "Enter"; the prefix is removed regardless of
            // case before aliases are mapped.
            if (t.StartsWith("VK_", StringComparison.OrdinalIgnoreCase)) t = t.Substring(3);
            switch (t.ToLowerInvariant()) {
            case "ctrl": case "control": return "Ctrl";
            case "alt": case "menu": return "Alt";
            case "shift": return "Shift";
            case "win": return "Win";
            // Side-specific modifiers have no mapping and are rejected outright.
            case "lcontrol": case "rcontrol": case "lmenu": case "rmenu": case "lshift": case "rshift": case "lwin": case "rwin":
                throw new InvalidOperationException("区分左右修饰键的按键暂未适配。");
            case "esc": return "Escape"; case "return": return "Enter"; case "back": return "Back"; case "capital": return "CapsLock";
            case "prior": return "PageUp"; case "next": return "PageDown"; case "snapshot": return "PrintScreen"; case "space": return "Space";
            }
            // A single character is upper-cased, so "s" becomes "S". Longer names keep their
            // spelling and are passed to Native.ParseKeys before being returned.
            if (t.Length == 1) t = t.ToUpperInvariant();
            Native.ParseKeys(t); return t;
        }

        public static List<Step> ParseKeySequence(string value)
        {
            var steps = new List<Step>();
            Need(!string.IsNullOrEmpty(value), "按键内容不能为空。");
            foreach (string line in value.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // The first character picks the line kind: "@" is a key combination, "!" a single
                // key and ";" a wait in milliseconds. "%" is text with the prefix dropped, and any
                // other line is typed as-is.
                if (line.StartsWith("@", StringComparison.Ordinal)) {
                    // "@ctrl,shift|s" splits on '|' or '+' into "ctrl,shift" and "s", giving the
                    // step "Ctrl+Shift+S". "@ctrl+s" works the same way, but exactly two parts are
                    // required.
                    string[] part = line.Substring(1).Split(new[] { '|', '+' }); Need(part.Length == 2, "组合按键格式应为 @ctrl,shift|s。");
                    var modifiers = part[0].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(KeyName).ToList();
                    Need(modifiers.All(m => new[] { "Ctrl", "Alt", "Shift", "Win" }.Contains(m)), "组合键修饰符未识别。");
                    string[] keys = part[1].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    Need(keys.Length == 1, "按住修饰键连续发送多个按键的组暂未适配，已保留原定义。");
                    foreach (string key in keys)
                    {
                        string name = KeyName(key), combo = string.Join("+", modifiers.Concat(new[] { name }));
                        Native.ParseKeys(combo);
                        steps.Add(new Step("keys", combo));
                    }
                    Need(part[1] != "", "组合按键缺少普通按键。");
                }
                else if (line.StartsWith("!", StringComparison.Ordinal)) steps.Add(new Step("keys", KeyName(line.Substring(1))));
                else if (line.StartsWith(";", StringComparison.Ordinal)) {
                    // For example, ";250" becomes a 250 ms delay step; non-numbers and values
                    // outside 0–60000 fail.
                    int ms; Need(int.TryParse(line.Substring(1), out ms) && ms >= 0 && ms <= 60000, "按键等待时间必须为 0～60000 毫秒。");
                    steps.Add(new Step("delay", ms.ToString(CultureInfo.InvariantCulture)));
                } else steps.Add(Literal("text", line.StartsWith("%", StringComparison.Ordinal) ? line.Substring(1) : line));
                // The cap is checked after each line, so an overlong script fails as soon as it
                // passes 100 steps.
                Need(steps.Count <= 100, "按键序列不能超过 100 个步骤。");
            }
            // A value made only of line breaks yields no steps and is rejected.
            Need(steps.Count > 0, "按键内容不能为空。");
            return steps;
        }
    }
}
