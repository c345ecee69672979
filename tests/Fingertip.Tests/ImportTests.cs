/*
 * Feeds JSON text to Importer.Parse and checks the resulting actions. Own-format actions and
 * settings exports keep their steps but get fresh ids. Numeric ActionType records become step
 * lists in the scene 导入动作. Records that cannot be translated keep their source JSON along with an
 * Unsupported reason, and input with nothing to import throws.
 */
using System;
using System.Linq;
using Xunit;

namespace Fingertip.Tests {
public class ImportTests {
    static string Steps(ActionSpec a) { return string.Join("|", a.Steps.Select(s => s.Kind + ":" + s.Value + (s.Args == "" ? "" : "/" + s.Args))); }

    [Fact]
    public void OwnActionGetsNewId() {
        // Parse accepts the single-quoted JSON. It discards the supplied Id old and assigns a
        // 32-character one.
        var a = Importer.Parse("{'Id':'old','Title':'复制','Scene':'全局','Steps':[{'Kind':'keys','Value':'Ctrl+C','Args':''}]}").Actions.Single();
        Assert.NotEqual("old", a.Id); Assert.Equal(32, a.Id.Length);
        Assert.Equal("", a.Unsupported);
        Assert.Equal("keys:Ctrl+C", Steps(a));
    }

    [Fact]
    public void SettingsExportKeepsEveryActionWithFreshIds() {
        // The second action uses a step kind that Parse does not know. It is still kept, in order,
        // and marked Unsupported instead of being dropped.
        var r = Importer.Parse("{'Version':1,'Scenes':[],'Actions':[" +
            "{'Id':'a1','Title':'好','Scene':'全局','Steps':[{'Kind':'url','Value':'https://a.b/'}]}," +
            "{'Id':'a2','Title':'坏','Scene':'全局','Steps':[{'Kind':'teleport','Value':'x'}]}]}");
        Assert.Equal(new[] { "好", "坏" }, r.Actions.Select(a => a.Title));
        Assert.DoesNotContain(r.Actions, a => a.Id == "a1" || a.Id == "a2");
        Assert.NotEqual(r.Actions[0].Id, r.Actions[1].Id);
        Assert.Equal("", r.Actions[0].Unsupported);
        Assert.Equal("不支持的步骤类型。", r.Actions[1].Unsupported);
    }

    /// <summary>
    /// A DelayMs value becomes a leading delay step. Each line of a type 7 script becomes a keys,
    /// delay or text step. Type 21 flattens its children in order, and each child's DelayMs comes
    /// before that child's own step.
    /// </summary>
    [Theory]
    [InlineData("{'ActionType':2,'Title':'t','Data':'https://a.b/','DelayMs':'500'}", "delay:500|url:https://a.b//literal")]
    [InlineData("{'ActionType':4,'Title':'t','Path':'C:\\\\x.exe'}", "launch:C:\\x.exe")]
    [InlineData("{'ActionType':12,'Title':'t','Data':'C:\\\\d'}", "folder:C:\\d/literal")]
    [InlineData("{'ActionType':6,'Title':'t','Data':'hi','Data2':'true','Data3':'true'}", "clipboard:hi\n/literal|keys:Ctrl+V")]
    [InlineData("{'ActionType':6,'Title':'t','Data':'hi'}", "text:hi/literal")]
    [InlineData("{'ActionType':7,'Title':'t','Data':'@ctrl,shift|s\\n!return\\n;100\\n%abc'}", "keys:Ctrl+Shift+S|keys:Enter|delay:100|text:abc/literal")]
    [InlineData("{'ActionType':11,'Title':'t','Data':'notepad.exe','Data2':'a.txt'}", "launch:notepad.exe/a.txt")]
    [InlineData("{'ActionType':11,'Title':'t','Data':'json:{\"FileName\":\"calc.exe\",\"Arguments\":\"-x\",\"WindowStyle\":\"Normal\"}'}", "launch:calc.exe/-x")]
    [InlineData("{'ActionType':21,'Title':'t','Children':[{'ActionType':7,'Title':'c','Data':'!esc','DelayMs':10},{'ActionType':2,'Title':'d','Data':'https://a.b/'}]}", "delay:10|keys:Escape|url:https://a.b//literal")]
    public void QuickerTypesBecomeSteps(string json, string steps) {
        var a = Importer.Parse(json).Actions.Single();
        Assert.Equal("", a.Unsupported);
        Assert.Equal(steps, Steps(a));
        Assert.Equal("导入动作", a.Scene);
    }

    [Theory]
    [InlineData("{'ActionType':99,'Title':'未知','Data':'x'}", "尚未适配")]
    [InlineData("{'ActionType':7,'Title':'t','Data':'@ctrl|a,b'}", "按住修饰键")]
    [InlineData("{'ActionType':11,'Title':'t','Data':'json:{\"FileName\":\"a.exe\",\"Verb\":\"x\"}'}", "启动选项")]
    [InlineData("{'ActionType':2,'Title':'t','Data':'https://a.b/','DelayMs':'60001'}", "动作延时")]
    [InlineData("{'ActionType':21,'Title':'t','Children':[{'ActionType':99,'Title':'c'}]}", "子动作无法运行")]
    [InlineData("{'ActionType':'网址','Title':'t','Data':'https://a.b/'}", "必须是数字")]
    public void UnconvertibleKeepsOriginal(string json, string reason) {
        var a = Importer.Parse(json).Actions.Single();
        Assert.Empty(a.Steps);
        Assert.StartsWith("待适配：", a.Unsupported); Assert.Contains(reason, a.Unsupported);
        // OriginalJson is compared after a round trip through Store.Json, so quoting differences
        // from the single-quoted input do not matter.
        Assert.Equal(Store.Json().Serialize(Store.Json().DeserializeObject(json)), a.OriginalJson);
    }

    /// <summary>
    /// Blank text, a bare number, an empty array, and an object in neither known shape each make
    /// Parse throw a message containing the given fragment.
    /// </summary>
    [Theory]
    [InlineData("  ", "没有可导入")]
    [InlineData("42", "JSON 对象")]
    [InlineData("[]", "没有动作")]
    [InlineData("{'Name':'x','Steps':[]}", "不识别的动作格式")]
    public void Refuses(string text, string message) {
        Assert.Contains(message, Assert.ThrowsAny<Exception>(() => Importer.Parse(text)).Message);
    }
}
}
