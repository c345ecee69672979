/*
 * With "--self-test", the program runs the checks and returns their exit code. The report goes to
 * the given path or to verification.json one folder above the executable. Otherwise it starts the
 * app after ensuring a single instance, and passes along whether "--manage" was given.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Threading;
using Forms = System.Windows.Forms;
using Fingertip;

namespace Fingertip {
public static class Program {
    [STAThread]
    public static int Main(string[] args) {
        if (args.Length > 0 && args[0] == "--self-test")
            return SelfTest.Run(args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "verification.json"));
        // The "Local\" prefix scopes the mutex to the current Windows session. WaitOne(0) returns
        // at once, so a second copy shows a hint and exits with 0.
        using (var mutex = new Mutex(false, "Local\\FingertipToolbox_v1")) {
            if (!mutex.WaitOne(0, false)) {
                MessageBox.Show("指尖工具箱已运行，请点击系统托盘图标或按 Ctrl+Alt+Q。", "指尖工具箱");
                return 0;
            }
            try {
                var app = new ToolboxApp();
                // Exceptions raised on the UI thread are shown and marked handled, so the app
                // keeps running instead of closing.
                app.DispatcherUnhandledException += (o,e) => { UI.Error(e.Exception); e.Handled = true; };
                app.Start(args.Contains("--manage"));
                app.Run();
                return 0;
            } catch (Exception ex) { MessageBox.Show(ex.ToString(), "指尖工具箱启动失败"); return 1; }
            finally { mutex.ReleaseMutex(); }
        }
    }
}
}
