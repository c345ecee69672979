using System.IO;

namespace Fingertip
{
    /// <summary>
    /// Derives from IOException, so handlers for IOException also catch HTTP failures.
    /// </summary>
    internal sealed class CloudHttpException : IOException
    {
        internal int StatusCode { get; private set; }
    }
}
