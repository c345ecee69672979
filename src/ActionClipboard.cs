/*
 * Moves action definitions between the Windows clipboard and the program. Reading tries a
 * registered custom format first, copying its raw global-memory bytes through the Win32 clipboard
 * API and decoding them to JSON. If that format is absent, it reads Unicode text and accepts it
 * only when it starts like a JSON object or array. Writing goes through Windows Forms, and
 * WriteTextAsync retries while another process holds the clipboard.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Fingertip {
public static class ActionClipboard {
    public const string QuickerFormat = "quicker-action-item";
    /// <summary>
    /// ReadBytes allows 16 bytes above this, so blocks up to 4,194,320 bytes are accepted.
    /// </summary>
    public const int MaximumBytes = 4 * 1024 * 1024;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool OpenClipboard(IntPtr owner);
    [DllImport("user32.dll")]
    private static extern bool CloseClipboard();
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern uint RegisterClipboardFormat(string name);
    [DllImport("user32.dll")]
    private static extern bool IsClipboardFormatAvailable(uint format);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr GetClipboardData(uint format);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern UIntPtr GlobalSize(IntPtr handle);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GlobalLock(IntPtr handle);
    [DllImport("kernel32.dll")]
    private static extern bool GlobalUnlock(IntPtr handle);

    public static byte[] ReadQuickerBytes() {
        return ReadBytes(RegisterClipboardFormat(QuickerFormat));
    }

    private static byte[] ReadBytes(uint format) {
        // Returns null rather than throwing when the format is absent, which lets Read fall back
        // to plain text.
        if (format == 0 || !IsClipboardFormatAvailable(format)) return null;
        bool opened = false;
        // Makes up to four open attempts with a 30 ms sleep between them, about 90 ms in all,
        // before reporting the clipboard as busy.
        for (int i = 0; i < 4 && !opened; i++) {
            opened = OpenClipboard(IntPtr.Zero);
            if (!opened && i < 3) Thread.Sleep(30);
        }
        if (!opened) throw new System.IO.IOException("剪贴板正被其它程序占用，请稍后再粘贴。");
        try {
            IntPtr handle = GetClipboardData(format);
            if (handle == IntPtr.Zero) throw new System.IO.IOException("剪贴板内容已改变，请重新复制动作。");
            // The whole global allocation is copied, so the bytes can run past the meaningful
            // data.
            ulong size = GlobalSize(handle).ToUInt64();
            if (size == 0 || size > (ulong)MaximumBytes + 16)
                throw new System.IO.IOException("剪贴板动作为空或超过 4 MB 限制。");
            IntPtr pointer = GlobalLock(handle);
            if (pointer == IntPtr.Zero) throw new System.IO.IOException("无法读取这条剪贴板内容，请重新复制动作。");
            try {
                // The cast cannot overflow because size was capped just above.
                byte[] bytes = new byte[(int)size];
                Marshal.Copy(pointer, bytes, 0, bytes.Length);
                return bytes;
            } finally { GlobalUnlock(handle); }
        } finally { CloseClipboard(); }
    }

    public static ClipboardActionData Read() {
        byte[] quicker = ReadQuickerBytes();
        if (quicker != null) {
            return new ClipboardActionData {
                Json = QuickerClipboardCodec.DecodeJson(quicker),
                Source = "Quicker 复制的动作"
            };
        }
        byte[] unicode = ReadBytes(13); // CF_UNICODETEXT
        if (unicode == null) throw new System.IO.InvalidDataException("剪贴板里没有动作。请在 Quicker 里右键复制动作，或在官网动作详情中复制定义，再按 Ctrl+V。");
        // UTF-16 text needs an even number of bytes.
        if (unicode.Length % 2 != 0) throw new System.IO.InvalidDataException("剪贴板文本编码无效。");
        int length = 0;
        while (length + 1 < unicode.Length && (unicode[length] != 0 || unicode[length + 1] != 0)) length += 2;
        // Decodes as little-endian and throws on invalid sequences. A leading byte-order mark is
        // removed after trimming.
        string value = new System.Text.UnicodeEncoding(false, false, true).GetString(unicode, 0, length).Trim().TrimStart('\uFEFF');
        // Share links get their own message before the generic JSON-shape check.
        if (value.StartsWith("https://getquicker.net/", StringComparison.OrdinalIgnoreCase) ||
            value.StartsWith("https://www.getquicker.net/", StringComparison.OrdinalIgnoreCase))
            throw new System.IO.InvalidDataException("这是 Quicker 分享网址，还不包含动作定义。请在原版安装后右键该动作选择“复制”，或导出动作 JSON 后导入。");
        if (!value.StartsWith("{", StringComparison.Ordinal) && !value.StartsWith("[", StringComparison.Ordinal))
            throw new System.IO.InvalidDataException("剪贴板不是动作定义。可复制 Quicker 动作、本工具箱动作或动作 JSON。");
        return new ClipboardActionData { Json = value, Source = "剪贴板动作 JSON" };
    }

    public static void Copy(ActionSpec action) {
        if (action == null) throw new ArgumentNullException("action");
        System.Windows.Forms.Clipboard.SetText(Store.Json().Serialize(action), System.Windows.Forms.TextDataFormat.UnicodeText);
    }

    public static async System.Threading.Tasks.Task WriteTextAsync(string value) {
        if (value == null) throw new ArgumentNullException("value");
        System.Runtime.InteropServices.ExternalException lastBusyError = null;
        // Makes up to ten attempts with nine 80 ms waits between them, about 720 ms in all.
        for (int attempt = 0; attempt < 10; attempt++) {
            try {
                var data = new System.Windows.Forms.DataObject();
                // DataObject 会把空字符串当成格式名而拒绝；清空不需要任何内容数据。
                if (value.Length > 0)
                    data.SetText(value, System.Windows.Forms.TextDataFormat.UnicodeText);
                // The data stays on the clipboard after the program exits. The built-in retries
                // are disabled because this loop does the retrying.
                System.Windows.Forms.Clipboard.SetDataObject(data, true, 0, 0);
                return;
            } catch (System.Runtime.InteropServices.ExternalException ex) {
                // Only the cannot-open-clipboard error is retried; any other failure propagates at
                // once.
                if (ex.ErrorCode != unchecked((int)0x800401D0)) throw; // OpenClipboard 打不开
                lastBusyError = ex;
            }
            if (attempt + 1 < 10) await System.Threading.Tasks.Task.Delay(80);
        }
        throw new System.IO.IOException("剪贴板仍被其它程序占用，请稍后重试。", lastBusyError);
    }
}
}
