using System.IO;

namespace Fingertip
{
    /// <summary>
    /// Derives from IOException, so handlers for IOException also catch HTTP failures.
    /// </summary>
    internal sealed class CloudHttpException : IOException
    {
        internal int StatusCode { get; private set; }

        /// <summary>
        /// The message is shown to the user as it is, so it is worded for the call that failed.
        /// </summary>
        internal CloudHttpException(int statusCode, string path) : base(Describe(statusCode, path)) { StatusCode = statusCode; }

        static string Describe(int status, string path)
        {
            if (path == "/api/auth/login" && (status == 400 || status == 401 || status == 403)) return "用户名或密码错误。";
            if (path == "/api/auth/register" && status == 409) return "用户名已被注册，请换一个用户名。";
            if (status == 401) return "登录已过期，请重新登录。";
            if (path == "/api/sync" && status == 409) return "云端配置已在其他设备上更改，本次同步未覆盖。";
            return "云端请求失败（HTTP " + status + "）。";
        }
    }
}
