/*
 * Checks that QuickerClipboardCodec.DecodeJson turns a BinaryFormatter stream of a
 * Quicker.Common.ActionItem into JSON that Importer.Parse maps to steps. The stream may come with
 * or without the fixed 16-byte header. Damaged streams must be refused with InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using Xunit;

// The decoder checks these full type names, so the test classes are declared under them.
namespace Quicker.Common {
[Serializable] public enum ActionType { Url = 2, Keys = 7, Composite = 21 }
[Serializable] public class ActionItem { public ActionType ActionType { get; set; } public string Title { get; set; } public string Data { get; set; } public List<ActionItem> Children { get; set; } }
}

namespace Fingertip.Tests {
using Quicker.Common;
public class ClipboardCodecTests {
    static readonly byte[] Prefix = { 0x96, 0xA7, 0x9E, 0xFD, 0x13, 0x3B, 0x70, 0x43, 0xA6, 0x79, 0x56, 0x10, 0x6B, 0xB2, 0x88, 0xFB };
    static byte[] Bytes(object root) { var ms = new MemoryStream(); new BinaryFormatter().Serialize(ms, root); return ms.ToArray(); }
    static ActionItem Composite() {
        return new ActionItem { ActionType = ActionType.Composite, Title = "组合", Children = new List<ActionItem> {
            new ActionItem { ActionType = ActionType.Url, Title = "网址", Data = "https://example.com/" },
            new ActionItem { ActionType = ActionType.Keys, Title = "按键", Data = "!esc" } } };
    }

    /// <summary>
    /// The Keys data !esc must import as keys:Escape and the Url step must keep its address; an
    /// empty Unsupported means every child was mapped.
    /// </summary>
    [Theory, InlineData(false), InlineData(true)]
    public void DecodedActionImports(bool prefixed) {
        byte[] bytes = Bytes(Composite());
        if (prefixed) bytes = Prefix.Concat(bytes).ToArray();
        var a = Importer.Parse(QuickerClipboardCodec.DecodeJson(bytes)).Actions.Single();
        Assert.Equal("", a.Unsupported);
        Assert.Equal("组合", a.Title);
        Assert.Equal("url:https://example.com/|keys:Escape", string.Join("|", a.Steps.Select(s => s.Kind + ":" + s.Value)));
    }

    /// <summary>
    /// truncated drops the last byte, trailing appends one zero byte, and otherRoot serializes the
    /// children list instead of an ActionItem. Each must fail with a message containing its
    /// fragment.
    /// </summary>
    [Theory, InlineData("truncated", "截断"), InlineData("trailing", "多余数据"), InlineData("otherRoot", "根对象")]
    public void RefusesBadStreams(string fault, string message) {
        byte[] bytes = Bytes(fault == "otherRoot" ? (object)Composite().Children : Composite());
        if (fault == "truncated") bytes = bytes.Take(bytes.Length - 1).ToArray();
        if (fault == "trailing") bytes = bytes.Concat(new byte[] { 0 }).ToArray();
        Assert.Contains(message, Assert.Throws<InvalidDataException>(() => QuickerClipboardCodec.DecodeJson(bytes)).Message);
    }
}
}
