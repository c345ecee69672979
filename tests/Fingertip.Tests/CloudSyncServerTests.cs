/*
 * Runs one end-to-end sync through CloudTransport against the SyncServer program, hosted in the
 * test process. It registers, captures a folder and uploads it, checks the stale-revision and
 * bad-login answers, applies the download to a second folder, then logs out. The constructor
 * points FINGERTIP_SYNC_URL at a free loopback port, and Dispose restores the old value and
 * deletes both folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Fingertip.Tests
{
    public class CloudSyncServerTests : IDisposable
    {
        readonly int port;
        readonly string previous = Environment.GetEnvironmentVariable("FINGERTIP_SYNC_URL");
        readonly string first = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        readonly string second = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        /// <summary>
        /// The variable is set here, not in the test: the runtime may initialise CloudTransport's
        /// static Address as soon as it compiles a method that reads it.
        /// </summary>
        public CloudSyncServerTests()
        {
            // Binding port 0 lets the system pick a free port, which is released at once so that
            // the server can take it.
            var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            Environment.SetEnvironmentVariable("FINGERTIP_SYNC_URL", "http://127.0.0.1:" + port);
        }
        public void Dispose()
        {
            Environment.SetEnvironmentVariable("FINGERTIP_SYNC_URL", previous);
            foreach (string folder in new[] { first, second }) if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }

        /// <summary>
        /// Joins the client classes the way CloudSync does, against the stand-in hosted in-process.
        /// </summary>
        [Fact]
        public void UploadsThenRestoresThroughTheStandIn()
        {
            using (var server = new SyncServer.Server(port))
            using (var transport = new CloudTransport())
            {
                server.Start();
                Assert.Equal("http://127.0.0.1:" + port, CloudTransport.Address);
                var json = CloudBundle.Json(); string session = null;
                // The lambda reads session when it is called, so every call after registration
                // stores the token sends it; error statuses surface as CloudHttpException.
                Func<string, string, string, IDictionary<string, object>> call = (method, path, body) =>
                    CloudBundle.ObjectValue(json.DeserializeObject(transport.Request(method, path, session, body)));
                session = (string)call("POST", "/api/auth/register", json.Serialize(new { username = "tester_1", password = "secret1" }))["token"];

                Directory.CreateDirectory(first); Directory.CreateDirectory(second);
                File.WriteAllText(Path.Combine(first, "radial.json"), "{\"Version\":1,\"Slots\":[null]}");
                CloudBundle local = CloudFiles.Capture(first, json.Serialize(Store.Defaults()));
                var read = call("GET", "/api/sync", null);
                Assert.Null(read["bundle"]);
                var state = new CloudState(); state.Reset("tester_1");
                Assert.Equal("upload", state.Decide(local.Hash, null, CloudBundle.IsPristine(local), "auto"));
                // baseRevision is the value just read, so this PUT succeeds and the revision goes
                // up by one.
                string put = CloudBundle.Encode(new Dictionary<string, object> { { "baseRevision", read["revision"] }, { "bundle", json.DeserializeObject(local.Text) } });
                Assert.Equal(Convert.ToInt64(read["revision"]) + 1, Convert.ToInt64(call("PUT", "/api/sync", put)["revision"]));

                // Sending the same body again carries the now stale revision, so the answer is
                // 409.
                Assert.Equal(409, Assert.Throws<CloudHttpException>(() => call("PUT", "/api/sync", put)).StatusCode);
                // A login with the name in different case and a wrong password must be refused
                // with 401.
                Assert.Equal(401, Assert.Throws<CloudHttpException>(() => transport.Request("POST", "/api/auth/login", null,
                    json.Serialize(new { username = "TESTER_1", password = "secret2" }))).StatusCode);

                // The stored bundle re-encodes to the local capture's hash and is then applied to
                // the empty second folder using that folder's own snapshot.
                string incoming = CloudBundle.Encode(call("GET", "/api/sync", null)["bundle"]);
                Assert.Equal(local.Hash, CloudBundle.Parse(incoming).Hash);
                CloudFiles.Apply(second, incoming, null, CloudFiles.ReadSnapshot(second), null);
                Assert.True(File.Exists(Path.Combine(second, "actions.json")));
                Assert.True(File.Exists(Path.Combine(second, "radial.json")));

                // Logout forgets the token on the server.
                call("POST", "/api/auth/logout", "{}");
                Assert.Equal(401, Assert.Throws<CloudHttpException>(() => call("GET", "/api/sync", null)).StatusCode);
            }
        }
    }
}
