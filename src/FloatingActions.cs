/*
 * Shows one always-on-top floating toolbar with eight action slots and a modal editor that chooses
 * which catalog actions fill them. Slot IDs and the dragged position are stored in floating.json
 * under Store.Home. LoadConfiguration validates that file strictly, or seeds slots when the file
 * is absent, and any failure yields empty slots in a read-only state that carries the error.
 * SaveConfiguration writes a temporary file and swaps it in only if the file on disk still matches
 * the bytes last read or written. Show and Configure run on the app's dispatcher and share the
 * static toolbar, editor and last-state fields; while the editor is open the toolbar is disabled
 * and hidden, then reloaded from disk.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Automation = System.Windows.Automation;

namespace Fingertip {
  public static class FloatingActions {
    private const int SlotCount = 8;
    private const int MaximumFileBytes = 64 * 1024;
    /// <summary>
    /// At most one toolbar is tracked; a toolbar for a different app is closed before a new one is
    /// made.
    /// </summary>
    private static ToolbarWindow toolbar;
    /// <summary>
    /// Non-null only while the modal editor is open; it blocks Show, slot clicks and drags.
    /// </summary>
    private static ConfigureWindow editor;
    /// <summary>
    /// The last configuration, app and error are kept only so DiagnosticText can report them.
    /// </summary>
    private static Configuration lastConfiguration;
    private static ToolboxApp lastApp;
    private static string lastError;

    /// <summary>
    /// Matches IDs exactly with ordinal comparison, and the first match wins when IDs repeat; a
    /// null or empty ID or a null catalog gives null, which callers show as an empty slot.
    /// </summary>
    internal static ActionSpec ResolveAction(IEnumerable<ActionSpec> actions,string id){
      return string.IsNullOrEmpty(id)||actions==null?null:actions.FirstOrDefault(a=>a!=null&&string.Equals(a.Id,id,StringComparison.Ordinal));
    }
    private static IEnumerable<ActionSpec> Catalog(ToolboxApp app){
      return app.Data!=null&&app.Data.Actions!=null?app.Data.Actions:Enumerable.Empty<ActionSpec>();
    }
    private static bool Runnable(ActionSpec action){
      return action!=null&&string.IsNullOrEmpty(action.Unsupported)&&action.Steps!=null&&action.Steps.Count>0;
    }

    /// <summary>
    /// Always returns exactly SlotCount entries, with null meaning an empty slot; Take(SlotCount+1)
    /// reads at most one extra item, so an oversized sequence is rejected without enumerating all
    /// of it. Three IDs become those three plus five nulls, and nine IDs throw. Null entries and
    /// duplicate IDs pass, but blank IDs or IDs over 256 characters do not.
    /// </summary>
    private static List<string> NormalizeIds(IEnumerable<string> ids){
      if(ids==null) throw new ArgumentException("动作列表不能为空。");
      List<string> result=ids.Take(SlotCount+1).ToList();
      if(result.Count>SlotCount) throw new ArgumentException("悬浮工具栏最多设置 8 个动作。");
      if(result.Any(id=>id!=null&&(string.IsNullOrWhiteSpace(id)||id.Length>256))) throw new ArgumentException("动作 ID 无效。");
      while(result.Count<SlotCount) result.Add(null);
      return result;
    }
    private static bool Finite(double value){
      return !double.IsNaN(value)&&!double.IsInfinity(value);
    }
    /// <summary>
    /// Only boxed numeric types are accepted, so a numeric string, a boolean or null is rejected;
    /// NaN and infinity are rejected after conversion.
    /// </summary>
    private static double Coordinate(object value){
      if(!(value is int||value is long||value is decimal||value is double||value is float)) throw new ArgumentException("位置必须为数字。");
      double result=Convert.ToDouble(value,CultureInfo.InvariantCulture);
      if(!Finite(result)) throw new ArgumentException("位置必须为有限数字。");
      return result;
    }

    /// <summary>
    /// Snapshot holds the exact bytes last read or written, and stays null when no file existed at
    /// load; SaveConfiguration compares the disk against it. Setting Error also makes the state
    /// read-only, and a failed drag save does this.
    /// </summary>
    internal sealed class Configuration {
      internal byte[] Snapshot;
      public string FilePath{get;internal set;}
      public List<string> ActionIds{get;internal set;}
      public bool HasPosition{get;internal set;}
      public double Left{get;internal set;}
      public double Top{get;internal set;}
      public string Error{get;internal set;}
      public bool ReadOnly{get{return Error!=null;}}
    }
    internal static Configuration LoadConfiguration(string home,IEnumerable<ActionSpec> actions){
      // The default is already eight empty slots, so both the early return and the catch path hand
      // back a full list.
      Configuration result=new Configuration{FilePath=Path.Combine(Path.GetFullPath(home),"floating.json"),ActionIds=NormalizeIds(new string[0])};
      try{
        // A directory at this path counts as an error rather than a missing file, so it becomes
        // read-only and is never replaced.
        if(Directory.Exists(result.FilePath)) throw new IOException("floating.json 是目录，不能读取。");
        if(!File.Exists(result.FilePath)){
          // With no file, up to four distinct global-scene actions are taken in catalog order, and
          // invalid IDs are skipped so NormalizeIds cannot throw; nothing is written here, and the
          // null Snapshot tells a later save that the file must still be absent.
          HashSet<string> used=new HashSet<string>(StringComparer.Ordinal);
          result.ActionIds=NormalizeIds((actions??Enumerable.Empty<ActionSpec>()).Where(a=>a!=null&&a.Scene=="全局"&&
            !string.IsNullOrWhiteSpace(a.Id)&&a.Id.Length<=256&&used.Add(a.Id)).Take(4).Select(a=>a.Id));
          return result;
        }
        FileInfo information=new FileInfo(result.FilePath);
        // The size is checked before the bytes are read, so an oversized file is never loaded.
        if(information.Length>MaximumFileBytes) throw new IOException("配置文件超过 64 KB。");
        result.Snapshot=File.ReadAllBytes(result.FilePath);
        // The strict UTF-8 decoder throws on invalid bytes, and a leading byte-order mark is
        // dropped before parsing.
        string text=new UTF8Encoding(false,true).GetString(result.Snapshot).TrimStart('\uFEFF');
        var values=Store.Json().DeserializeObject(text) as IDictionary<string,object>;
        HashSet<string> known=new HashSet<string>(new[]{"Version","ActionIds","HasPosition","Left","Top"},StringComparer.Ordinal);
        // Unknown keys, a missing or non-integer Version, any Version other than 1, and a missing
        // ActionIds are all rejected.
        if(values==null||values.Keys.Any(key=>!known.Contains(key))||!values.ContainsKey("Version")||!(values["Version"] is int)||
          (int)values["Version"]!=1||!values.ContainsKey("ActionIds")) throw new ArgumentException("不支持的悬浮工具栏配置格式或版本。");
        object[] rawIds=values["ActionIds"] as object[];
        // Each entry must be a string or null; null entries become empty slots.
        if(rawIds==null||rawIds.Any(value=>value!=null&&!(value is string))) throw new ArgumentException("动作 ID 必须是文本数组。");
        List<string> ids=NormalizeIds(rawIds.Select(value=>(string)value));
        bool hasPosition=false;
        if(values.ContainsKey("HasPosition")){
          if(!(values["HasPosition"] is bool)) throw new ArgumentException("位置标记无效。");
          hasPosition=(bool)values["HasPosition"];
        }
        // A true HasPosition needs both coordinates; Left and Top are still validated when present
        // without it, and default to 0 when absent.
        if(hasPosition&&(!values.ContainsKey("Left")||!values.ContainsKey("Top"))) throw new ArgumentException("缺少已保存的位置。");
        double left=values.ContainsKey("Left")?Coordinate(values["Left"]):0;
        double top=values.ContainsKey("Top")?Coordinate(values["Top"]):0;
        // Fields are assigned only after every check has passed, so a partly valid file leaves
        // nothing behind in the result.
        result.ActionIds=ids;result.HasPosition=hasPosition;result.Left=left;result.Top=top;
      }catch(Exception error){
        result.ActionIds=NormalizeIds(new string[0]);
        result.Error="悬浮配置无法读取；原文件保留，编辑及位置保存已禁用。\n"+result.FilePath+"\n"+error.Message;
      }
      return result;
    }
    /// <summary>
    /// Null Snapshot means the path must still hold no file or directory; otherwise the current
    /// bytes must equal the snapshot exactly, or the save is refused.
    /// </summary>
    private static void CheckSnapshot(Configuration state){
      if(state.Snapshot==null){
        if(File.Exists(state.FilePath)||Directory.Exists(state.FilePath)) throw new IOException("配置已由其他操作创建，请重新打开设置。");
      }else if(!File.Exists(state.FilePath)||!state.Snapshot.SequenceEqual(File.ReadAllBytes(state.FilePath))){
        throw new IOException("配置已被外部修改；未覆盖文件，请重新打开设置。");
      }
    }
    /// <summary>
    /// Validation and serialization finish before the disk is touched; state fields change only
    /// after the swap succeeds, so a failed save leaves the state as it was.
    /// </summary>
    internal static void SaveConfiguration(Configuration state,IEnumerable<string> actionIds,double left,double top,bool hasPosition){
      if(state==null) throw new ArgumentNullException("state");
      if(state.ReadOnly) throw new InvalidOperationException(state.Error);
      List<string> ids=NormalizeIds(actionIds);
      if(!Finite(left)||!Finite(top)) throw new ArgumentException("位置必须为有限数字。");
      byte[] bytes=new UTF8Encoding(false).GetBytes(Store.Json().Serialize(new{Version=1,ActionIds=ids,HasPosition=hasPosition,Left=left,Top=top}));
      // Checked once before the temporary write and again just before the swap, which narrows the
      // window for a concurrent edit.
      CheckSnapshot(state);
      Directory.CreateDirectory(Path.GetDirectoryName(state.FilePath));
      // A unique name beside the target keeps the move on the same volume, and CreateNew fails
      // rather than overwrite an existing file.
      string temporary=state.FilePath+"."+Guid.NewGuid().ToString("N")+".tmp";
      try{
        using(FileStream stream=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None)){
          // Flush(true) pushes the bytes to disk before the rename makes them visible.
          stream.Write(bytes,0,bytes.Length);stream.Flush(true);
        }
        CheckSnapshot(state);
        // Move is used when no original existed, and it fails if one has appeared; Replace swaps
        // an existing file without keeping a backup.
        if(state.Snapshot==null) File.Move(temporary,state.FilePath);else File.Replace(temporary,state.FilePath,null);
        // The written bytes become the new snapshot that the next save compares against.
        state.Snapshot=bytes;state.ActionIds=ids;state.Left=left;state.Top=top;state.HasPosition=hasPosition;
      }finally{
        // Removes the temporary file whenever Move or Replace did not consume it.
        if(File.Exists(temporary)) File.Delete(temporary);
      }
    }

    /// <summary>
    /// Re-invokes itself synchronously on the UI thread and does nothing while the editor is open;
    /// the configuration is reloaded from disk on every call, and an existing toolbar for the same
    /// app just applies it.
    /// </summary>
    public static void Show(ToolboxApp app){
      if(app==null) throw new ArgumentNullException("app");
      if(!app.Dispatcher.CheckAccess()){app.Dispatcher.Invoke(new Action(delegate{Show(app);}));return;}
      if(editor!=null) return;
      app.CaptureTarget();
      if(toolbar!=null&&!object.ReferenceEquals(toolbar.App,app)) toolbar.Close();
      Configuration state=LoadConfiguration(Store.Home,Catalog(app));lastApp=app;lastConfiguration=state;lastError=state.Error;
      if(toolbar!=null){toolbar.Apply(state);return;}
      toolbar=new ToolbarWindow(app,state);
      ToolbarWindow window=toolbar;
      // The field is cleared only if it still points to this window, so a late Closed from a
      // replaced toolbar cannot drop the newer one.
      window.Closed+=delegate{if(object.ReferenceEquals(toolbar,window)) toolbar=null;};
      window.Show();
    }
    /// <summary>
    /// A second call only activates the open editor. After ShowDialog returns, the toolbar is
    /// re-enabled, reloaded from disk when it belongs to the same app (picking up a save or an
    /// outside edit), and shown again only if it was visible before.
    /// </summary>
    public static void Configure(ToolboxApp app){
      if(app==null) throw new ArgumentNullException("app");
      if(!app.Dispatcher.CheckAccess()){app.Dispatcher.Invoke(new Action(delegate{Configure(app);}));return;}
      if(editor!=null){editor.Activate();return;}
      app.CaptureTarget();
      Configuration state=LoadConfiguration(Store.Home,Catalog(app));lastApp=app;lastConfiguration=state;lastError=state.Error;
      ConfigureWindow window=new ConfigureWindow(app,state);
      editor=window;
      bool wasVisible=toolbar!=null&&toolbar.IsVisible;
      if(toolbar!=null){toolbar.IsEnabled=false;if(wasVisible) toolbar.Hide();}
      try{window.ShowDialog();}finally{
        editor=null;
        if(toolbar!=null){
          toolbar.IsEnabled=true;
          if(object.ReferenceEquals(toolbar.App,app)) toolbar.Apply(LoadConfiguration(Store.Home,Catalog(app)));
          if(wasVisible) toolbar.Show();
        }
      }
    }
    /// <summary>
    /// Marshals to whichever window exists; closing the editor first ends the ShowDialog call in
    /// Configure.
    /// </summary>
    public static void CloseAll(){
      Window window=editor??(Window)toolbar;
      if(window!=null&&!window.Dispatcher.CheckAccess()){window.Dispatcher.Invoke(new Action(CloseAll));return;}
      if(editor!=null) editor.Close();
      if(toolbar!=null) toolbar.Close();
    }
    public static string DiagnosticText(){
      Configuration state=lastConfiguration;
      if(state==null) return "悬浮工具栏（单工具栏子集）：未打开；不自动启动。";
      // Assigned counts non-null slots, and missing counts assigned IDs absent from the last app's
      // catalog; slots [a, null, b] with b deleted report 已选=2/8 and 已删除=1.
      int assigned=state.ActionIds.Count(id=>id!=null),missing=state.ActionIds.Count(id=>id!=null&&ResolveAction(Catalog(lastApp),id)==null);
      return "悬浮工具栏（单工具栏子集）："+(toolbar!=null?"已打开":"已关闭")+"；配置中="+(editor!=null)+"；已选="+
        assigned+"/8；已删除="+missing+"；只读="+state.ReadOnly+"\n配置："+state.FilePath+"\n位置："+
        (state.HasPosition?state.Left.ToString(CultureInfo.InvariantCulture)+", "+state.Top.ToString(CultureInfo.InvariantCulture):"未保存")+
        (string.IsNullOrEmpty(lastError)?"":"\n"+lastError)+
        "\n"+lastDragTrace;
    }

    /// <summary>
    /// GetWindowLongPtrW exists only in 64-bit user32, so GetExtendedStyle chooses the 32-bit entry
    /// points when IntPtr.Size is 4; index -20 is GWL_EXSTYLE.
    /// </summary>
    [DllImport("user32.dll",CharSet=CharSet.Unicode,SetLastError=true,EntryPoint="GetWindowLongPtrW")]
    private static extern IntPtr GetWindowLong64(IntPtr hwnd,int index);
    [DllImport("user32.dll",CharSet=CharSet.Unicode,SetLastError=true,EntryPoint="SetWindowLongPtrW")]
    private static extern IntPtr SetWindowLong64(IntPtr hwnd,int index,IntPtr value);
    [DllImport("user32.dll",CharSet=CharSet.Unicode,SetLastError=true,EntryPoint="GetWindowLongW")]
    private static extern int GetWindowLong32(IntPtr hwnd,int index);
    [DllImport("user32.dll",CharSet=CharSet.Unicode,SetLastError=true,EntryPoint="SetWindowLongW")]
    private static extern int SetWindowLong32(IntPtr hwnd,int index,int value);
    /// <summary>
    /// The high bit of the result is set while the key is physically down.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int virtualKey);
    private static IntPtr GetExtendedStyle(IntPtr hwnd){return IntPtr.Size==8?GetWindowLong64(hwnd,-20):new IntPtr(GetWindowLong32(hwnd,-20));}
    private static void SetExtendedStyle(IntPtr hwnd,IntPtr value){if(IntPtr.Size==8) SetWindowLong64(hwnd,-20,value);else SetWindowLong32(hwnd,-20,value.ToInt32());}
    /// <summary>
    /// Shared text for the most recent drag event of any toolbar, shown at the end of
    /// DiagnosticText.
    /// </summary>
    private static string lastDragTrace="drag: not started";

    /// <summary>
    /// Borderless topmost window with a header (close, settings, drag grip), eight slot buttons and
    /// a status line; it takes no focus, so the user's target window stays active.
    /// </summary>
    private sealed class ToolbarWindow : Window {
      internal readonly ToolboxApp App;
      private Configuration state;
      private readonly Button[] buttons=new Button[SlotCount];
      private readonly System.Windows.Controls.TextBlock status,grip;
      private readonly System.Windows.Threading.DispatcherTimer refresh,dragPoll;
      private System.Windows.Interop.HwndSource source;
      /// <summary>
      /// Dragging runs from BeginDrag to FinishDrag, and moved turns true once the cursor passes
      /// the dead zone. nativePressSeen marks a press already seen by the message hook, so the WPF
      /// preview event for the same press does not start a second drag.
      /// </summary>
      private bool dragging,moved,nativePressSeen;
      /// <summary>
      /// dragPixels is the press point in screen device pixels; dragLeft and dragTop are the window
      /// position at the press, in DIPs.
      /// </summary>
      private Point dragPixels;
      private double dragLeft,dragTop;
      private int nativeDowns,previewDowns,dragStarts,dragMoves,dragSaves;
      private string dragSource="none";
      /// <summary>
      /// Converts device pixels to DIPs; it stays the identity until the window handle exists.
      /// </summary>
      private Matrix deviceToDips=Matrix.Identity;
      internal ToolbarWindow(ToolboxApp app,Configuration configuration){
        App=app;state=configuration;
        Title="指尖工具箱 · 悬浮工具栏";Width=526;Height=112;WindowStyle=WindowStyle.None;ResizeMode=ResizeMode.NoResize;Topmost=true;
        ShowActivated=false;ShowInTaskbar=true;Focusable=false;FontFamily=new FontFamily("Microsoft YaHei UI");FontSize=12;Background=Brushes.White;
        DockPanel root=new DockPanel{Margin=new Thickness(8)};Content=root;
        DockPanel header=new DockPanel{Margin=new Thickness(0,0,0,6)};DockPanel.SetDock(header,Dock.Top);root.Children.Add(header);
        Button close=new Button{Content="×",Width=26,Focusable=false,IsTabStop=false,ToolTip="关闭悬浮工具栏"};close.Click+=delegate{Close();};
        DockPanel.SetDock(close,Dock.Right);header.Children.Add(close);
        Button settings=new Button{Content="设置",Margin=new Thickness(0,0,6,0),Focusable=false,IsTabStop=false};settings.Click+=delegate{FloatingActions.Configure(App);};
        DockPanel.SetDock(settings,Dock.Right);header.Children.Add(settings);
        grip=new System.Windows.Controls.TextBlock{Text="悬浮工具栏 · 拖动移动",Background=Brushes.WhiteSmoke,Padding=new Thickness(5),Cursor=Cursors.SizeAll};
        header.Children.Add(grip);
        status=new System.Windows.Controls.TextBlock{FontSize=10,Foreground=Brushes.DimGray,TextTrimming=TextTrimming.CharacterEllipsis,Margin=new Thickness(0,4,0,0)};DockPanel.SetDock(status,Dock.Bottom);root.Children.Add(status);
        System.Windows.Controls.Primitives.UniformGrid grid=new System.Windows.Controls.Primitives.UniformGrid{Rows=1,Columns=SlotCount};root.Children.Add(grid);
        for(int index=0;index<SlotCount;index++){
          int slot=index;
          Button button=new Button{Margin=new Thickness(2,0,2,0),Focusable=false,IsTabStop=false,Padding=new Thickness(2)};
          button.Click+=delegate{
            // Clicks are ignored while the editor is open, the state is read-only or a drag is
            // running; the action is resolved again at click time, and one that can no longer run
            // only refreshes the buttons.
            if(FloatingActions.editor!=null||state.ReadOnly||dragging) return;
            ActionSpec action=FloatingActions.ResolveAction(FloatingActions.Catalog(App),state.ActionIds[slot]);
            if(!FloatingActions.Runnable(action)){RefreshActions();return;}
            App.CaptureTarget();App.Run(action);
          };
          buttons[index]=button;grid.Children.Add(button);
        }
        // The handle exists here, so the hook is installed and the extended style changed:
        // WS_EX_NOACTIVATE and WS_EX_APPWINDOW are added and WS_EX_TOOLWINDOW removed, so clicks
        // do not activate the window while it keeps its taskbar entry. Placement runs last, once
        // deviceToDips is known.
        SourceInitialized+=delegate{
          IntPtr hwnd=new System.Windows.Interop.WindowInteropHelper(this).Handle;
          source=System.Windows.Interop.HwndSource.FromHwnd(hwnd);
          source.AddHook(WindowMessage);
          long extended=GetExtendedStyle(hwnd).ToInt64();
          SetExtendedStyle(hwnd,new IntPtr((extended|0x08000000L|0x00040000L)&~0x00000080L));
          if(source.CompositionTarget!=null) deviceToDips=source.CompositionTarget.TransformFromDevice;
          PlaceOnScreen();
        };
        // Polls about every 16 ms at input priority, so the window follows the cursor even when
        // mouse messages stop reaching it.
        dragPoll=new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Input)
          {Interval=TimeSpan.FromMilliseconds(16)};
        dragPoll.Tick+=delegate{
          if(!dragging){dragPoll.Stop();return;}
          UpdateDragPosition();
          // With swapped mouse buttons the primary button is virtual key 2 instead of 1; when that
          // button is found up, the drag ends even if no button-up message arrived.
          int button=System.Windows.Forms.SystemInformation.MouseButtonsSwapped?2:1;
          if((FloatingActions.GetAsyncKeyState(button)&0x8000)==0) FinishDrag("physical-up");
        };
        grip.PreviewMouseLeftButtonDown+=delegate(object sender,MouseButtonEventArgs e){
          previewDowns++;
          // If the hook already handled this press, only the flag is cleared; otherwise the drag
          // starts from the WPF press point in screen pixels. Handled stops the grip's normal
          // mouse handling.
          if(nativePressSeen){nativePressSeen=false;TraceDrag("preview-native-handled");}
          else BeginDrag("preview-down",PointToScreen(e.GetPosition(this)));
          e.Handled=true;
        };
        grip.PreviewMouseLeftButtonUp+=delegate(object sender,MouseButtonEventArgs e){
          FinishDrag("preview-up");
          e.Handled=true;
        };
        // Re-resolves slots every 750 ms so catalog changes reach the labels and enabled states.
        refresh=new System.Windows.Threading.DispatcherTimer{Interval=TimeSpan.FromMilliseconds(750)};refresh.Tick+=delegate{RefreshActions();};
        Loaded+=delegate{RefreshActions();refresh.Start();};
        // Ending the drag on Closing saves a moved position before the window goes away.
        Closing+=delegate{FinishDrag("closing");};
        Closed+=delegate{refresh.Stop();dragPoll.Stop();if(source!=null) source.RemoveHook(WindowMessage);};
        RefreshActions();
      }
      /// <summary>
      /// Besides swapping the state, it updates the statics that DiagnosticText reads.
      /// </summary>
      internal void Apply(Configuration configuration){state=configuration;FloatingActions.lastConfiguration=state;FloatingActions.lastError=state.Error;RefreshActions();}
      private static Point CursorPixels(){System.Drawing.Point p=System.Windows.Forms.Cursor.Position;return new Point(p.X,p.Y);}
      /// <summary>
      /// Answering WM_MOUSEACTIVATE with 3 (MA_NOACTIVATE), marked handled, keeps clicks from
      /// activating the window. For WM_LBUTTONDOWN the low word of lparam is the client x and the
      /// high word is y, as signed 16-bit values, so 0x0014000A gives (10, 20). The point is
      /// converted to DIPs, then to screen pixels, then to grip coordinates for the hit test;
      /// handled stays false, so WPF still sees the press.
      /// </summary>
      private IntPtr WindowMessage(IntPtr hwnd,int message,IntPtr wparam,IntPtr lparam,ref bool handled){
        const int WmMouseActivate=0x0021,WmLButtonDown=0x0201,WmLButtonUp=0x0202;
        if(message==WmMouseActivate){handled=true;return new IntPtr(3);}
        if(message==WmLButtonDown){
          nativeDowns++;
          nativePressSeen=true;
          int packed=(int)lparam.ToInt64();
          Point devicePoint=new Point(unchecked((short)(packed&0xffff)),unchecked((short)((packed>>16)&0xffff)));
          if(source!=null&&source.CompositionTarget!=null) deviceToDips=source.CompositionTarget.TransformFromDevice;
          Point screenStart=PointToScreen(deviceToDips.Transform(devicePoint));
          Point local=grip.PointFromScreen(screenStart);
          bool hit=new Rect(0,0,grip.ActualWidth,grip.ActualHeight).Contains(local);
          TraceDrag("native-down hit="+hit+" local="+local.ToString(CultureInfo.InvariantCulture)+
            " grip="+grip.ActualWidth.ToString(CultureInfo.InvariantCulture)+"x"+grip.ActualHeight.ToString(CultureInfo.InvariantCulture));
          if(hit)BeginDrag("native-down",screenStart);
        }
        // Button-up ends the drag only when one is running.
        if(message==WmLButtonUp&&dragging)FinishDrag("native-up");
        return IntPtr.Zero;
      }
      /// <summary>
      /// Overwrites the shared trace with the phase, the counters, the local time and the current
      /// position.
      /// </summary>
      private void TraceDrag(string phase){
        FloatingActions.lastDragTrace="drag "+DateTime.Now.ToString("HH:mm:ss.fff",CultureInfo.InvariantCulture)+" "+phase+
          "; nativeDown="+nativeDowns+"; previewDown="+previewDowns+"; starts="+dragStarts+"; moves="+dragMoves+"; saves="+dragSaves+
          "; active="+dragging+"; source="+dragSource+"; position="+
          Left.ToString(CultureInfo.InvariantCulture)+","+Top.ToString(CultureInfo.InvariantCulture);
      }
      /// <summary>
      /// A press that arrives during a drag, or while the state is read-only, the editor is open or
      /// the window is disabled, is only traced; starting a drag disables the slot buttons through
      /// RefreshActions.
      /// </summary>
      private void BeginDrag(string origin,Point pressPixels){
        if(dragging){TraceDrag(origin+" already-started");return;}
        if(state.ReadOnly||FloatingActions.editor!=null||!IsEnabled){TraceDrag(origin+" blocked");return;}
        dragPixels=pressPixels;dragLeft=Left;dragTop=Top;moved=false;dragging=true;dragStarts++;dragSource=origin;
        dragPoll.Start();
        TraceDrag("begin");
        RefreshActions();
      }
      private void UpdateDragPosition(){
        if(!dragging)return;
        // Transforming a Vector ignores translation, so only the scale applies to the pixel delta.
        Vector delta=deviceToDips.Transform(CursorPixels()-dragPixels);
        // Until the first move, a total of under 2 DIPs is ignored: at scale 1, a shift of 1 px
        // right and 0.5 px down (1.5) does not move the window, but 3 px does; after that every
        // delta applies.
        if(Math.Abs(delta.X)+Math.Abs(delta.Y)<2&&!moved)return;
        double newLeft=dragLeft+delta.X,newTop=dragTop+delta.Y;
        // Skips unchanged positions so dragMoves counts only real moves.
        if(newLeft==Left&&newTop==Top)return;
        moved=true;Left=newLeft;Top=newTop;dragMoves++;TraceDrag("move");
      }
      private void PlaceOnScreen(){
        // All comparisons are in WPF device-independent coordinates. Do not compare
        // Screen.WorkingArea with SystemParameters.WorkArea directly: they are two
        // different units on a scaled display, which can place the toolbar off-screen.
        List<Rect> screens=System.Windows.Forms.Screen.AllScreens.Select(screen=>{
          System.Drawing.Rectangle bounds=screen.WorkingArea;
          return new Rect(
            deviceToDips.Transform(new Point(bounds.Left,bounds.Top)),
            deviceToDips.Transform(new Point(bounds.Right,bounds.Bottom)));
        }).ToList();
        Rect fallback=screens.Count>0?screens[0]:SystemParameters.WorkArea;
        // Without a saved position, the toolbar goes 24 DIPs right of and 80 DIPs below the
        // top-left of the first screen's working area.
        double left=state.HasPosition?state.Left:fallback.Left+24;
        double top=state.HasPosition?state.Top:fallback.Top+80;
        Rect candidate=new Rect(left,top,Width,Height);
        // The first screen whose working area meets the toolbar is used; a default Rect has zero
        // width rather than being Rect.Empty, so the width test catches the no-match case.
        Rect area=screens.FirstOrDefault(item=>item.IntersectsWith(candidate));
        if(area.IsEmpty||area.Width<=0)area=fallback;
        // Clamps the toolbar inside the area: with an area 0 to 1920 wide and Width 526, left 1800
        // becomes 1394; if the area is narrower than the window, Max aligns it to the area's left
        // edge.
        Left=Math.Max(area.Left,Math.Min(left,area.Right-Width));
        Top=Math.Max(area.Top,Math.Min(top,area.Bottom-Height));
      }
      private void FinishDrag(string reason){
        // Returns early when no drag is running, so a second end signal for the same press does
        // nothing.
        if(!dragging)return;
        UpdateDragPosition();
        dragging=false;dragPoll.Stop();
        // A press that never passed the dead zone, or a read-only state, saves nothing.
        if(!moved||state.ReadOnly){TraceDrag(reason+" no-save");RefreshActions();return;}
        moved=false;
        try{
          // Saves the current slots with the new position and HasPosition set to true.
          FloatingActions.SaveConfiguration(state,state.ActionIds,Left,Top,true);
          FloatingActions.lastConfiguration=state;FloatingActions.lastError=null;dragSaves++;TraceDrag(reason+" saved");
        }
        catch(Exception error){state.Error="位置未保存，原配置保留；重新打开设置后再编辑。\n"+error.Message;FloatingActions.lastError=state.Error;TraceDrag(reason+" save-failed");}
        RefreshActions();
      }
      /// <summary>
      /// Each slot shows the resolved title or the empty mark; its tooltip tells an unassigned slot
      /// from a deleted ID or an unsupported action, and it is enabled only when the editor is
      /// closed, the state is writable, no drag is running and the action can run.
      /// </summary>
      private void RefreshActions(){
        for(int index=0;index<SlotCount;index++){
          ActionSpec action=FloatingActions.ResolveAction(FloatingActions.Catalog(App),state.ActionIds[index]);
          buttons[index].Content=new System.Windows.Controls.TextBlock{Text=action==null?"（空）":action.Title,TextTrimming=TextTrimming.CharacterEllipsis,TextAlignment=TextAlignment.Center};
          buttons[index].IsEnabled=FloatingActions.editor==null&&!state.ReadOnly&&!dragging&&FloatingActions.Runnable(action);
          buttons[index].ToolTip=action==null?
            (state.ActionIds[index]==null?"未分配动作":"动作已删除："+state.ActionIds[index]):
            (string.IsNullOrEmpty(action.Unsupported)?action.Title+"\n"+action.Description:action.Unsupported);
          AutomationProperties.SetName(buttons[index],"悬浮动作 "+(index+1)+" "+(action==null?"空":action.Title));
        }
        grip.Cursor=state.ReadOnly?Cursors.Arrow:Cursors.SizeAll;
        status.Text=state.ReadOnly?"配置只读，原文件已保留；请查看设置或诊断。":"单工具栏子集 · 仅点击才运行动作 · 关闭后不自动打开";
        status.ToolTip=state.Error;
      }
    }

    /// <summary>
    /// Id is null for the empty entry; Label is the text the combo boxes display.
    /// </summary>
    private sealed class Choice {internal string Id;public string Label{get;set;}}
    private sealed class ConfigureWindow : Window {
      internal ConfigureWindow(ToolboxApp app,Configuration state){
        Title="指尖工具箱 · 悬浮工具栏设置";Width=560;Height=570;MinWidth=440;MinHeight=420;ShowInTaskbar=true;
        WindowStartupLocation=WindowStartupLocation.CenterScreen;FontFamily=new FontFamily("Microsoft YaHei UI");FontSize=13;
        DockPanel root=new DockPanel{Margin=new Thickness(22)};Content=root;
        System.Windows.Controls.TextBlock hint=new System.Windows.Controls.TextBlock{Text="悬浮工具栏\n最多选择 8 个已有动作；选择与保存均不会运行动作。",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,14)};
        DockPanel.SetDock(hint,Dock.Top);root.Children.Add(hint);
        StackPanel footer=new StackPanel{};DockPanel.SetDock(footer,Dock.Bottom);root.Children.Add(footer);
        // Shows the load error, or a hint when there is none; a save failure replaces the text.
        System.Windows.Controls.TextBlock message=new System.Windows.Controls.TextBlock{Text=state.Error??"配置只保存动作 ID 和拖动后的位置。已删除的动作显示为空且不能运行。",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,10,0,10)};
        footer.Children.Add(new ScrollViewer{Content=message,MaxHeight=100,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});
        StackPanel buttons=new StackPanel{Orientation=System.Windows.Controls.Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right};footer.Children.Add(buttons);
        Button cancel=new Button{Content="取消",Padding=new Thickness(20,6,20,6),Margin=new Thickness(0,0,10,0),IsCancel=true};cancel.Click+=delegate{Close();};
        buttons.Children.Add(cancel);
        // Save is disabled for a read-only state, which SaveConfiguration would also refuse.
        Button save=new Button{Content="保存",Padding=new Thickness(20,6,20,6),IsEnabled=!state.ReadOnly};buttons.Children.Add(save);
        // Choices are the empty entry, then catalog actions in order with the first of any
        // duplicate ID kept and non-runnable ones labeled, then configured IDs missing from the
        // catalog, so the current selection survives.
        List<Choice> choices=new List<Choice>{new Choice{Id=null,Label="（空）"}};
        HashSet<string> seen=new HashSet<string>(StringComparer.Ordinal);
        foreach(ActionSpec action in FloatingActions.Catalog(app).Where(a=>a!=null&&
          !string.IsNullOrWhiteSpace(a.Id)&&seen.Add(a.Id))) choices.Add(new Choice{Id=action.Id,Label=action.Scene+" · "+action.Title+(FloatingActions.Runnable(action)?"":"（不可运行）")});
        foreach(string id in state.ActionIds.Where(id=>id!=null&&seen.Add(id)))choices.Add(new Choice{Id=id,Label="（已删除，显示为空） "+id});
        StackPanel rows=new StackPanel{};ScrollViewer scroll=new ScrollViewer{Content=rows,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};root.Children.Add(scroll);
        ComboBox[] boxes=new ComboBox[SlotCount];
        for(int index=0;index<SlotCount;index++){
          DockPanel row=new DockPanel{Margin=new Thickness(0,0,0,8)};rows.Children.Add(row);
          row.Children.Add(new System.Windows.Controls.TextBlock{Text=(index+1)+".",Width=28,VerticalAlignment=VerticalAlignment.Center});
          ComboBox box=new ComboBox{ItemsSource=choices,DisplayMemberPath="Label",MinHeight=30,IsEnabled=!state.ReadOnly};
          // A null slot matches the empty entry, since two nulls compare equal; an unmatched ID
          // falls back to the empty entry as well.
          box.SelectedItem=choices.FirstOrDefault(choice=>string.Equals(choice.Id,state.ActionIds[index],StringComparison.Ordinal))??choices[0];
          boxes[index]=box;row.Children.Add(box);AutomationProperties.SetName(box,"悬浮位置 "+(index+1));
        }
        save.Click+=delegate{
          try{
            // Only the slot IDs change; the saved position and HasPosition are written back as
            // they were. Success closes the dialog through DialogResult.
            FloatingActions.SaveConfiguration(state,boxes.Select(box=>((Choice)box.SelectedItem).Id),state.Left,state.Top,state.HasPosition);
            FloatingActions.lastConfiguration=state;FloatingActions.lastError=null;DialogResult=true;
          }catch(Exception error){
            message.Text="保存失败，原配置保留。\n"+error.Message;message.Foreground=Brushes.Firebrick;
            FloatingActions.lastError=message.Text;
          }
        };
      }
    }
  }
}
