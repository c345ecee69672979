/*
 * Keeps the toolbox's local configuration folder and one account's cloud copy in step, and manages
 * the signed-in session stored in account.dat. Start runs on the dispatcher and sets up a watcher
 * on the folder plus a one-second timer. File events call MarkDirty, which schedules a sync two
 * seconds later; otherwise Tick pulls every 45 seconds. SyncAsync captures the local files,
 * fetches the remote bundle and lets the state object pick one outcome: upload, restore, report a
 * match, or ask the user. Fields are read and written on the dispatcher, while file and network
 * work runs in Task.Run, and a generation check after each await drops results that belong to an
 * older session.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace Fingertip
{
    public sealed class CloudSync : IDisposable
    {
        readonly ToolboxApp app;
        /// <summary>
        /// Absolute form of Store.Home; it is both the watched folder and the folder that is
        /// captured, snapshotted and restored into.
        /// </summary>
        readonly string home;
        readonly string sessionPath;
        /// <summary>
        /// Its Generation is captured when an auth or sync starts and compared again after every
        /// await, so a result that arrives after a logout or re-login is ignored.
        /// </summary>
        readonly CloudState state = new CloudState();
        readonly CloudTransport transport = new CloudTransport();
        CloudSession session;
        FileSystemWatcher watcher;
        DispatcherTimer timer;
        /// <summary>
        /// busy keeps a second auth or sync from starting while one is already in flight.
        /// </summary>
        bool started, disposed, busy;
        /// <summary>
        /// Counter bumped by every MarkDirty and by LogoutLocal. SyncAsync compares it before a
        /// restore so that edits made while the request was in flight are not overwritten.
        /// </summary>
        long editVersion;
        /// <summary>
        /// Null, or the sync mode the next Tick should run. A non-null value lets Tick run even
        /// while a conflict is pending.
        /// </summary>
        string deferredMode;
        /// <summary>
        /// DateTime.MaxValue means no local change is waiting; otherwise the UTC time after which
        /// Tick syncs.
        /// </summary>
        DateTime dirtyAt = DateTime.MaxValue;
        /// <summary>
        /// Stays at MaxValue before Start and after logout, so Tick has no scheduled pull.
        /// </summary>
        DateTime nextPull = DateTime.MaxValue;
        string status = "未登录；本地功能可直接使用。", lastTime = "尚未同步";
        internal CloudAccountWindow AccountWindow;

        public event Action Applied;
        internal event Action Changed;
        internal Dispatcher Dispatcher { get { return app.Dispatcher; } }
        internal string Username { get { return session == null ? "未登录" : session.Username; } }
        internal string Status { get { return status; } }
        internal string LastTime { get { return lastTime; } }
        internal bool Busy { get { return busy; } }
        internal bool LoggedIn { get { return session != null; } }
        internal bool NeedsChoice { get { return state.Conflict; } }

        public CloudSync(ToolboxApp app)
        {
            if (app == null) throw new ArgumentNullException("app");
            this.app = app;
            home = Path.GetFullPath(Store.Home);
            // An override folder must be fully qualified. "D:\cfg" and "D:/cfg" pass; "D:cfg" and
            // relative paths throw.
            string sessionHome = Environment.GetEnvironmentVariable("FINGERTIP_SESSION_HOME");
            if (!string.IsNullOrWhiteSpace(sessionHome))
            {
                bool drive = sessionHome.Length >= 3 && Char.IsLetter(sessionHome[0]) && sessionHome[1] == ':' &&
                    (sessionHome[2] == '\\' || sessionHome[2] == '/');
                // UNC needs at least server and share: "\\srv\share" splits into 2 parts and
                // passes, while "\\srv" alone and device prefixes like "\\?\" or "\\.\" are
                // rejected.
                bool unc = (sessionHome.StartsWith("\\\\", StringComparison.Ordinal) || sessionHome.StartsWith("//", StringComparison.Ordinal)) &&
                    !sessionHome.StartsWith("\\\\?", StringComparison.Ordinal) && !sessionHome.StartsWith("\\\\.", StringComparison.Ordinal) &&
                    sessionHome.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries).Length >= 2;
                if (!drive && !unc) throw new ArgumentException("独立账号会话目录必须为完全限定的盘符路径或 UNC 路径。");
            }
            sessionPath = string.IsNullOrWhiteSpace(sessionHome)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FingertipToolbox", "account.dat")
                : Path.Combine(Path.GetFullPath(sessionHome), "account.dat");
        }

        /// <summary>
        /// Runs the action inline when already on the dispatcher, otherwise queues it
        /// asynchronously. It does nothing at all once disposed or once dispatcher shutdown has
        /// begun.
        /// </summary>
        void UI(Action action)
        {
            if (disposed || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;
            if (Dispatcher.CheckAccess()) action();
            else Dispatcher.BeginInvoke(action);
        }

        /// <summary>
        /// Stamps the message with local time, e.g. "14:03:09 · …", and raises Changed on the
        /// calling thread.
        /// </summary>
        void Notify(string value)
        {
            status = DateTime.Now.ToString("HH:mm:ss") + " · " + value;
            var handler = Changed;
            if (handler != null) handler();
        }

        string ActionsJson()
        {
            if (app.Data == null) throw new InvalidDataException("本地动作尚未加载。");
            return CloudBundle.Json().Serialize(app.Data);
        }
        /// <summary>
        /// Builds a schema-1 bundle holding only actions.json from the in-memory data. It serves as
        /// the local bundle in restore mode and as the backup payload when a sync fails.
        /// </summary>
        string PendingJson()
        {
            return CloudBundle.Encode(new Dictionary<string, object> {
                { "schemaVersion", 1 },
                { "files", new Dictionary<string, object> { { "actions.json", CloudBundle.Json().DeserializeObject(ActionsJson()) } } }
            });
        }
        bool Current(long generation) { return !disposed && generation == state.Generation && session != null; }

        /// <summary>
        /// Only the first call does anything. A watcher failure is only reported, because the
        /// 45-second pull still runs.
        /// </summary>
        public void Start()
        {
            UI(delegate {
                if (started) return;
                started = true;
                try {
                    Directory.CreateDirectory(home);
                    watcher = new FileSystemWatcher(home) { IncludeSubdirectories = false, NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite };
                    watcher.Changed += Watch; watcher.Created += Watch; watcher.Deleted += Watch; watcher.Renamed += Renamed;
                    watcher.Error += delegate { MarkDirty(); };
                    watcher.EnableRaisingEvents = true;
                } catch { Notify("无法监视配置目录；仍会每 45 秒检查同步。"); }
                // nextPull is set to now below, so with a saved session the first tick, about one
                // second later, checks the cloud.
                session = CloudSessionStore.Load(sessionPath);
                state.Reset(session == null ? null : session.Username);
                timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                timer.Tick += Tick; timer.Start();
                nextPull = DateTime.UtcNow;
                if (session != null) Notify("已登录 " + session.Username + "，正在检查云端。");
            });
        }
        /// <summary>
        /// Only file names listed in CloudBundle.Names, compared case-insensitively, count as
        /// edits.
        /// </summary>
        void Watch(object sender, FileSystemEventArgs e) { if (CloudBundle.Names.Contains(e.Name, StringComparer.OrdinalIgnoreCase)) MarkDirty(); }
        void Renamed(object sender, RenamedEventArgs e)
        {
            // A rename into or out of a tracked name both count.
            if (CloudBundle.Names.Contains(e.Name, StringComparer.OrdinalIgnoreCase) || CloudBundle.Names.Contains(e.OldName, StringComparer.OrdinalIgnoreCase)) MarkDirty();
        }
        /// <summary>
        /// Each call pushes dirtyAt to two seconds ahead. A burst of writes therefore triggers a
        /// single sync about two seconds after the last one.
        /// </summary>
        public void MarkDirty() { UI(delegate { editVersion++; dirtyAt = DateTime.UtcNow.AddSeconds(2); }); }
        async void Tick(object sender, EventArgs e)
        {
            // A pending conflict stops automatic sync unless a deferred mode was queued.
            if (disposed || busy || session == null || (state.Conflict && deferredMode == null)) return;
            DateTime now = DateTime.UtcNow; if (now < dirtyAt && now < nextPull) return;
            // Both triggers are cleared before awaiting, so the next ticks do not start the sync
            // again; busy also blocks them.
            dirtyAt = DateTime.MaxValue; nextPull = now.AddSeconds(45);
            string mode = deferredMode ?? "auto";
            deferredMode = null;
            await SyncAsync(mode);
        }
        public void ShowAccount() { UI(delegate { CloudAccountWindow.Open(this); }); }
        internal async Task AuthenticateAsync(string username, string password, bool register)
        {
            Dispatcher.VerifyAccess();
            if (disposed || busy) return;
            try { CloudCredentials.Validate(username, password); }
            catch (Exception ex) { Notify(ex.Message); return; }

            // The old account is dropped, and its session file deleted, before the request is
            // sent. If the delete fails, the method returns and leaves nobody signed in.
            LogoutLocal();
            try { CloudSessionStore.Clear(sessionPath); }
            catch { Notify("无法清除旧账号的本机会话文件，已取消登录；请检查文件权限后重试。"); return; }
            // The generation is captured after LogoutLocal, so only a later logout, re-login or
            // dispose invalidates this request.
            long generation = state.Generation;
            busy = true; Notify(register ? "正在注册…" : "正在登录…");
            // The password exists only inside the serialized body; the local copy and the body are
            // nulled as soon as they are no longer needed.
            string body = CloudBundle.Json().Serialize(new { username, password }); password = null;
            try {
                string responseJson = await Task.Run(delegate { return transport.Request("POST", register ? "/api/auth/register" : "/api/auth/login", null, body); });
                body = null;
                if (disposed || generation != state.Generation) return;
                var root = CloudBundle.ObjectValue(CloudBundle.Json().DeserializeObject(responseJson));
                var user = CloudBundle.ObjectValue(CloudBundle.Required(root, "user"));
                var fresh = new CloudSession {
                    Username = CloudBundle.Required(user, "username") as string,
                    Token = CloudBundle.Required(root, "token") as string,
                    ExpiresAt = CloudBundle.Required(root, "expiresAt") as string
                };
                // The server's account must match the requested name, ignoring case, before
                // anything is saved.
                if (!string.Equals(username, fresh.Username, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("服务器返回的账号与请求不一致。");
                // The session is saved before it is assigned. If saving throws, the session stays
                // null and the error is reported.
                CloudSessionStore.Save(sessionPath, fresh);
                session = fresh; state.Reset(fresh.Username); Notify("已登录 " + fresh.Username + "。");
            }
            catch (Exception ex) { if (!(disposed || generation != state.Generation)) Notify(SafeError(ex)); }
            finally { body = null; if (!disposed) { busy = false; var changed = Changed; if (changed != null) changed(); } }
            // Runs after the finally has cleared busy, so the first sync passes SyncAsync's busy
            // guard.
            if (session != null && !disposed) await SyncAsync("auto");
        }
        void LogoutLocal()
        {
            state.Reset(null); session = null; deferredMode = null;
            // Bumping editVersion also makes the edit check of any sync still in flight fail.
            dirtyAt = DateTime.MaxValue; nextPull = DateTime.MaxValue; editVersion++;
        }
        internal void Logout()
        {
            Dispatcher.VerifyAccess();
            if (disposed) return;
            // The token is taken before LogoutLocal clears the session, so it can be revoked
            // remotely afterwards.
            string token = session == null ? null : session.Token;
            // Abort cuts off the shared transport's current request. The remote logout below uses
            // its own transport because of that.
            LogoutLocal(); transport.Abort();
            try { CloudSessionStore.Clear(sessionPath); Notify("已退出登录；本地配置已保留。"); }
            catch { Notify("已退出本次会话，但本机会话文件无法删除，请检查文件权限。"); }
            if (token != null)
            {
                // The remote invalidation runs in the background so it never
                // delays the user's local logout.
                Task.Run(delegate {
                    using (CloudTransport remote = new CloudTransport())
                    {
                        try { remote.Request("POST", "/api/auth/logout", token, "{}"); }
                        catch { }
                    }
                });
            }
        }
        /// <summary>
        /// Only HTTP, IO and argument errors show their own message; anything else is replaced by a
        /// generic message that the local configuration was kept.
        /// </summary>
        static string SafeError(Exception e)
        {
            if (e is CloudHttpException || e is IOException || e is ArgumentException) return e.Message;
            return "同步未完成；本地配置已保留，请稍后重试。";
        }
        static long Revision(IDictionary<string, object> root)
        {
            object value = CloudBundle.Required(root, "revision");
            // Only a boxed int or long of 0 or more is accepted; a string "3", a double or -1
            // throws.
            if (!(value is int || value is long) || Convert.ToInt64(value, CultureInfo.InvariantCulture) < 0) throw CloudBundle.Invalid();
            return Convert.ToInt64(value, CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Retries about three seconds later with the same mode. Because deferredMode is set, Tick
        /// runs even while a conflict is pending.
        /// </summary>
        void DeferRestore(string mode = "auto")
        {
            deferredMode = mode;
            nextPull = DateTime.UtcNow.AddSeconds(3);
            Notify("动作正在运行或配置正在编辑，已延后恢复云端配置；空闲后会重新检查。");
        }
        /// <summary>
        /// Returns null after deferring; otherwise it returns CloudFiles.Apply's result, which the
        /// caller reports as the backup location, and Applied fires through Apply's callback.
        /// </summary>
        internal string ApplyWhenIdle(string incoming, string pending, IDictionary<string, byte[]> expected)
        {
            Dispatcher.VerifyAccess();
            if (disposed) throw new ObjectDisposedException("CloudSync");
            if (app.IsActionRunning || app.IsConfigurationEditing) { DeferRestore(); return null; }
            return CloudFiles.Apply(home, incoming, pending, expected, delegate {
                var handler = Applied;
                if (handler != null) handler();
            });
        }
        IDictionary<string, byte[]> SnapshotFiles() { return CloudFiles.ReadSnapshot(home); }

        internal async Task SyncAsync(string mode)
        {
            Dispatcher.VerifyAccess();
            if (disposed || busy || session == null) return;
            // A conflict is never settled by "auto"; only an explicit "upload" or "restore" from
            // the user gets past this point.
            if (mode != "auto" && mode != "upload" && mode != "restore") throw new ArgumentException("同步方式无效。");
            if (state.Conflict && mode == "auto") { ShowAccount(); Notify("请选择「上传本机」「恢复云端」或取消；自动同步已暂停。"); return; }
            deferredMode = null;
            long generation = state.Generation, seenEdits = editVersion;
            string authToken = session.Token;
            string localPayload = null, incoming = null, preserve = null, response = null;
            IDictionary<string, object> responseRoot = null;
            long remoteRevision = 0;
            bool keepConflict = false;
            // Pushing nextPull here stops Tick from queuing a periodic pull right after this sync.
            busy = true; Notify("正在检查本机与云端…"); nextPull = DateTime.UtcNow.AddSeconds(45);
            try
            {
                // For "restore", the local side is built from the in-memory actions instead of a
                // capture of the folder.
                string actions = ActionsJson(); localPayload = PendingJson();
                CloudBundle local = mode == "restore" ? CloudBundle.Parse(localPayload)
                    : await Task.Run(delegate { return CloudFiles.Capture(home, actions); });
                if (!Current(generation)) return;
                // Fingerprint the exact local files used for the upload/preserve
                // decision before reading the incoming bundle. If another
                // process edits a file between the capture task and later
                // remote operations, restore refuses to overwrite that edit.
                IDictionary<string, byte[]> localFiles = await Task.Run(SnapshotFiles);
                if (!Current(generation)) return;
                // The edit count is re-read after the snapshot, so edits before the fingerprint are
                // already included in it and do not block a restore.
                seenEdits = editVersion;
                response = await Task.Run(delegate { return transport.Request("GET", "/api/sync", authToken, null); });
                if (!Current(generation)) return;
                responseRoot = CloudBundle.ObjectValue(CloudBundle.Json().DeserializeObject(response));
                // The "bundle" key must exist, but a null value means the cloud holds no
                // configuration yet.
                remoteRevision = Revision(responseRoot); object rawBundle = CloudBundle.Required(responseRoot, "bundle");
                incoming = rawBundle == null ? null : CloudBundle.Encode(rawBundle);
                CloudBundle remote = incoming == null ? null : CloudBundle.Parse(incoming);
                // updatedAt is optional and only appears in messages; a missing value or one that
                // is not a string becomes "".
                string updatedAt = responseRoot.ContainsKey("updatedAt") && responseRoot["updatedAt"] is string ? (string)responseRoot["updatedAt"] : "";
                string decision = state.Decide(local.Hash, remote == null ? null : remote.Hash, CloudBundle.IsPristine(local), mode);
                if (decision == "choose" || decision == "conflict")
                {
                    // The conflict flag is set before the backup is written, so Tick stays paused
                    // even if the backup or the dialog takes time.
                    state.Conflict = true;
                    preserve = await Task.Run(delegate { return CloudFiles.Preserve(home, local.Text, incoming); });
                    keepConflict = true;
                    if (!Current(generation)) return;
                    Notify("本机与云端均有配置，请选择保留哪一份。云端版本 " + remoteRevision + "，更新时间 " + updatedAt + "。本机备份：" + preserve);
                    ShowAccount();
                    if (decision == "choose")
                    {
                        string choice = CloudAccountWindow.Choose(this, local, remote, remoteRevision, updatedAt);
                        // busy is cleared so the nested sync passes its guard; the outer finally
                        // clears it again afterwards.
                        if (choice != null) { busy = false; await SyncAsync(choice); }
                    }
                }
                else if (decision == "empty")
                {
                    Notify("云端尚无配置；可以选择上传本机。");
                }
                else if (decision == "restore")
                {
                    if (app.IsActionRunning || app.IsConfigurationEditing) { DeferRestore(mode); return; }
                    // Restore goes ahead only if three things are unchanged: the edit counter, the
                    // in-memory actions and the on-disk fingerprint.
                    if (seenEdits != editVersion || ActionsJson() != actions || !CloudFiles.Same(localFiles, CloudFiles.ReadSnapshot(home)))
                    {
                        dirtyAt = DateTime.UtcNow.AddSeconds(2);
                        // A one-time user choice must survive an ordinary edit
                        // made while the restore request was in flight.
                        if (mode == "restore") deferredMode = "restore";
                        Notify("同步期间本地有修改，已保留；稍后重新检查。"); return;
                    }
                    string backup = ApplyWhenIdle(incoming, local.Text, localFiles);
                    // Null means the restore was deferred because an action was running or the
                    // configuration was being edited.
                    if (backup == null) return;
                    // Marks the local side as already backed up, so a later exception does not
                    // write another backup.
                    keepConflict = true;
                    state.Accept(generation, remoteRevision, remote.Hash); lastTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " · 已恢复云端";
                    Notify("云端配置已恢复。原配置备份：" + backup);
                }
                else if (decision == "upload")
                {
                    // An explicit upload first keeps a backup of both sides before the cloud copy
                    // is replaced.
                    if (mode == "upload") { preserve = await Task.Run(delegate { return CloudFiles.Preserve(home, local.Text, incoming); }); keepConflict = true; if (!Current(generation)) return; }
                    // baseRevision carries the revision this upload is based on, and the new
                    // revision is checked against it below.
                    string payload = CloudBundle.Encode(new Dictionary<string, object> { { "baseRevision", remoteRevision }
                        , { "bundle", CloudBundle.Json().DeserializeObject(local.Text) } });
                    response = await Task.Run(delegate { return transport.Request("PUT", "/api/sync", authToken, payload); });
                    if (!Current(generation)) return;
                    var putRoot = CloudBundle.ObjectValue(CloudBundle.Json().DeserializeObject(response));
                    long newRevision = Revision(putRoot);
                    // The server must move forward: with base 7, a reply of 7 or less is treated
                    // as invalid data.
                    if (newRevision <= remoteRevision) throw CloudBundle.Invalid();
                    state.Accept(generation, newRevision, local.Hash);
                    lastTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " · 已上传本机";
                    Notify("本机配置已同步到云端，版本 " + newRevision + "。");
                }
                else { state.Accept(generation, remoteRevision, local.Hash); lastTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " · 已检查"; Notify("本机与云端配置一致，版本 " + remoteRevision + "。"); }
            }
            catch (CloudHttpException ex)
            {
                if (!Current(generation)) return;
                // 401 signs the user out locally; failing to delete the session file is ignored
                // here.
                if (ex.StatusCode == 401) { LogoutLocal(); try { CloudSessionStore.Clear(sessionPath); } catch { } Notify(ex.Message); }
                else if (ex.StatusCode == 409)
                {
                    // A 409 pauses auto sync and tries to back up both the local and the incoming
                    // bundle.
                    state.Conflict = true;
                    string extra = null; try { extra = CloudFiles.Preserve(home, localPayload, incoming); } catch { }
                    if (Current(generation)) { Notify(ex.Message + (extra == null ? " 本地内容仍在原处。" : " 本机备份：" + extra)); ShowAccount(); }
                }
                else Notify(ex.Message);
            }
            catch (Exception ex)
            {
                if (!Current(generation)) return;
                // An IOException before any cloud bundle arrived only reports the error. Any other
                // exception, or an IO failure once a bundle was received, pauses auto sync as a
                // conflict.
                if (!(ex is IOException) || ex is InvalidDataException || incoming != null)
                {
                    state.Conflict = true;
                    // The backup is skipped when a branch above already wrote one.
                    if (!keepConflict) { try { CloudFiles.Preserve(home, localPayload, incoming); } catch { } }
                }
                if (Current(generation)) Notify(SafeError(ex));
            }
            finally { if (!disposed) { busy = false; var changed = Changed; if (changed != null) changed(); } }
        }
        public void Dispose()
        {
            // From another thread, disposal runs synchronously on the dispatcher; once the
            // dispatcher is shutting down, only the transport is disposed.
            if (!Dispatcher.CheckAccess())
            {
                if (!Dispatcher.HasShutdownStarted && !Dispatcher.HasShutdownFinished) Dispatcher.Invoke((Action)Dispose);
                else transport.Dispose();
                return;
            }
            // disposed is set first, so UI, Current and any continuation still pending stop
            // acting.
            if (disposed) return; disposed = true; state.Reset(null); session = null;
            if (timer != null) { timer.Stop(); timer.Tick -= Tick; }
            if (watcher != null) watcher.Dispose(); transport.Dispose();
            if (AccountWindow != null) AccountWindow.Close();
            // Clearing the events drops every subscriber, including any account window.
            Changed = null; Applied = null;
        }
    }
}
