/*
 * Exercises Store persistence and validation against a throwaway home directory, along with scene
 * matching, trigger upgrades, Executor.Validate limits and the SelfTest report. Store.Home is
 * static and shared, so each test swaps in its own temporary folder and restores the previous one
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace Fingertip.Tests
{
    /// <summary>
    /// xUnit does not run tests in the same collection in parallel, which keeps tests that reassign
    /// the static Store.Home from clashing.
    /// </summary>
    [Collection("Store.Home")]
    public class StoreTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own GUID-named folder
        /// and remembers the Home it replaced.
        /// </summary>
        readonly string oldHome = Store.Home, home = Path.Combine(Path.GetTempPath(), "FingertipStore-" + Guid.NewGuid().ToString("N"));
        public StoreTests() { Store.Home = home; Directory.CreateDirectory(home); }
        public void Dispose() { Store.Home = oldHome; if (Directory.Exists(home)) Directory.Delete(home, true); }

        [Fact]
        public void SaveThenLoadKeepsEveryActionAndSecondSaveLeavesBackup()
        {
            // With no file on disk, Load returns 30 default actions without creating the file.
            Assert.Equal(30, Store.Load().Actions.Count);
            Assert.False(File.Exists(Store.FilePath));
            var s = Store.Defaults();
            Store.Save(s);
            // The first Save has no earlier file to back up. The second Save below leaves a .bak
            // file next to the rewritten one.
            Assert.False(File.Exists(Store.FilePath + ".bak"));
            var loaded = Store.Load();
            // Each action is compared as Id, Title and step count, in order.
            Assert.Equal(s.Actions.Select(a => a.Id + a.Title + a.Steps.Count), loaded.Actions.Select(a => a.Id + a.Title + a.Steps.Count));
            Store.Save(loaded);
            Assert.True(File.Exists(Store.FilePath + ".bak"));
        }

        [Theory]
        [InlineData("dup")]
        [InlineData("null-step")]
        [InlineData("version")]
        public void ValidateRefuses(string fault)
        {
            var s = Store.Defaults();
            if (fault == "dup") s.Actions[1].Id = s.Actions[0].Id;
            if (fault == "null-step") s.Actions[2].Steps.Add(null);
            if (fault == "version") s.Version = 2;
            Assert.ThrowsAny<Exception>(() => Store.Validate(s));
            Assert.ThrowsAny<Exception>(() => Store.Save(s));
            Assert.False(File.Exists(Store.FilePath));
        }

        [Fact]
        public void ValidateAddsMissingScenesAndGlobalFirst()
        {
            var s = new Settings();
            s.Scenes.Add(new SceneSpec("通用", ""));
            s.Actions.Add(new ActionSpec { Scene = "其他" });
            // Validate puts 全局 first, keeps existing scenes, and appends any scene that an action
            // names but the list lacks.
            Store.Validate(s);
            Assert.Equal(new[] { "全局", "通用", "其他" }, s.Scenes.Select(x => x.Name));
        }

        [Theory]
        [InlineData(0, false, "x2", true, "middle")]
        [InlineData(1, false, "", false, "none")]
        [InlineData(1, true, null, true, "middle")]
        [InlineData(1, false, "x1", false, "x1")]
        public void UpgradeTriggers(int version, bool middle, string trigger, bool middleAfter, string triggerAfter)
        {
            var s = new Settings { TriggerVersion = version, MiddleMouse = middle, MouseTrigger = trigger, BlockedProcesses = null };
            Store.UpgradeTriggers(s);
            Assert.Equal(new object[] { 1, middleAfter, triggerAfter, "" }, new object[] { s.TriggerVersion, s.MiddleMouse, s.MouseTrigger, s.BlockedProcesses });
        }

        [Theory]
        [InlineData("foo", "甲")]
        [InlineData("FOO", "甲")]
        [InlineData("bar", "甲")]
        [InlineData("qux", "乙")]
        [InlineData("other", "通用")]
        public void MatchScene(string process, string scene)
        {
            var s = new Settings();
            s.Scenes.AddRange(new[] { new SceneSpec("空", ""), new SceneSpec("甲", "Foo.exe; bar"), new SceneSpec("乙", "zip,qux"), new SceneSpec("丙", "foo") });
            Assert.Equal(scene, Store.MatchScene(s, process));
        }

        [Theory]
        [InlineData("message", "hi", 1, "", true)]
        [InlineData("message", "hi", 100, "", true)]
        [InlineData("message", "hi", 101, "", false)]
        [InlineData("message", "hi", 0, "", false)]
        [InlineData("message", "hi", 1, "待适配", false)]
        [InlineData("message", null, 1, "", false)]
        [InlineData("unknown", "x", 1, "", false)]
        [InlineData("delay", "0", 1, "", true)]
        [InlineData("delay", "60000", 1, "", true)]
        [InlineData("delay", "60001", 1, "", false)]
        [InlineData("delay", "-1", 1, "", false)]
        [InlineData("delay", "1.5", 1, "", false)]
        [InlineData("keys", "Ctrl+Shift+T", 1, "", true)]
        [InlineData("keys", "Ctrl+Nope", 1, "", false)]
        [InlineData("keys", "Modifiers", 1, "", false)]
        [InlineData("launch", " ", 1, "", false)]
        [InlineData("url", "", 1, "", false)]
        [InlineData("text", "", 1, "", true)]
        public void ExecutorValidateLimits(string kind, string value, int count, string unsupported, bool ok)
        {
            var a = new ActionSpec { Unsupported = unsupported, Steps = Enumerable.Range(0, count).Select(i => new Step(kind, value)).ToList() };
            var e = Record.Exception(() => Executor.Validate(a));
            // Passes when an exception occurs exactly in the failing cases; the exception message
            // is shown if the assertion fails.
            Assert.True(ok == (e == null), e?.Message);
            if (unsupported != "") Assert.Equal(unsupported, e.Message);
        }

        /// <summary>
        /// Reports whether the PresentationCore assembly can be loaded in this process.
        /// </summary>
        static bool WpfLoads()
        {
            try { Assembly.Load("PresentationCore, Version=4.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35"); return true; }
            catch { return false; }
        }

        [Fact]
        public void SelfTestWritesReportAndEveryCheckPasses()
        {
            string report = Path.Combine(home, "verification.json");
            int code = SelfTest.Run(report);
            // Run must leave Store.Home pointing back at this test's folder.
            Assert.Equal(home, Store.Home);
            var root = (IDictionary<string, object>)Store.Json().DeserializeObject(File.ReadAllText(report));
            var checks = ((object[])root["checks"]).Cast<IDictionary<string, object>>().ToList();
            Assert.True(checks.Count > 10);
            bool wpf = WpfLoads();
            foreach (var c in checks.Where(c => !(bool)c["passed"]))
                Assert.True(!wpf && (string)c["name"] == "本地日期与时间变量", c["name"] + ": " + c["error"]);
            bool all = checks.All(c => (bool)c["passed"]);
            Assert.Equal(all, (bool)root["passed"]);
            // The report's overall passed flag must equal the conjunction of all checks, and the
            // exit code must be 0 only when every check passed.
            Assert.Equal(all ? 0 : 1, code);
        }
    }
}
