/*
 * Turns imported JSON text into a list of actions and supplies small WPF styling helpers. It also
 * hosts the tray application, which captures the foreground window as the action target, registers
 * three global hotkeys on the manager window's handle and opens the quick panel or radial menu
 * near the cursor. Start must run first: it loads the settings, creates the manager whose handle
 * receives WM_HOTKEY, and wires up triggers, hotkeys, gestures and cloud sync, which
 * ReloadAfterSync, Changed and ExitApp later reconfigure or dispose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using TextBox = System.Windows.Controls.TextBox;
using Control = System.Windows.Controls.Control;
using Cursors = System.Windows.Input.Cursors;
using FontFamily = System.Windows.Media.FontFamily;
namespace Fingertip
{
    /// <summary>
    /// Accepts three shapes: a full settings export, this program's own action objects (alone or in
    /// an array), and Quicker V1 actions, which are handed to QuickerActionImport.
    /// </summary>
    public static class Importer {
        /// <summary>
        /// Returns an empty string when the key is missing or its value is null, otherwise
        /// Convert.ToString of the value.
        /// </summary>
        static string S(IDictionary<string,object> d,string k){object v;return d.TryGetValue(k,out v)&&v!=null?Convert.ToString(v):"";}
        public static ImportResult Parse(string text){
            if(string.IsNullOrWhiteSpace(text))throw new ArgumentException("没有可导入的动作内容。");
            // The limit counts characters, not bytes, and is checked before trimming; 4*1024*1024
            // is 4194304 characters.
            if(text.Length>4*1024*1024)throw new Exception("导入文件不能超过 4 MB。"); text=text.Trim().TrimStart('\uFEFF');
            // A first untyped parse is used only to detect the shape before a typed deserialize.
            var o=Store.Json().DeserializeObject(text);ImportResult r=new ImportResult();
            var d=o as IDictionary<string,object>;
            // A settings export is recognised by having both Version and Actions. Every action
            // gets a fresh Id, and a validation failure does not reject it but is stored in
            // Unsupported. This path returns early, so an export with zero actions skips the empty
            // check below.
            if(d!=null&&d.ContainsKey("Version")&&d.ContainsKey("Actions")){Settings s=Store.Json().Deserialize<Settings>(text);Store.Validate(s);foreach(ActionSpec a in s.Actions){a.Id=Guid.NewGuid().ToString("N");try{Executor.Validate(a);}catch(Exception e){a.Unsupported=e.Message;}r.Actions.Add(a);}return r;}
            // Arrays are capped at 5000 entries; anything that is not an array is treated as a
            // single action.
            var arr=o as object[];if(arr!=null){if(arr.Length>5000)throw new Exception("一次导入不能超过 5000 个动作。");foreach(object x in arr)Add(x,r);}else Add(o,r);
            if(r.Actions.Count==0)throw new Exception("文件中没有动作。");return r;
        }
        static void Add(object raw,ImportResult r){
            var d=raw as IDictionary<string,object>; if(d==null) throw new Exception("动作必须是 JSON 对象。");
            // Own-format actions have Steps and Title but no ActionType. The dictionary is
            // serialized back to text so it can be deserialized as a typed ActionSpec.
            if(d.ContainsKey("Steps")&&d.ContainsKey("Title")&&!d.ContainsKey("ActionType")){ActionSpec a=Store.Json().Deserialize<ActionSpec>(Store.Json().Serialize(d));a.Id=Guid.NewGuid().ToString("N");try{Executor.Validate(a);}catch(Exception e){a.Unsupported=e.Message;}r.Actions.Add(a);return;}
            // Anything else needs both ActionType and Title before it counts as a Quicker action.
            if(!d.ContainsKey("ActionType")||!d.ContainsKey("Title"))throw new Exception("不识别的动作格式。支持本程序 JSON 和 Quicker V1 动作 JSON。");
            r.Actions.Add(QuickerActionImport.ConvertAction(d));
        }
    }
    static class UI {
        /// <summary>
        /// Static initializers run in order, so while Ink is built Blue is still null and B's
        /// fallback becomes RoyalBlue.
        /// </summary>
        public static Brush Ink=B("#18243B"),Muted=B("#728097"),Blue=B("#4F6EF7"),Line=B("#E5EAF2");
        /// <summary>
        /// An unparsable colour string falls back to Blue instead of throwing.
        /// </summary>
        public static Brush B(string c){try{return(Brush)new BrushConverter().ConvertFromString(c);}catch{return Blue??Brushes.RoyalBlue;}}
        public static TextBlock T(string s,double size,Brush color){return new TextBlock{Text=s,FontSize=size,Foreground=color,TextWrapping=TextWrapping.Wrap,VerticalAlignment=VerticalAlignment.Center};}
        /// <summary>
        /// Primary buttons get a blue fill with white text; the handler is attached before the
        /// button is returned.
        /// </summary>
        public static Button Btn(string s,RoutedEventHandler click,bool primary=false){var b=new Button{Content=s,Padding=new Thickness(14,9,14,9),Margin=new Thickness(0,0,8,0),Cursor=Cursors.Hand,Background=primary?Blue:Brushes.White,Foreground=primary?Brushes.White:Ink,BorderBrush=Line,BorderThickness=new Thickness(1)};b.Click+=click;return b;}
        public static TextBox Box(string value){return new TextBox{Text=value??"",Padding=new Thickness(10,8,10,8),BorderBrush=Line,BorderThickness=new Thickness(1),Margin=new Thickness(0,6,0,12)};}
        public static Border Card(UIElement child){return new Border{Background=Brushes.White,BorderBrush=Line,BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(12),Padding=new Thickness(18),Child=child};}
        public static void Error(Exception e){System.Windows.MessageBox.Show(e.Message,"指尖工具箱",MessageBoxButton.OK,MessageBoxImage.Warning);}
        /// <summary>
        /// Implicit styles are keyed by type, and ResourceDictionary.Add throws on a duplicate key,
        /// so this must run once per application.
        /// </summary>
        public static void Theme(System.Windows.Application a){a.Resources.Add(typeof(Window),new Style(typeof(Window)){Setters={new Setter(Control.FontFamilyProperty,new FontFamily("Microsoft YaHei UI")),new Setter(Control.FontSizeProperty,13.0),new Setter(Control.BackgroundProperty,B("#F5F7FB"))}});
            a.Resources.Add(typeof(System.Windows.Controls.ToolTip),new Style(typeof(System.Windows.Controls.ToolTip)){Setters={new Setter(FrameworkElement.MaxWidthProperty,360.0)}});
        }
    }
    public class ToolboxApp:System.Windows.Application{
        /// <summary>
        /// Target is the external window that actions run against, and ContextProcess is its
        /// process name, which selects the automatic scene.
        /// </summary>
        public Settings Data;public Manager Main;public PopupPanel Panel;public IntPtr Target;public string ContextProcess="";
        /// <summary>
        /// busy stops a second action from starting while one is running; firstPanel gives the very
        /// first panel a fixed position.
        /// </summary>
        NotifyIcon tray;HwndSource source;bool busy=false,firstPanel=true;
        public bool IsActionRunning{get{return busy;}}
        /// <summary>
        /// Editor windows are detected by type or by exact title text, so renaming one of these
        /// window titles silently stops it counting.
        /// </summary>
        public bool IsConfigurationEditing{get{return Windows.Cast<System.Windows.Window>().Any(w=>w.IsVisible&&(w is ActionEditor||w is BasicActionEditor||w.Title.StartsWith("导入预览",StringComparison.Ordinal)||w.Title=="添加软件场景"||w.Title.StartsWith("动作快捷键 ·",StringComparison.Ordinal)||w.Title=="方向手势设置"||w.Title=="方向菜单设置"||w.Title=="指尖工具箱 · 悬浮工具栏设置"||w.Title.StartsWith("指尖工具箱设置 ·",StringComparison.Ordinal)));}}
        public InputTriggers Triggers;public ActionHotkeys Hotkeys;public GestureSupport Gestures;public CloudSync Cloud;public Action<string> OnLog;
        public void Save(){Store.Save(Data);if(Cloud!=null)Cloud.MarkDirty();}
        /// <summary>
        /// The foreground window is read before any own window appears. Loading and then saving at
        /// once writes the loaded settings back. The manager is shown so it has a handle for the
        /// message hook.
        /// </summary>
        public void Start(bool showManager=false){IntPtr h=Native.GetForegroundWindow();if(h!=IntPtr.Zero){Target=h;ContextProcess=Native.ProcessName(h);}Data=Store.Load();Save();UI.Theme(this);ShutdownMode=ShutdownMode.OnExplicitShutdown;Main=new Manager(this);MainWindow=Main;Main.Show();source=HwndSource.FromHwnd(new System.Windows.Interop.WindowInteropHelper(Main).Handle);source.AddHook(MessageHook);
            // 0x4003 is MOD_ALT | MOD_CONTROL | MOD_NOREPEAT. Ids 418–420 must match MessageHook
            // and ExitApp.
            bool okOpen=Native.RegisterHotKey(source.Handle,418,0x4003,(uint)KeyInterop.VirtualKeyFromKey(Key.Q));bool okMenu=Native.RegisterHotKey(source.Handle,419,0x4003,(uint)KeyInterop.VirtualKeyFromKey(Key.R));bool okDiag=Native.RegisterHotKey(source.Handle,420,0x4003,(uint)KeyInterop.VirtualKeyFromKey(Key.D));
            Main.Status(okOpen?"准备就绪 · Ctrl + Alt + Q 随时唤出":"快捷键已被占用；可使用托盘图标唤出面板。");
            // Tray events arrive through WinForms, so each one is marshalled onto the WPF
            // dispatcher.
            tray=new NotifyIcon{Icon=SystemIcons.Application,Text="指尖工具箱 · Ctrl+Alt+Q",Visible=true};var menu=new ContextMenuStrip();menu.Items.Add("弹出快捷面板",null,delegate{Dispatcher.Invoke(()=>Toggle());});menu.Items.Add("管理动作",null,delegate{Dispatcher.Invoke(()=>ShowManager());});menu.Items.Add("退出",null,delegate{Dispatcher.Invoke(()=>ExitApp());});tray.ContextMenuStrip=menu;tray.MouseClick+=delegate(object o,System.Windows.Forms.MouseEventArgs e){if(e.Button==MouseButtons.Left)Dispatcher.Invoke(()=>Toggle());};
            // Without showManager the manager hides and the panel opens at Background priority,
            // after start-up work has finished.
            SetMouseHook();Hotkeys=new ActionHotkeys(this,source.Handle);Gestures=new GestureSupport(this);Gestures.Configure();Cloud=new CloudSync(this);Cloud.Applied+=ReloadAfterSync;Cloud.Start();if(!okMenu||!okDiag)Main.Status("部分快捷键被占用；可从面板更多菜单打开轮盘或诊断。");if(!showManager){Main.Hide();Dispatcher.BeginInvoke(new Action(()=>Toggle()),System.Windows.Threading.DispatcherPriority.Background);}}
        /// <summary>
        /// 786 is WM_HOTKEY (0x0312), and wParam carries the id passed to RegisterHotKey.
        /// </summary>
        IntPtr MessageHook(IntPtr h,int msg,IntPtr w,IntPtr l,ref bool handled){if(msg==786){int id=w.ToInt32();if(id==418){Toggle();handled=true;}else if(id==419){OpenRadial();handled=true;}else if(id==420){FeatureSettingsWindow.Diagnostics(this);handled=true;}}return IntPtr.Zero;}
        public void SetMouseHook(){if(Triggers==null)Triggers=new InputTriggers(this);Triggers.Configure();}
        public void MouseActivate(){if(Panel!=null&&Panel.IsVisible&&Panel.TryRunAtPointer())return;Toggle();}
        /// <summary>
        /// The application's own process, Idle and empty names are ignored, so Target keeps the
        /// last external window.
        /// </summary>
        public void CaptureTarget(){IntPtr h=Native.GetForegroundWindow();string p=Native.ProcessName(h);if(h!=IntPtr.Zero&&p!="Idle"&&!String.IsNullOrEmpty(p)&&!String.Equals(p,Process.GetCurrentProcess().ProcessName,StringComparison.OrdinalIgnoreCase)){Target=h;ContextProcess=p;}}
        public void OpenRadial(){CaptureTarget();if(Panel!=null)Panel.Hide();RadialMenu.Open(this);}
        /// <summary>
        /// Cursor and work-area pixels are converted to DIPs, then the panel is centred
        /// horizontally on the cursor and placed 100 above it, clamped to the work area. Example:
        /// cursor (500,300), area 1920×1040, panel 400×600 gives Left=max(0,min(300,1520))=300 and
        /// Top=max(0,min(200,440))=200.
        /// </summary>
        public void Toggle(){if(Panel!=null&&Panel.IsVisible){Panel.Hide();return;}RadialMenu.Close();CaptureTarget();if(Panel==null)Panel=new PopupPanel(this);Panel.SelectAutomaticScene(Store.MatchScene(Data,ContextProcess));Panel.Page=0;Panel.Refresh();System.Drawing.Point cursor=System.Windows.Forms.Cursor.Position;var wa=Screen.FromPoint(cursor).WorkingArea;System.Windows.Media.Matrix dpiScale=source.CompositionTarget.TransformFromDevice;System.Windows.Point pc=dpiScale.Transform(new System.Windows.Point(cursor.X,cursor.Y));System.Windows.Point pt=dpiScale.Transform(new System.Windows.Point(wa.Left,wa.Top));System.Windows.Point pb=dpiScale.Transform(new System.Windows.Point(wa.Right,wa.Bottom));Panel.Left=Math.Max(pt.X,Math.Min(pc.X-Panel.Width/2,pb.X-Panel.Width));Panel.Top=Math.Max(pt.Y,Math.Min(pc.Y-100,pb.Y-Panel.Height));
            // The first panel is placed 24 DIPs from the left edge and centred vertically; with
            // the numbers above, Top=(1040−600)/2=220.
            if(firstPanel){Panel.Left=pt.X+24;Panel.Top=Math.Max(pt.Y,pt.Y+(pb.Y-pt.Y-Panel.Height)/2);firstPanel=false;}
            Panel.Show();Panel.Activate();Panel.FocusSearch();}
        public void ShowManager(){if(Panel!=null)Panel.Hide();Main.Show();Main.WindowState=WindowState.Normal;Main.Activate();Main.Refresh();}
        public void ShowAccount(){if(Panel!=null)Panel.Hide();Cloud.ShowAccount();}
        /// <summary>
        /// Everything built from Data is reopened or reconfigured, because the reload replaces the
        /// whole settings object.
        /// </summary>
        public void ReloadAfterSync(){Data=Store.Load();RadialMenu.Close();FloatingActions.CloseAll();Main.Refresh();if(Panel!=null)Panel.Refresh();SetMouseHook();Hotkeys.Reload();Gestures.Configure();Main.Status("账号配置已恢复到本机。");}
        void ReportStatus(string s){Main.Status(s);}
        /// <summary>
        /// async void, so failures are caught here and shown in a message box. busy is cleared in
        /// finally, and Runs only grows after a successful run.
        /// </summary>
        public async void Run(ActionSpec a){if(busy){Main.Status("已有动作正在运行。");return;}busy=true;try{if(Panel!=null&&!Panel.Pinned)Panel.Hide();await Executor.Run(a,Target,ReportStatus);a.Runs++;Save();Main.Refresh();Main.Status("已完成 · "+a.Title);}catch(Exception e){Main.Status("失败 · "+a.Title);UI.Error(e);}finally{busy=false;}}
        /// <summary>
        /// Hooks, hotkeys and the tray icon are released first. The RealClose flags are set before
        /// the explicit Shutdown that ShutdownMode requires.
        /// </summary>
        public void ExitApp(){if(Cloud!=null)Cloud.Dispose();if(source!=null)foreach(int id in new[]{418,419,420})Native.UnregisterHotKey(source.Handle,id);if(Hotkeys!=null)Hotkeys.Dispose();if(Gestures!=null)Gestures.Dispose();if(Triggers!=null)Triggers.Dispose();RadialMenu.Close();FloatingActions.CloseAll();if(tray!=null){tray.Visible=false;tray.Dispose();}if(Panel!=null)Panel.RealClose=true;Main.RealClose=true;Shutdown();}
        /// <summary>
        /// Called after any settings edit; it saves, refreshes both views and rebuilds the hotkeys
        /// and gestures that read Data.
        /// </summary>
        public void Changed(){Save();Main.Refresh();if(Panel!=null)Panel.Refresh();if(Hotkeys!=null)Hotkeys.Reload();if(Gestures!=null)Gestures.Configure();}
    }
}
