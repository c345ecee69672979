/*
 * Tests mouse-gesture recognition in GestureState, which turns a stroke into a direction sequence
 * such as RU and looks it up among the bindings. It also tests the gesture.json file in
 * GestureFile. An unreadable file loads as defaults with an error, and a file changed since Load
 * is not overwritten. Files go in a sub folder of a per-test temp folder, which Save has to
 * create.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;
namespace Fingertip.Tests {
public class GestureTests : IDisposable {
    readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    string File1 { get { return Path.Combine(dir, "sub", "gesture.json"); } }
    public void Dispose() { if (Directory.Exists(dir)) Directory.Delete(dir, true); }

    /// <summary>
    /// Feeds one stroke with threshold 40. A 516 call opens it at the origin, each point goes in as
    /// 512 with allowed, and a 517 call closes it with only a as a live id. The earlier calls must
    /// not be consumed, and the state must be idle afterwards.
    /// </summary>
    static GestureDecision Stroke(string moves, bool allowed) {
        var state = new GestureState(40, new Dictionary<string, string> { { "RU", "a" }, { "D", null }, { "UR", "gone" } });
        Assert.False(state.Accept(516, 0, 0, 0, true, null).Consume);
        foreach (var point in moves.Split(' ')) {
            var xy = point.Split(',');
            Assert.False(state.Accept(512, int.Parse(xy[0]), int.Parse(xy[1]), 0, allowed, null).Consume);
        }
        var decision = state.Accept(517, 0, 0, 0, true, new HashSet<string> { "a" });
        Assert.False(state.Active);
        return decision;
    }
    [Fact] public void RightThenUpRunsBoundAction() {
        // 30,5 is short of the threshold; 110,10 repeats R and only moves the corner.
        var decision = Stroke("30,5 60,0 110,10 110,-40", true);
        Assert.True(decision.Consume); Assert.Equal("a", decision.ActionId); Assert.Equal("RU", decision.Sequence);
    }
    [Theory]
    [InlineData("39,0", true)]                  // short stroke
    [InlineData("0,50", true)]                  // D has no action
    [InlineData("0,-50 50,-50", true)]          // UR names an id that is not live
    [InlineData("60,0 60,-50", false)]          // disallowed move cancels
    [InlineData("60,0 60,-50 120,-50", true)]   // three directions
    public void ReleasePasses(string moves, bool allowed) { Assert.False(Stroke(moves, allowed).Consume); }

    /// <summary>
    /// A missing file loads as defaults, disabled with threshold 40, and no error. A null binding
    /// survives the round trip as a key.
    /// </summary>
    [Fact] public void SaveAndLoadRoundTrip() {
        var state = GestureFile.Load(File1);
        Assert.Null(state.Error); Assert.False(state.Document.Enabled); Assert.Equal(40, state.Document.Threshold);
        var doc = new GestureDocument { Enabled = true, Threshold = 60 }; doc.Bindings["RU"] = "a"; doc.Bindings["U"] = null;
        GestureFile.Save(state, doc);
        var loaded = GestureFile.Load(File1);
        Assert.Null(loaded.Error); Assert.True(loaded.Document.Enabled); Assert.Equal(60, loaded.Document.Threshold);
        Assert.Equal("a", loaded.Document.Bindings["RU"]); Assert.Null(loaded.Document.Bindings["U"]); Assert.Equal(2, loaded.Document.Bindings.Count);
        // The second save replaces the existing file.
        loaded.Document.Threshold = 20; GestureFile.Save(loaded, loaded.Document);
        Assert.Equal(20, GestureFile.Load(File1).Document.Threshold);
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(File1)));
    }
    /// <summary>
    /// After an outside write since Load, Save must throw IOException and leave the outside content
    /// in place.
    /// </summary>
    [Fact] public void ChangedFileIsNotOverwritten() {
        GestureFile.Save(GestureFile.Load(File1), new GestureDocument());
        var state = GestureFile.Load(File1);
        File.WriteAllText(File1, "{}");
        Assert.Throws<IOException>(() => GestureFile.Save(state, new GestureDocument { Enabled = true }));
        Assert.Equal("{}", File.ReadAllText(File1));
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(File1)));
    }
    /// <summary>
    /// UU is not a valid sequence, so Save refuses the document before any file is written.
    /// </summary>
    [Fact] public void InvalidDocumentIsNotSaved() {
        var doc = new GestureDocument(); doc.Bindings["UU"] = "a";
        Assert.Throws<InvalidDataException>(() => GestureFile.Save(GestureFile.Load(File1), doc));
        Assert.False(File.Exists(File1));
    }
    /// <summary>
    /// The rows give a file over 64 KiB, invalid UTF-8, cut-off JSON, an unknown key, version 2,
    /// threshold 161, an unknown sequence and a non-string action id. Each loads as defaults with
    /// an error naming the path, and Save from that state throws, so the bad file is kept byte for
    /// byte.
    /// </summary>
    [Theory]
    [InlineData("big")]
    [InlineData("badutf8")]
    [InlineData("{'Version':1,")]
    [InlineData("{'Version':1,'Enabled':true,'Threshold':40,'Bindings':{},'Extra':1}")]
    [InlineData("{'Version':2,'Enabled':true,'Threshold':40,'Bindings':{}}")]
    [InlineData("{'Version':1,'Enabled':true,'Threshold':161,'Bindings':{}}")]
    [InlineData("{'Version':1,'Enabled':true,'Threshold':40,'Bindings':{'UU':'a'}}")]
    [InlineData("{'Version':1,'Enabled':true,'Threshold':40,'Bindings':{'U':5}}")]
    public void BadFileGivesDefaultsAndError(string content) {
        const string valid = "{\"Version\":1,\"Enabled\":true,\"Threshold\":40,\"Bindings\":{}}";
        // Dropping 0xC3, the lead byte of ÿ in UTF-8, leaves a lone continuation byte; single
        // quotes in the rows become double quotes.
        byte[] bytes = content == "big" ? Encoding.UTF8.GetBytes(valid + new string(' ', 64 * 1024))
            : content == "badutf8" ? Encoding.UTF8.GetBytes(valid.Replace("{}", "{\"U\":\"\u00ff\"}")).Where(b => b != 0xC3).ToArray()
            : Encoding.UTF8.GetBytes(content.Replace('\'', '"'));
        Directory.CreateDirectory(Path.GetDirectoryName(File1)); File.WriteAllBytes(File1, bytes);
        var state = GestureFile.Load(File1);
        Assert.Contains(File1, state.Error);
        Assert.False(state.Document.Enabled); Assert.Equal(40, state.Document.Threshold); Assert.Empty(state.Document.Bindings);
        Assert.Throws<InvalidOperationException>(() => GestureFile.Save(state, new GestureDocument()));
        Assert.Equal(bytes, File.ReadAllBytes(File1));
    }
    /// <summary>
    /// Binding every sequence at threshold 160, the highest the rows accept, must still pass
    /// CloudBundle as gesture.json with all 16 bindings, null ones included.
    /// </summary>
    [Fact] public void SavedFilePassesCloudBundle() {
        var doc = new GestureDocument { Enabled = true, Threshold = 160 };
        foreach (var sequence in GestureRules.Sequences) doc.Bindings[sequence] = sequence == "RU" ? "a" : null;
        GestureFile.Save(GestureFile.Load(File1), doc);
        var bundle = CloudBundle.Parse("{\"schemaVersion\":1,\"files\":{\"actions.json\":" + Store.Json().Serialize(Store.Defaults())
            + ",\"gesture.json\":" + File.ReadAllText(File1) + "}}");
        Assert.Equal(16, ((IDictionary<string, object>)((IDictionary<string, object>)bundle.Files["gesture.json"])["Bindings"]).Count);
    }
}
}
