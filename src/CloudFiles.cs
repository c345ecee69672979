/*
 * Reads, backs up and replaces the bundle files in a data directory. ReadSnapshot loads each name
 * in CloudBundle.Names as raw bytes, with null for a missing file, and Capture combines given
 * actions JSON with the other on-disk files into a parsed CloudBundle. Apply, and Restore, which
 * calls it without a callback, backs up the current files together with the pending and incoming
 * texts. It then checks that the disk still matches the snapshot the caller expected, stages the
 * new files in a temporary folder and swaps them in, and on failure writes the snapshot bytes back
 * in reverse order. Directories and reparse points at file paths are refused.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Fingertip
{
    internal static class CloudFiles
    {
        /// <summary>
        /// Resolves the home directory to a full path and refuses it if it is a reparse point; a
        /// directory that does not exist passes.
        /// </summary>
        static string Home(string home)
        {
            string fullHome = Path.GetFullPath(home);
            if (Directory.Exists(fullHome) && (File.GetAttributes(fullHome) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("数据目录不能为链接。");
            return fullHome;
        }
        /// <summary>
        /// Fails when the path is a directory or a reparse-point file; a missing path passes.
        /// </summary>
        static void CheckPath(string path)
        {
            if (Directory.Exists(path) || (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0))
                throw new IOException("配置路径不能为目录或链接。");
        }
        /// <summary>
        /// The result always has an entry for every name in CloudBundle.Names, with null meaning no
        /// such file.
        /// </summary>
        public static IDictionary<string, byte[]> ReadSnapshot(string home)
        {
            home = Home(home);
            var result = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            long total = 0;
            foreach (string name in CloudBundle.Names)
            {
                string path = Path.Combine(home, name); CheckPath(path); byte[] data = null;
                try
                {
                    using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        // The running total is checked before the buffer is allocated, so an
                        // oversized set stops before reading it.
                        total += stream.Length;
                        if (total > CloudBundle.MaxBytes) throw new InvalidDataException("本地配置合计超过 16 MB，已停止同步。");
                        // Read may return fewer bytes than asked for, so the loop repeats; a 0
                        // before the buffer is full means the file ended early.
                        data = new byte[checked((int)stream.Length)];
                        for (int offset = 0; offset < data.Length; )
                        {
                            int read = stream.Read(data, offset, data.Length - offset);
                            if (read == 0) throw new IOException("配置未能完整读取。");
                            offset += read;
                        }
                    }
                }
                catch (FileNotFoundException) { }
                catch (DirectoryNotFoundException) { }
                result.Add(name, data);
            }
            return result;
        }
        public static CloudBundle Capture(string home, string actionsJson)
        {
            IDictionary<string, byte[]> snapshot = ReadSnapshot(home);
            var files = new Dictionary<string, object>(StringComparer.Ordinal);
            files.Add("actions.json", CloudBundle.Json().DeserializeObject(actionsJson));
            // Skip(1) relies on Names[0] being actions.json, which comes from actionsJson instead
            // of disk; Utf8 throws on invalid bytes.
            foreach (string name in CloudBundle.Names.Skip(1))
                if (snapshot[name] != null)
                    files.Add(name, CloudBundle.Json().DeserializeObject(CloudBundle.Utf8.GetString(snapshot[name]).TrimStart('\uFEFF')));
            // Passing the result through Parse applies the same rules to captured files as to
            // downloaded ones.
            return CloudBundle.Parse(CloudBundle.Encode(new Dictionary<string, object> { { "schemaVersion", 1 }, { "files", files } }));
        }
        /// <summary>
        /// Compares byte-for-byte per name, where null equals only null; both dictionaries need an
        /// entry for every name, or the indexer throws.
        /// </summary>
        internal static bool Same(IDictionary<string, byte[]> a, IDictionary<string, byte[]> b)
        {
            return CloudBundle.Names.All(n => (a[n] == null ? b[n] == null : b[n] != null && a[n].SequenceEqual(b[n])));
        }
        static string Backup(string home, IDictionary<string, byte[]> snapshot, string pending, string incoming)
        {
            home = Home(home);
            string root = Path.Combine(home, "cloud-backups");
            if (File.Exists(root) || (Directory.Exists(root) && (File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0))
                throw new IOException("备份目录无效。");
            // A UTC timestamp to the millisecond plus a GUID, so two backups made in the same
            // instant still get separate folders.
            string folder = Path.Combine(root, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture)
                + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            foreach (string name in CloudBundle.Names)
                if (snapshot[name] != null) File.WriteAllBytes(Path.Combine(folder, name), snapshot[name]);
            if (pending != null) File.WriteAllText(Path.Combine(folder, "pending-local.bundle.json"), pending, CloudBundle.Utf8);
            if (incoming != null) File.WriteAllText(Path.Combine(folder, "incoming.bundle.json"), incoming, CloudBundle.Utf8);
            return folder;
        }
        internal static string Preserve(string home, string pending, string incoming)
        { return Backup(home, ReadSnapshot(home), pending, incoming); }
        /// <summary>
        /// Using File.Replace or File.Move from a stage folder inside home keeps each swap to a
        /// single file operation on the same volume.
        /// </summary>
        static void Atomic(string temp, string target)
        {
            CheckPath(target);
            if (File.Exists(target)) File.Replace(temp, target, null); else File.Move(temp, target);
        }
        public static string Restore(string home, string json, string pending, IDictionary<string, byte[]> expected)
        {
            return Apply(home, json, pending, expected, null);
        }
        internal static string Apply(string home, string json, string pending, IDictionary<string, byte[]> expected, Action applied)
        {
            home = Home(home);
            IDictionary<string, byte[]> snapshot = ReadSnapshot(home);
            // The backup is made before parsing, so even an incoming text that fails validation is
            // kept on disk.
            string backup = Backup(home, snapshot, pending, json);
            CloudBundle bundle = CloudBundle.Parse(json);
            // A null expected snapshot always cancels, as does any difference from the bytes read
            // just now.
            if (expected == null || !Same(snapshot, expected))
                throw new IOException("本地配置已改变，恢复已取消。请重新同步；备份：" + backup);
            string stage = Path.Combine(home, ".cloud-stage-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(stage);
            var replaced = new List<string>();
            bool runtimeApplied = false;
            try
            {
                foreach (string name in CloudBundle.Names)
                    if (bundle.Files.ContainsKey(name))
                        File.WriteAllText(Path.Combine(stage, name), CloudBundle.Encode(bundle.Files[name]), CloudBundle.Utf8);
                // The disk is read again after staging to catch edits made while staging, just
                // before any target is touched.
                if (!Same(snapshot, ReadSnapshot(home))) throw new IOException("本地配置已改变，恢复已取消。");
                foreach (string name in CloudBundle.Names)
                {
                    string target = Path.Combine(home, name);
                    if (bundle.Files.ContainsKey(name)) { Atomic(Path.Combine(stage, name), target); replaced.Add(name); }
                    else if (snapshot[name] != null) { File.Move(target, Path.Combine(stage, name + ".removed")); replaced.Add(name); }
                }
                // runtimeApplied is set before the call, so if the callback throws it is still
                // called again after rollback.
                if (applied != null) { runtimeApplied = true; applied(); }
                return backup;
            }
            catch (Exception exception)
            {
                bool partial = false;
                // Undoes the changes in reverse order: a file that did not exist before is moved
                // away, and any other file gets its snapshot bytes written back through a staged
                // copy.
                foreach (string name in replaced.AsEnumerable().Reverse())
                {
                    try
                    {
                        string target = Path.Combine(home, name);
                        if (snapshot[name] == null) { if (File.Exists(target)) File.Move(target, Path.Combine(stage, name + ".undo")); }
                        else
                        {
                            string rollback = Path.Combine(stage, name + ".rollback");
                            File.WriteAllBytes(rollback, snapshot[name]);
                            Atomic(rollback, target);
                        }
                    }
                    catch { partial = true; }
                }
                // After the files are rolled back, the callback is called a second time, this time
                // against the restored files.
                if (runtimeApplied && applied != null)
                {
                    try { applied(); } catch { partial = true; }
                }
                // partial picks the message, and the original exception is kept as the inner
                // exception.
                throw new IOException((partial ? "恢复失败，部分文件需从备份恢复：" : "恢复失败，已回滚；备份：") + backup, exception);
            }
            finally { try { Directory.Delete(stage, true); } catch { } }
        }
    }
}
