// Stand-in for the program's account and sync server, for local runs and tests. It serves only the
// calls CloudSync makes, listens on 127.0.0.1 only and keeps accounts, tokens and bundles in memory.
// Start: mono stubs/SyncServer/bin/Debug/net48/SyncServer.exe [port]   (port 5080 by default)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace SyncServer
{
    /// <summary>
    /// Runs a JSON-over-HTTP account and sync service on the loopback address until the process
    /// ends. Register and login hash the password with a random per-account salt and issue a random
    /// bearer token that lasts 30 days, and logout drops that token. GET /api/sync returns the
    /// caller's revision, bundle and update time. PUT /api/sync replaces the bundle only when
    /// baseRevision equals the stored revision and answers 409 otherwise. Requests are handled one
    /// at a time on a background thread, any exception while handling becomes an empty 400 reply,
    /// and other routes get 404.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5080;
            var server = new Server(port);
            server.Start();
            Console.WriteLine("Sync stand-in listening on http://127.0.0.1:" + port + "/ (Ctrl+C stops it)");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }

    /// <summary>
    /// Requests are served one at a time on a single thread, so the in-memory state needs no lock.
    /// </summary>
    public sealed class Server : IDisposable
    {
        sealed class Account { public string Name; public byte[] Salt, Hash; public long Revision; public object Bundle; public string UpdatedAt = ""; }
        sealed class Token { public Account Account; public DateTime ExpiresAt; }
        readonly HttpListener listener = new HttpListener();
        readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, Token> tokens = new Dictionary<string, Token>(StringComparer.Ordinal);

        public Server(int port) { listener.Prefixes.Add("http://127.0.0.1:" + port + "/"); }
        public void Start() { listener.Start(); new Thread(Loop) { IsBackground = true }.Start(); }
        public void Dispose() { listener.Close(); }

        /// <summary>
        /// The same limits as the client's serializer, so any bundle the client sends fits.
        /// </summary>
        static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 + 64 * 1024, RecursionLimit = 64 }; }
        static byte[] RandomBytes(int length) { var bytes = new byte[length]; using (var rng = new RNGCryptoServiceProvider()) rng.GetBytes(bytes); return bytes; }
        /// <summary>
        /// PBKDF2-SHA256 with a per-account salt; 10 000 rounds keep a login under half a second on Mono.
        /// </summary>
        static byte[] Derive(string password, byte[] salt)
        { using (var kdf = new Rfc2898DeriveBytes(password, salt, 10000, HashAlgorithmName.SHA256)) return kdf.GetBytes(32); }

        void Loop()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); } catch { return; }
                int status; object reply = null;
                try { status = Handle(context.Request, out reply); }
                catch { status = 400; reply = null; }
                try
                {
                    byte[] body = reply == null ? new byte[0] : new UTF8Encoding(false).GetBytes(Json().Serialize(reply));
                    context.Response.StatusCode = status; context.Response.ContentType = "application/json; charset=utf-8";
                    context.Response.ContentLength64 = body.Length; context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
                catch { context.Response.Abort(); }
            }
        }

        /// <summary>
        /// Returns the HTTP status; reply is the object sent back as JSON, or null for no body.
        /// Malformed input throws and is answered with 400.
        /// </summary>
        int Handle(HttpListenerRequest request, out object reply)
        {
            reply = null;
            string path = request.Url.AbsolutePath, text;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) text = reader.ReadToEnd();
            var input = text.Length == 0 ? null : (IDictionary<string, object>)Json().DeserializeObject(text);
            if (request.HttpMethod == "POST" && (path == "/api/auth/register" || path == "/api/auth/login"))
            {
                string name = (string)input["username"], password = (string)input["password"];
                if (name == null || password == null) return 400;
                Account account;
                if (path == "/api/auth/register")
                {
                    if (accounts.ContainsKey(name)) return 409;
                    account = new Account { Name = name, Salt = RandomBytes(16) };
                    account.Hash = Derive(password, account.Salt);
                    accounts.Add(name, account);
                }
                else if (!accounts.TryGetValue(name, out account) || !Derive(password, account.Salt).SequenceEqual(account.Hash)) return 401;
                var token = new Token { Account = account, ExpiresAt = DateTime.UtcNow.AddDays(30) };
                string value = BitConverter.ToString(RandomBytes(32)).Replace("-", "");
                tokens.Add(value, token);
                reply = new Dictionary<string, object> {
                    { "token", value }, { "expiresAt", token.ExpiresAt.ToString("o") },
                    { "user", new Dictionary<string, object> { { "username", account.Name } } } };
                return 200;
            }
            string header = request.Headers["Authorization"] ?? "";
            string bearer = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header.Substring(7) : "";
            Token session;
            bool known = tokens.TryGetValue(bearer, out session) && session.ExpiresAt > DateTime.UtcNow;
            if (request.HttpMethod == "POST" && path == "/api/auth/logout")
            {
                if (!known) return 401;
                tokens.Remove(bearer); reply = new Dictionary<string, object>(); return 200;
            }
            if (path != "/api/sync" || (request.HttpMethod != "GET" && request.HttpMethod != "PUT")) return 404;
            if (!known) return 401;
            Account owner = session.Account;
            if (request.HttpMethod == "GET")
            {
                reply = new Dictionary<string, object> { { "revision", owner.Revision }, { "bundle", owner.Bundle }, { "updatedAt", owner.UpdatedAt } };
                return 200;
            }
            var bundle = input["bundle"] as IDictionary<string, object>;
            if (bundle == null) return 400;
            object baseRevision = input["baseRevision"];
            if (!(baseRevision is int || baseRevision is long)) return 400;
            if (Convert.ToInt64(baseRevision) != owner.Revision) return 409;
            owner.Bundle = bundle; owner.Revision++; owner.UpdatedAt = DateTime.UtcNow.ToString("o");
            reply = new Dictionary<string, object> { { "revision", owner.Revision } };
            return 200;
        }
    }
}
