/*
 * Covers the local half of cloud sync: CloudBundle parsing into canonical text and a hash, and the
 * check for pristine defaults. It also covers CloudFiles applying a bundle to a settings folder
 * with a snapshot guard, backup and rollback, CloudState's choice of what to do, and the protected
 * session file. Each test works in its own temp folder, created in the constructor and deleted in
 * Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Fingertip.Tests
{
    public class CloudFilesTests : IDisposable
    {
        const string Actions = "{\"Version\":1,\"Scenes\":[],\"Actions\":[{\"Id\":\"a1\",\"Title\":\"T\",\"Scene\":\"全局\",\"Steps\":[{\"Kind\":\"message\",\"Value\":\"hi\"}]}]}";
        /// <summary>
        /// Ends with a comma because Bundle places it before actions.json inside the files object.
        /// </summary>
        const string Radial = "\"radial.json\":{\"Version\":1,\"Slots\":[\"a1\",null]},";
        /// <summary>
        /// Builds a schemaVersion 1 bundle with actions.json as the last file; extra is raw JSON
        /// for any further entries.
        /// </summary>
        static string Bundle(string actions, string extra = "") { return "{\"schemaVersion\":1,\"files\":{" + extra + "\"actions.json\":" + actions + "}}"; }
        readonly string home = Path.Combine(Path.GetTempPath(), "FingertipCloud-" + Guid.NewGuid().ToString("N"));
        string FileIn(string name) { return Path.Combine(home, name); }
        public CloudFilesTests() { Directory.CreateDirectory(home); }
        public void Dispose() { Directory.Delete(home, true); }

        /// <summary>
        /// Key order and whitespace must not change Text or Hash, so both come from a canonical
        /// form, while a one-letter title change must change the hash. The hash is 64 upper-case
        /// hex digits.
        /// </summary>
        [Fact]
        public void ParseGivesOneHashWhateverTheKeyOrder()
        {
            var a = CloudBundle.Parse(Bundle(Actions));
            var b = CloudBundle.Parse("{ \"files\": {\"actions.json\": {\"Actions\":[{\"Steps\":[{\"Value\":\"hi\",\"Kind\":\"message\"}],\"Scene\":\"全局\",\"Title\":\"T\",\"Id\":\"a1\"}],\"Scenes\":[],\"Version\":1}},\n \"schemaVersion\": 1 }");
            Assert.Equal(a.Text, b.Text);
            Assert.Matches("^[0-9A-F]{64}$", a.Hash);
            Assert.Equal(a.Hash, b.Hash);
            Assert.NotEqual(a.Hash, CloudBundle.Parse(Bundle(Actions.Replace("\"T\"", "\"U\""))).Hash);
        }

        /// <summary>
        /// In order, the rows give an unknown file, actions.json missing with only radial.json
        /// left, an extra top-level key and an unknown action property. They then give version 2, a
        /// second action with Id a1, a negative delay, and cut-off JSON.
        /// </summary>
        [Theory]
        [InlineData("\"files\":{", "\"files\":{\"other.json\":{\"Version\":1},")]
        [InlineData("\"actions.json\"", "\"radial.json\"")]
        [InlineData("\"schemaVersion\":1", "\"schemaVersion\":1,\"extra\":1")]
        [InlineData("\"Title\":\"T\"", "\"Title\":\"T\",\"Colour\":\"x\"")]
        [InlineData("\"Version\":1", "\"Version\":2")]
        [InlineData("\"Value\":\"hi\"}]", "\"Value\":\"hi\"}]},{\"Id\":\"a1\",\"Title\":\"T\",\"Scene\":\"全局\",\"Steps\":[{\"Kind\":\"text\",\"Value\":\"x\"}]")]
        [InlineData("\"Kind\":\"message\",\"Value\":\"hi\"", "\"Kind\":\"delay\",\"Value\":\"-5\"")]
        [InlineData("\"schemaVersion\":1", "\"schemaVersion\":")]
        public void ParseRefuses(string from, string to)
        {
            Assert.Throws<InvalidDataException>(() => CloudBundle.Parse(Bundle(Actions).Replace(from, to)));
        }

        /// <summary>
        /// An unknown step kind is kept, not refused. The action gains a non-empty Unsupported
        /// note, and since the note appears in Text it also feeds the hash.
        /// </summary>
        [Fact]
        public void ParseMarksUnknownStepKindUnsupported()
        {
            var bundle = CloudBundle.Parse(Bundle(Actions.Replace("message", "beep")));
            var action = (IDictionary<string, object>)((object[])((IDictionary<string, object>)bundle.Files["actions.json"])["Actions"])[0];
            Assert.False(string.IsNullOrEmpty(action["Unsupported"] as string));
            Assert.Contains((string)action["Unsupported"], bundle.Text);
        }

        /// <summary>
        /// Only the exact Store.Defaults() actions count as pristine; an extra radial.json or one
        /// changed title is enough to lose that.
        /// </summary>
        [Fact]
        public void IsPristineOnlyForUnchangedDefaults()
        {
            string defaults = Store.Json().Serialize(Store.Defaults());
            Assert.True(CloudBundle.IsPristine(CloudBundle.Parse(Bundle(defaults))));
            Assert.False(CloudBundle.IsPristine(CloudBundle.Parse(Bundle(defaults, Radial))));
            var changed = Store.Defaults(); changed.Actions[0].Title = "复制文字";
            Assert.False(CloudBundle.IsPristine(CloudBundle.Parse(Bundle(Store.Json().Serialize(changed)))));
        }

        /// <summary>
        /// Apply writes each file as CloudBundle.Encode gives it, adds radial.json, deletes
        /// floating.json because the bundle lacks it, and calls the callback once. The returned
        /// backup folder holds the old files, the incoming bundle and a local bundle named from the
        /// label, here pending-local.bundle.json. cloud-backups is the only folder Apply creates.
        /// </summary>
        [Fact]
        public void ApplyWritesBundleAndKeepsBackup()
        {
            File.WriteAllText(FileIn("actions.json"), "old");
            File.WriteAllText(FileIn("floating.json"), "{\"Version\":1,\"ActionIds\":[]}");
            var snapshot = CloudFiles.ReadSnapshot(home);
            string json = Bundle(Actions, Radial); int calls = 0;
            string backup = CloudFiles.Apply(home, json, "pending", snapshot, () => calls++);
            Assert.Equal(1, calls);
            var bundle = CloudBundle.Parse(json);
            Assert.Equal(CloudBundle.Encode(bundle.Files["actions.json"]), File.ReadAllText(FileIn("actions.json")));
            Assert.True(File.Exists(FileIn("radial.json")));
            Assert.False(File.Exists(FileIn("floating.json")));
            // Capturing the written folder gives the bundle's own hash, so after Apply local and
            // cloud compare as equal.
            Assert.Equal(bundle.Hash, CloudFiles.Capture(home, File.ReadAllText(FileIn("actions.json"))).Hash);
            Assert.Equal("old", File.ReadAllText(Path.Combine(backup, "actions.json")));
            Assert.Equal(new[] { "actions.json", "floating.json", "incoming.bundle.json", "pending-local.bundle.json" },
                Directory.GetFiles(backup).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            Assert.Equal(new[] { "cloud-backups" }, Directory.GetDirectories(home).Select(Path.GetFileName));
        }

        /// <summary>
        /// Both an edit after ReadSnapshot and a null snapshot while the folder holds files must
        /// stop Apply before it writes anything.
        /// </summary>
        [Fact]
        public void ApplyRefusesWhenFolderChangedSinceSnapshot()
        {
            File.WriteAllText(FileIn("actions.json"), "old");
            var snapshot = CloudFiles.ReadSnapshot(home);
            File.WriteAllText(FileIn("actions.json"), "edited");
            Assert.Throws<IOException>(() => CloudFiles.Apply(home, Bundle(Actions, Radial), null, snapshot, null));
            Assert.Throws<IOException>(() => CloudFiles.Apply(home, Bundle(Actions, Radial), null, null, null));
            Assert.Equal("edited", File.ReadAllText(FileIn("actions.json")));
            Assert.False(File.Exists(FileIn("radial.json")));
        }

        /// <summary>
        /// The callback throws on its first call. Apply must then restore the old files, call the
        /// callback once more, and throw an IOException that wraps the original exception.
        /// </summary>
        [Fact]
        public void ApplyRollsBackWhenAppliedCallbackThrows()
        {
            File.WriteAllText(FileIn("actions.json"), "old");
            var snapshot = CloudFiles.ReadSnapshot(home);
            var boom = new InvalidOperationException("boom"); int calls = 0;
            var e = Assert.Throws<IOException>(() => CloudFiles.Apply(home, Bundle(Actions, Radial), null, snapshot, () => { if (calls++ == 0) throw boom; }));
            Assert.Same(boom, e.InnerException);
            Assert.Equal(2, calls);
            Assert.Equal("old", File.ReadAllText(FileIn("actions.json")));
            Assert.False(File.Exists(FileIn("radial.json")));
        }

        /// <summary>
        /// Upload and restore modes do as asked, except that restore with no cloud bundle gives
        /// empty. In auto mode a set conflict flag wins even when the hashes match, equal hashes
        /// give accept, and no remote gives upload. Without a baseline, differing sides give
        /// restore for a pristine local and choose otherwise. With baseline H, a change on the
        /// local side only gives upload, a change on the remote side only gives restore, changes on
        /// both give conflict, and a missing remote gives choose.
        /// </summary>
        [Theory]
        [InlineData(null, true, "L", "R", false, "upload", "upload")]
        [InlineData(null, false, "L", "R", false, "restore", "restore")]
        [InlineData(null, false, "L", null, false, "restore", "empty")]
        [InlineData("H", true, "L", "L", false, "auto", "conflict")]
        [InlineData("H", false, "L", "L", false, "auto", "accept")]
        [InlineData(null, false, "L", null, false, "auto", "upload")]
        [InlineData(null, false, "L", "R", true, "auto", "restore")]
        [InlineData(null, false, "L", "R", false, "auto", "choose")]
        [InlineData("H", false, "L", "R", false, "auto", "conflict")]
        [InlineData("H", false, "L", "H", false, "auto", "upload")]
        [InlineData("H", false, "H", "R", true, "auto", "restore")]
        [InlineData("H", false, "H", null, false, "auto", "choose")]
        public void StateDecide(string baseline, bool conflict, string local, string remote, bool pristine, string mode, string expected)
        {
            var state = new CloudState(); state.Reset("user");
            // Accept with the current Generation records the baseline hash at revision 1 and must
            // report success.
            if (baseline != null) Assert.True(state.Accept(state.Generation, 1, baseline));
            state.Conflict = conflict;
            Assert.Equal(expected, state.Decide(local, remote, pristine, mode));
        }

        /// <summary>
        /// A missing file loads as null, and the token is not stored as plain text. An expired
        /// session loads as null and may not be saved, and a file not in the protected format loads
        /// as null instead of throwing.
        /// </summary>
        [Fact]
        public void SessionStoreRoundTripAndExpiredSessionReadsNull()
        {
            string path = Path.Combine(home, "cloud", "session.dat");
            Assert.Null(CloudSessionStore.Load(path));
            var session = new CloudSession { Username = "用户_1", Token = "token-123", ExpiresAt = DateTimeOffset.UtcNow.AddHours(1).ToString("o") };
            CloudSessionStore.Save(path, session);
            Assert.DoesNotContain("token-123", File.ReadAllText(path));
            var back = CloudSessionStore.Load(path);
            Assert.Equal(new[] { session.Username, session.Token, session.ExpiresAt }, new[] { back.Username, back.Token, back.ExpiresAt });
            var expires = DateTimeOffset.UtcNow.AddSeconds(1); session.ExpiresAt = expires.ToString("o");
            CloudSessionStore.Save(path, session);
            // Waits out the rest of the second plus 50 ms, so the session has surely expired when
            // it is loaded again.
            Thread.Sleep(Math.Max(0, (int)(expires - DateTimeOffset.UtcNow).TotalMilliseconds) + 50);
            Assert.Null(CloudSessionStore.Load(path));
            Assert.Throws<InvalidDataException>(() => CloudSessionStore.Save(path, session));
            File.WriteAllText(path, "not protected");
            Assert.Null(CloudSessionStore.Load(path));
        }
    }
}
