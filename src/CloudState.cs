/*
 * Tracks the last accepted cloud revision and hash for the signed-in user and decides what a sync
 * should do. Reset increments Generation, so Accept ignores any result carrying an older
 * generation, or any result when no user is set.
 */
namespace Fingertip
{
    internal sealed class CloudState
    {
        public long Generation { get; private set; }
        public long Revision { get; private set; }
        public string Hash { get; private set; }
        public string Username { get; private set; }
        public bool Conflict { get; set; }

        public void Reset(string username)
        {
            Generation++; Username = username; Revision = 0; Hash = null; Conflict = false;
        }
        public bool Accept(long generation, long revision, string hash)
        {
            if (generation != Generation || Username == null) return false;
            Revision = revision; Hash = hash; Conflict = false; return true;
        }
        /// <summary>
        /// Example: with Hash "A", local "B" and remote "A", only the local copy changed, so the
        /// result is "upload"; with local "B" and remote "C", both changed, so the result is
        /// "conflict". Without a stored Hash, a pristine local copy takes the remote one.
        /// </summary>
        public string Decide(string local, string remote, bool pristine, string mode)
        {
            if (mode == "upload") return "upload";
            if (mode == "restore") return remote != null ? "restore" : "empty";
            if (Conflict) return "conflict";
            if (local == remote) return "accept";
            if (Hash == null) return remote == null ? "upload" : (pristine ? "restore" : "choose");
            bool localChanged = local != Hash, remoteChanged = remote != Hash;
            if (localChanged && remoteChanged) return "conflict";
            if (localChanged) return "upload";
            if (remoteChanged) return remote != null ? "restore" : "choose";
            return "accept";
        }
    }
}
