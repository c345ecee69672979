/*
 * Runs a fixed sequence of checks against a fresh temporary data folder and writes a JSON report
 * of each check's name, pass/fail and error. It returns 0 only if every check passed. Store.Home
 * is redirected for the run and restored in `finally`, before the report is written. Each check
 * runs inside `run`, which catches its exception, so one failure is recorded without stopping the
 * rest; `check` throws on a false assertion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Fingertip;

namespace Fingertip {
public static class SelfTest {
    public static int Run(string path) {
        // `success` is captured by the `run` lambda; any failed check sets it to false.
        var results = new List<object>(); bool success = true; string oldHome = Store.Home;
        try {
            try {
                // A GUID in "N" format (32 hex digits) gives each run its own empty folder, so
                // saves start from no existing file.
                Store.Home = Path.Combine(Path.GetTempPath(), "FingertipTests-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(Store.Home);
                Action<string, Action> run = (name, f) => {
                    try { f(); results.Add(new { name, passed = true }); }
                    catch (Exception ex) { success = false; results.Add(new { name, passed = false, error = ex.Message }); }
                };
                Action<bool> check = b => { if (!b) throw new Exception("断言失败"); };
                // The defaults must pass both validators and contain exactly 30 actions.
                run("默认配置与动作校验", () => { var s = Store.Defaults(); Store.Validate(s); foreach (var a in s.Actions) Executor.Validate(a); check(s.Actions.Count == 30); });
                run("按前台进程匹配场景", () => { var s = Store.Defaults(); check(Store.MatchScene(s, "chrome") == "浏览器"); check(Store.MatchScene(s, "WINWORD") == "办公"); check(Store.MatchScene(s, "unknown") == "通用"); });
                run("保存与读取保持所有动作", () => { var s = Store.Defaults(); Store.Save(s); var loaded = Store.Load(); check(loaded.Actions.Count == s.Actions.Count && loaded.Actions[0].Title == s.Actions[0].Title); });
                // The previous check has already saved into the same folder, so this is a second
                // save; the check depends on running in this order.
                run("再次保存生成可恢复备份", () => { Store.Save(Store.Defaults()); check(File.Exists(Store.FilePath + ".bak")); });
                // Re-importing the program's own export must keep the action count but give new
                // IDs.
                run("本程序 JSON 导出导入与新 ID", () => { var s = Store.Defaults(); var result = Importer.Parse(Store.Json().Serialize(s)); check(result.Actions.Count == s.Actions.Count && result.Actions[0].Id != s.Actions[0].Id); });
                run("Quicker 基础网址动作转换", () => { var result = Importer.Parse("{\"ActionType\":2,\"Title\":\"示例\",\"Path\":\"https://example.com\"}"); check(result.Actions[0].Steps[0].Kind == "url" && result.Actions[0].Unsupported == ""); });
                // An ActionType-24 import must keep its original JSON, carry an Unsupported note
                // and have no steps.
                run("Quicker 复杂动作保留原文并禁用", () => { var result = Importer.Parse("{\"ActionType\":24,\"Title\":\"组合动作\",\"Data\":\"{}\"}"); check(result.Actions[0].Unsupported != "" && result.Actions[0].OriginalJson.Contains("ActionType") && result.Actions[0].Steps.Count == 0); });
                run("Quicker 未识别参数不静默忽略", () => { var result = Importer.Parse("{\"ActionType\":2,\"Title\":\"网址\",\"Path\":\"https://example.com\",\"Data2\":\"unknown\"}"); check(result.Actions[0].Unsupported != ""); });
                // DelayMs must become a separate delay step placed before the url step.
                run("Quicker 延时保持顺序", () => { var result = Importer.Parse("{\"ActionType\":2,\"Title\":\"网址\",\"Path\":\"https://example.com\",\"DelayMs\":100}"); check(result.Actions[0].Steps[0].Kind == "delay" && result.Actions[0].Steps[1].Kind == "url"); });
                run("Quicker 模板依赖不能部分执行", () => { var result = Importer.Parse("{\"ActionType\":2,\"Title\":\"模板\",\"Path\":\"https://example.com\",\"UseTemplate\":true}"); check(result.Actions[0].Unsupported != ""); });
                run("导入本程序未知步骤保留并禁用", () => { var s = Store.Defaults(); s.Actions[0].Steps[0].Kind = "not-implemented"; var result = Importer.Parse(Store.Json().Serialize(s)); check(result.Actions[0].Unsupported != ""); });
                // A null step must make Store.Validate throw.
                run("空步骤拒绝持久化", () => { var s = Store.Defaults(); s.Actions[0].Steps.Add(null); bool rejected = false; try { Store.Validate(s); } catch { rejected = true; } check(rejected); });
                run("未知格式拒绝导入", () => { bool rejected = false; try { Importer.Parse("{\"other\":1}"); } catch { rejected = true; } check(rejected); });
                // "Ctrl+Shift+S" must parse to 3 keys and "Alt+Up" to 2, and a delay of "-1" must
                // fail validation.
                run("延时边界与按键解析", () => { check(Native.ParseKeys("Ctrl+Shift+S").Count == 3); check(Native.ParseKeys("Alt+Up").Count == 2); bool rejected = false; try { Executor.Validate(new ActionSpec { Steps = new List<Step> { new Step("delay", "-1") } }); } catch { rejected = true; } check(rejected); });
                run("重复动作 ID 拒绝", () => { var s = Store.Defaults(); s.Actions[1].Id = s.Actions[0].Id; bool rejected = false; try { Store.Validate(s); } catch { rejected = true; } check(rejected); });
                run("本地日期与时间变量", () => { check(Executor.Expand("{date}") == DateTime.Now.ToString("yyyy-MM-dd")); check(Executor.Expand("{time}").Length == 8); });
                // The first step would write the clipboard, so `logged == 0` proves the unknown
                // second step rejected the whole action before any step ran.
                run("未知步骤阻止整条动作执行", () => { var action = new ActionSpec { Steps = new List<Step> { new Step("clipboard", "should-not-run"), new Step("unknown", "x") } }; bool rejected = false; int logged = 0; try { Executor.Run(action, IntPtr.Zero, line => logged++).GetAwaiter().GetResult(); } catch { rejected = true; } check(rejected && logged == 0); });
                // A "text" step with IntPtr.Zero as target window must throw rather than send
                // input.
                run("无目标窗口禁止模拟输入", () => { bool rejected = false; try { var action = new ActionSpec { Steps = new List<Step> { new Step("text", "x") } }; Executor.Run(action, IntPtr.Zero, line => {}).GetAwaiter().GetResult(); } catch { rejected = true; } check(rejected); });
            } catch (Exception ex) { success = false; results.Add(new { name = "测试运行器", passed = false, error = ex.ToString() }); }
        } finally { Store.Home = oldHome; }
        // The report is written even when checks fail, with a UTC timestamp in round-trip "o"
        // format.
        File.WriteAllText(path, Store.Json().Serialize(new { passed = success, checks = results, utc = DateTime.UtcNow.ToString("o") }), System.Text.Encoding.UTF8);
        return success ? 0 : 1;
    }
}
}
