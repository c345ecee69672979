/*
 * Shows an eight-slot ring launcher at the mouse pointer that runs a catalog action when a slot is
 * clicked, plus a settings window that assigns action IDs to the slots. Slot assignments are
 * stored in "radial.json" under Store.Home. LoadSlots and SaveSlots use the exact file bytes from
 * load time to refuse a save when the file has changed since the window opened. The static fields
 * track the single ring window and the single settings window. Open and Configure marshal onto the
 * app dispatcher, and each closes the ring before it shows anything.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace Fingertip {
public static class RadialMenu {
  /// <summary>
  /// SlotCount fixes every slot array at eight entries. MaxConfigBytes caps the config file size
  /// for both reading and writing.
  /// </summary>
  const int SlotCount=8; const int MaxConfigBytes=65536;
  /// <summary>
  /// Geometry is in the surface's own 384-unit coordinates. Each sector spans ±21° around its
  /// centre line, so neighbouring sectors leave a 3° gap in drawing and in hit testing.
  /// </summary>
  const double Diameter=384,Center=192,InnerRadius=70,OuterRadius=182,HalfSector=21;
  static readonly string[] Directions={"上","右上","右","右下","下","左下","左","左上"};
  static RingWindow launcher; static ConfigureWindow configuration;
  /// <summary>
  /// The visible flag is volatile so IsVisible can be read from other threads. The activity log
  /// starts with a placeholder entry.
  /// </summary>
  static volatile bool visible; static string activity="尚未打开";
  internal sealed class SlotState { internal string Path,Error; internal string[] Slots; internal byte[] Original; }
  /// <summary>
  /// Puts the newest entry first and cuts the log to 1600 characters, so the oldest entries are
  /// dropped.
  /// </summary>
  static void Trace(string value){ activity=DateTime.Now.ToString("HH:mm:ss.fff")+" "+value+"\n"+activity; if(activity.Length>1600) activity=activity.Substring(0,1600); }
  public static string DiagnosticText(){ return "轮盘可见："+visible+"\n"+activity; }
  public static bool IsVisible { get { return visible; } }
  /// <summary>
  /// An open settings window takes precedence and is only activated. The Closed handler clears
  /// shared state only if this window is still the current launcher, so a newer ring is not reset.
  /// If placing or showing the window throws, the window is closed before the exception is
  /// rethrown.
  /// </summary>
  public static void Open(ToolboxApp app){OnAppThread(app,()=>{ Trace("收到打开请求"); if(configuration!=null){ configuration.Activate(); return; } Close(); var state=LoadSlots(System.IO.Path.Combine(Store.Home,"radial.json"),Catalog(app)); var window=new RingWindow(app,state); SetOwner(window,app); launcher=window; window.Closed+=delegate{ Trace("窗口已关闭"); if(launcher==window){ launcher=null; visible=false; } }; try{ PlaceAtCursor(window); window.Show(); visible=window.IsVisible; window.Activate(); window.FocusSurface(); Trace("显示/激活完成，可见="+window.IsVisible); }catch{ window.Close(); throw; }});}
  /// <summary>
  /// The ring is closed first. An existing settings window is restored and reused instead of
  /// creating a second one.
  /// </summary>
  public static void Configure(ToolboxApp app){ OnAppThread(app,()=>{ Close(); if(configuration!=null){ configuration.WindowState=WindowState.Normal; configuration.Activate(); return; } var window=new ConfigureWindow(app,LoadSlots(System.IO.Path.Combine(Store.Home,"radial.json"),Catalog(app))); SetOwner(window,app); window.WindowStartupLocation=window.Owner!=null&&window.Owner.IsVisible?WindowStartupLocation.CenterOwner:WindowStartupLocation.CenterScreen; configuration=window; window.Closed+=delegate{ if(configuration==window) configuration=null; }; try{ window.Show(); window.Activate(); }catch{ window.Close(); throw; }});}
  /// <summary>
  /// During dispatcher shutdown the references are just cleared. On another thread, Close re-enters
  /// itself through Invoke, where CheckAccess then succeeds.
  /// </summary>
  public static void Close(){ var window=launcher; if(window==null)return; if(window.Dispatcher.HasShutdownStarted||window.Dispatcher.HasShutdownFinished){ launcher=null; visible=false; return; } if(window.Dispatcher.CheckAccess()) window.Close(); else window.Dispatcher.Invoke((Action)Close); }
  /// <summary>
  /// Does nothing when the app is null or its dispatcher is shutting down, so callers get no error
  /// in that case.
  /// </summary>
  static void OnAppThread(ToolboxApp app,Action action){ if(app==null||app.Dispatcher.HasShutdownStarted||app.Dispatcher.HasShutdownFinished)return; if(app.Dispatcher.CheckAccess())action(); else app.Dispatcher.Invoke(action); }
  static void SetOwner(Window window,ToolboxApp app){ if(app.Main!=null&&app.Main.IsVisible) window.Owner=app.Main; }
  static IEnumerable<ActionSpec> Catalog(ToolboxApp app){ return app.Data!=null && app.Data.Actions!=null ? app.Data.Actions : Enumerable.Empty<ActionSpec>(); }
  /// <summary>
  /// Keeps the first action for each Id under ordinal comparison and skips null actions and blank
  /// Ids.
  /// </summary>
  static List<ActionSpec> UniqueActions(IEnumerable<ActionSpec> actions){
    var result=new List<ActionSpec>(); var ids=new HashSet<string>(StringComparer.Ordinal);
    if(actions!=null)foreach(var action in actions) if(action!=null&&!string.IsNullOrWhiteSpace(action.Id)&&ids.Add(action.Id))result.Add(action);
    return result;
  }
  static ActionSpec Resolve(ToolboxApp app,string id){ if(string.IsNullOrWhiteSpace(id))return null; return Catalog(app).FirstOrDefault(a=>a!=null&&string.Equals(a.Id,id,StringComparison.Ordinal)); }
  static bool Runnable(ActionSpec action){ return action!=null&&string.IsNullOrEmpty(action.Unsupported); }
  static string ActionTitle(ActionSpec action){ return action==null?"（空）":(string.IsNullOrWhiteSpace(action.Title)?"未命名动作":action.Title); }

  /// <summary>
  /// Always returns exactly eight entries. With useDefaults, it fills slots in catalog order with
  /// up to eight actions whose Scene is "全局". Otherwise, unknown or blank IDs become null, extra
  /// entries are ignored and missing ones stay null. For example, ["a","zzz"] with only "a" in the
  /// catalog gives ["a",null,…,null].
  /// </summary>
  internal static string[] NormalizeSlots(IEnumerable<string> slots,IEnumerable<ActionSpec> actions,bool useDefaults){
    var catalog=UniqueActions(actions); var result=new string[SlotCount];
    if(useDefaults){ int count=0; foreach(var action in catalog) if(action.Scene=="全局"){ result[count++]=action.Id; if(count==SlotCount)break; } return result; }
    if(slots==null)return result;
    var ids=new HashSet<string>(catalog.Select(a=>a.Id),StringComparer.Ordinal); int index=0;
    foreach(var id in slots){ if(index==SlotCount)break; result[index++]=id!=null&&!string.IsNullOrWhiteSpace(id)&&ids.Contains(id)?id:null; }
    return result;
  }
  /// <summary>
  /// Defaults are set before reading, so a missing file or directory silently yields the defaults
  /// with Original null. On any other failure, Error is set and Slots keep the defaults. Original
  /// may still hold the bytes if reading succeeded but parsing failed.
  /// </summary>
  internal static SlotState LoadSlots(string path,IEnumerable<ActionSpec> actions){
    var state=new SlotState{Path=path,Slots=NormalizeSlots(null,actions,true)};
    try{ state.Original=ReadBytes(path);
      // A leading BOM character is trimmed after decoding so the JSON parser does not see it.
      var root=Store.Json().DeserializeObject(Encoding.UTF8.GetString(state.Original).TrimStart('\uFEFF')) as IDictionary<string,object>;
      // Version must come back from the deserializer as an int equal to 1, and Slots must be an
      // array. Anything else makes the whole file unreadable.
      object version,values; if(root==null||!root.TryGetValue("Version",out version)||!(version is int)||(int)version!=1||!root.TryGetValue("Slots",out values)||!(values is object[])) throw new FormatException("需要 Version=1 和 Slots 数组。");
      // A single non-string entry rejects the whole file rather than just that slot.
      var array=(object[])values; if(array.Any(value=>value!=null&&!(value is string))) throw new FormatException("方向位置只能保存动作 ID 或 null。");
      state.Slots=NormalizeSlots(array.Select(value=>(string)value),actions,false);
    }catch(System.IO.FileNotFoundException){ }
    catch(System.IO.DirectoryNotFoundException){ }
    catch(Exception ex){ state.Error="无法读取方向菜单配置，原文件已保留。修复或移走该文件后重新打开设置。\n"+path+"\n"+ex.Message; }
    return state;
  }
  /// <summary>
  /// The size is checked before allocating the buffer. The loop keeps reading because Read may
  /// return fewer bytes than asked. A zero read before the buffer is full means the file got
  /// shorter, which is treated as an error.
  /// </summary>
  static byte[] ReadBytes(string path){
    using(var stream=new System.IO.FileStream(path,System.IO.FileMode.Open,System.IO.FileAccess.Read,System.IO.FileShare.Read)){
      if(stream.Length>MaxConfigBytes) throw new FormatException("配置文件超过 64 KB。");
      var bytes=new byte[(int)stream.Length]; int offset=0; while(offset<bytes.Length){ int read=stream.Read(bytes,offset,bytes.Length-offset); if(read==0)throw new System.IO.IOException("配置文件未能完整读取。"); offset+=read; } return bytes;
    }
  }

  /// <summary>
  /// Refuses to save over a file that could not be read. The bytes on disk are compared with
  /// state.Original twice: before writing and again just before the swap. If Original is null, the
  /// file must still be absent.
  /// </summary>
  internal static void SaveSlots(SlotState state,IEnumerable<string> slots,IEnumerable<ActionSpec> actions){
    if(state==null||state.Error!=null)throw new InvalidOperationException("不能覆盖未能读取的配置文件。");
    var path=System.IO.Path.GetFullPath(state.Path); var directory=System.IO.Path.GetDirectoryName(path);
    var current=LoadSlots(path,actions); if(current.Error!=null)throw new System.IO.IOException(current.Error);
    // A file that appeared after loading when none existed counts as a conflict, as does any byte
    // difference.
    if((state.Original==null)!=(current.Original==null)||(state.Original!=null&&!state.Original.SequenceEqual(current.Original)))throw new System.IO.IOException("配置文件已被其他窗口或程序修改。请关闭并重新打开设置后保存。");
    var data=new Dictionary<string,object>{{"Version",1},{"Slots",NormalizeSlots(slots,actions,false)}};
    var bytes=new UTF8Encoding(false).GetBytes(Store.Json().Serialize(data)); if(bytes.Length>MaxConfigBytes)throw new System.IO.IOException("配置文件超过 64 KB，未保存。");
    System.IO.Directory.CreateDirectory(directory);
    // The temp file sits in the target directory so Move or Replace stays on the same volume.
    var temp=System.IO.Path.Combine(directory,".radial-"+Guid.NewGuid().ToString("N")+".tmp");
    try{
      // CreateNew never overwrites an existing file. Flush(true) pushes the bytes to disk before
      // the swap.
      using(var replacement=new System.IO.FileStream(temp,System.IO.FileMode.CreateNew,System.IO.FileAccess.Write,System.IO.FileShare.None)){ replacement.Write(bytes,0,bytes.Length); replacement.Flush(true); }
      // This second check narrows the window in which another writer's change could be lost
      // between the first check and the swap.
      current=LoadSlots(path,actions); if(current.Error!=null||(state.Original==null)!=(current.Original==null)||(state.Original!=null&&!state.Original.SequenceEqual(current.Original)))throw new System.IO.IOException("配置文件已改变或无法读取。原文件已保留，请重新打开设置。");
      // A new file is moved into place. An existing one is replaced with no backup kept. Either
      // way the temp file is gone afterwards, so the finally block only cleans up after a failure.
      if(state.Original==null)System.IO.File.Move(temp,path);else System.IO.File.Replace(temp,path,null);
    }finally{ try{ if(System.IO.File.Exists(temp))System.IO.File.Delete(temp); }catch(System.IO.IOException){ }catch(UnauthorizedAccessException){ } }
  }

  /// <summary>
  /// Takes coordinates relative to the ring centre, with y pointing down. Atan2(x,-y) measures
  /// degrees clockwise from straight up. For example, (100,0) gives 90°, and floor(112.5/45)=2
  /// selects slot 2. A point at 22.5° picks index 1 with delta -22.5, which falls in the gap and
  /// returns -1. Radius exactly 70 is outside; exactly 182 is inside.
  /// </summary>
  internal static int SlotAt(double x,double y){
    if(double.IsNaN(x)||double.IsNaN(y)||double.IsInfinity(x)||double.IsInfinity(y))return -1;
    double radius=Math.Sqrt(x*x+y*y); if(radius<=InnerRadius||radius>OuterRadius)return -1;
    // Adding 22.5 before the floor rounds to the nearest sector. The modulo folds 337.5°–360° back
    // to slot 0.
    double angle=Math.Atan2(x,-y)*180/Math.PI; if(angle<0)angle+=360; int index=((int)Math.Floor((angle+22.5)/45))%SlotCount;
    // Brings delta into -180..180, so 350° against slot 0 gives -10 and still hits.
    double delta=(angle-index*45+540)%360-180; return Math.Abs(delta)<HalfSector?index:-1;
  }

  /// <summary>
  /// The cursor and work area come in device pixels and are converted with the window's DPI
  /// transform. EnsureHandle creates the HwndSource before Show so that transform is available. The
  /// size shrinks to fit the work area, never below 1. The window is centred on the pointer and
  /// clamped inside the work area; a pointer at x=50 with the area starting at 0 gives Left=0.
  /// </summary>
  static void PlaceAtCursor(Window window){
    var cursor=System.Windows.Forms.Cursor.Position; var area=System.Windows.Forms.Screen.FromPoint(cursor).WorkingArea;
    var source=HwndSource.FromHwnd(new WindowInteropHelper(window).EnsureHandle()); var transform=source.CompositionTarget.TransformFromDevice;
    var pointer=transform.Transform(new Point(cursor.X,cursor.Y)); var topLeft=transform.Transform(new Point(area.Left,area.Top)); var bottomRight=transform.Transform(new Point(area.Right,area.Bottom));
    double size=Math.Max(1,Math.Min(Diameter,Math.Min(bottomRight.X-topLeft.X,bottomRight.Y-topLeft.Y)));
    window.Width=window.Height=size;
    window.Left=Math.Max(topLeft.X,Math.Min(pointer.X-size/2,bottomRight.X-size));
    window.Top=Math.Max(topLeft.Y,Math.Min(pointer.Y-size/2,bottomRight.Y-size));
  }

  /// <summary>
  /// Closes on Escape, on losing activation, or on losing mouse capture. The closing flag stops
  /// these handlers from calling Close while a close is already under way.
  /// </summary>
  sealed class RingWindow : Window {
    readonly RingSurface surface; bool closing;
    internal RingWindow(ToolboxApp app,SlotState state){
      Title="方向菜单"; Width=Height=Diameter; WindowStyle=WindowStyle.None; ResizeMode=ResizeMode.NoResize; AllowsTransparency=true; Background=Brushes.Transparent;
      ShowInTaskbar=true; Topmost=true; UseLayoutRounding=true; surface=new RingSurface(app,state,this);
      Content=new Viewbox{Child=surface,Stretch=Stretch.Uniform};
      PreviewKeyDown+=delegate(object sender,KeyEventArgs e){ if(e.Key==Key.Escape){ e.Handled=true; Close(); } };
      Deactivated+=delegate{ Trace("窗口失去激活"); if(!closing)Close(); };
      surface.LostMouseCapture+=delegate{ Trace("鼠标捕获丢失"); if(!closing&&IsVisible)Close(); };
    }
    /// <summary>
    /// SubTree capture sends clicks outside the window to the surface, which closes the ring.
    /// Losing that capture also closes it.
    /// </summary>
    internal void FocusSurface(){ if(!IsVisible||closing)return; surface.Focus(); Mouse.Capture(surface,CaptureMode.SubTree); }
    /// <summary>
    /// The flag is reset if a Closing handler cancelled the close, so later close triggers work
    /// again.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e){ closing=true; base.OnClosing(e); if(e.Cancel)closing=false; }
    protected override void OnClosed(EventArgs e){ closing=true; if(Mouse.Captured==surface)Mouse.Capture(null); base.OnClosed(e); }
  }

  /// <summary>
  /// Draws in a fixed 384-unit space. The Viewbox scales it when PlaceAtCursor shrinks the window,
  /// and GetPosition on the surface still reports unscaled coordinates for SlotAt.
  /// </summary>
  sealed class RingSurface : FrameworkElement {
    readonly ToolboxApp app; readonly SlotState state; readonly RingWindow window; readonly Geometry[] sectors=new Geometry[SlotCount];
    readonly Brush paper=Paint("#F6F5F2"),ink=Paint("#343A40"),muted=Paint("#72797E"),line=Paint("#C5CACB"),hover=Paint("#DEE6E8"),pressed=Paint("#C6D4D7"),disabled=Paint("#A2A6A7");
    /// <summary>
    /// hot is the slot under the pointer and down is the slot pressed; -1 means none.
    /// </summary>
    int hot=-1,down=-1;
    internal RingSurface(ToolboxApp app,SlotState state,RingWindow window){ this.app=app; this.state=state; this.window=window; Width=Height=Diameter; Focusable=true; ToolTip=state.Error; AutomationProperties.SetName(this,"方向菜单：移动鼠标选择，单击运行，Esc 关闭"); for(int i=0;i<SlotCount;i++)sectors[i]=Sector(i); }
    static Brush Paint(string color){ var brush=new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)); brush.Freeze(); return brush; }
    /// <summary>
    /// 0° points up and angles grow clockwise, matching the slot order used by SlotAt.
    /// </summary>
    static Point Polar(double radius,double degrees){ double angle=degrees*Math.PI/180; return new Point(Center+radius*Math.Sin(angle),Center-radius*Math.Cos(angle)); }
    static Geometry Sector(int index){
      double start=index*45-HalfSector,end=index*45+HalfSector; var result=new StreamGeometry();
      // Traces the outer arc clockwise, then the inner arc back counterclockwise, closing an
      // annular sector.
      using(var c=result.Open()){ c.BeginFigure(Polar(OuterRadius,start),true,true); c.ArcTo(Polar(OuterRadius,end),new Size(OuterRadius,OuterRadius),0,false,SweepDirection.Clockwise,true,false); c.LineTo(Polar(InnerRadius,end),true,false); c.ArcTo(Polar(InnerRadius,start),new Size(InnerRadius,InnerRadius),0,false,SweepDirection.Counterclockwise,true,false); }
      result.Freeze(); return result;
    }
    void Text(DrawingContext drawing,string text,double x,double y,double width,double size,Brush color,double height){
      var formatted=new FormattedText(text,CultureInfo.CurrentUICulture,FlowDirection.LeftToRight,new Typeface("Microsoft YaHei UI"),size,color,VisualTreeHelper.GetDpi(this).PixelsPerDip){MaxTextWidth=width,MaxTextHeight=height,TextAlignment=TextAlignment.Center,Trimming=TextTrimming.CharacterEllipsis};
      drawing.DrawText(formatted,new Point(x-width/2,y));
    }
    protected override void OnRender(DrawingContext drawing){
      // A transparent fill rather than none keeps the whole square hit-testable.
      base.OnRender(drawing); drawing.DrawRectangle(Brushes.Transparent,null,new Rect(0,0,Diameter,Diameter));
      // Slot IDs are resolved against the current catalog on every paint, so removed actions show
      // as empty.
      for(int i=0;i<SlotCount;i++){ var action=RadialMenu.Resolve(app,state.Slots[i]); bool runnable=RadialMenu.Runnable(action);
        // The pressed colour appears only while the pressed slot is still under the pointer and
        // its action is runnable.
        drawing.DrawGeometry(i==down&&i==hot&&runnable?pressed:(i==hot?hover:paper),new Pen(line,1),sectors[i]);
        // Radius 125 sits near the middle of the 70–182 band, with the direction label placed
        // above the action title.
        var anchor=Polar(125,i*45); Text(drawing,RadialMenu.Directions[i],anchor.X,anchor.Y-27,78,10,muted,16); Text(drawing,RadialMenu.ActionTitle(action),anchor.X,anchor.Y-8,82,12,runnable?ink:disabled,38);
      }
      drawing.DrawEllipse(paper,new Pen(line,1),new Point(Center,Center),59,59);
      drawing.DrawLine(new Pen(muted,1.5),new Point(Center,155),new Point(Center,168));
      drawing.DrawLine(new Pen(muted,1.5),new Point(186,161),new Point(198,161));
      Text(drawing,"方向菜单",Center,177,106,14,ink,22);
      Text(drawing,state.Error==null?"单击运行 · Esc 关闭":"配置未读取",Center,204,110,10,muted,28);
    }
    int Hit(MouseEventArgs e){ var p=e.GetPosition(this); return RadialMenu.SlotAt(p.X-Center,p.Y-Center); }
    bool Outside(MouseEventArgs e){ var p=e.GetPosition(this); double x=p.X-Center,y=p.Y-Center; return x*x+y*y>OuterRadius*OuterRadius; }
    /// <summary>
    /// Repaints only when the hovered slot changes. The tooltip shows the load error outside the
    /// slots and the unsupported reason for non-runnable actions.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e){ base.OnMouseMove(e); int slot=Hit(e); if(slot==hot)return; hot=slot; var action=slot<0?null:RadialMenu.Resolve(app,state.Slots[slot]); Cursor=RadialMenu.Runnable(action)?Cursors.Hand:Cursors.Arrow; ToolTip=slot<0?state.Error:(action==null?"空位置，可在方向菜单设置中分配动作":(!RadialMenu.Runnable(action)?action.Unsupported:RadialMenu.ActionTitle(action)+"\n"+(action.Description??""))); InvalidateVisual(); }
    /// <summary>
    /// A press beyond the outer radius or with any non-left button closes the ring. A press on the
    /// centre hub does not close it.
    /// </summary>
    protected override void OnMouseDown(MouseButtonEventArgs e){ base.OnMouseDown(e); e.Handled=true; if(Outside(e)||e.ChangedButton!=MouseButton.Left){ window.Close(); return; } down=Hit(e); hot=down; InvalidateVisual(); }
    /// <summary>
    /// An action runs only when the left button is released on the same slot it was pressed on. The
    /// window is closed before the action runs.
    /// </summary>
    protected override void OnMouseUp(MouseButtonEventArgs e){ base.OnMouseUp(e); e.Handled=true; if(Outside(e)){ window.Close(); return; } int pressed=down; down=-1; InvalidateVisual(); if(e.ChangedButton!=MouseButton.Left||pressed<0||pressed!=Hit(e))return; var action=RadialMenu.Resolve(app,state.Slots[pressed]); if(!RadialMenu.Runnable(action))return; window.Close(); app.Run(action); }
  }

  /// <summary>
  /// Label is a public property because DisplayMemberPath binds through properties.
  /// </summary>
  sealed class Choice { internal string Id; public string Label { get; set; } }
  sealed class ConfigureWindow : Window {
    internal ConfigureWindow(ToolboxApp app,SlotState state){
      Title="方向菜单设置"; Width=560; Height=650; MinWidth=440; MinHeight=400; ShowInTaskbar=true; Topmost=true;
      FontFamily=new System.Windows.Media.FontFamily("Microsoft YaHei UI"); FontSize=13; Background=new SolidColorBrush(Color.FromRgb(246,245,242));
      var root=new DockPanel{Margin=new Thickness(24)}; Content=root;
      var header=new StackPanel{Margin=new Thickness(0,0,0,16)}; header.Children.Add(new TextBlock{Text="方向菜单",FontSize=22}); header.Children.Add(new TextBlock{Text="从上方开始，按顺时针排列。选择“（空）”可留空。\n选择动作不会运行；点击保存后生效。",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,8,0,0),Foreground=Brushes.DimGray}); DockPanel.SetDock(header,Dock.Top); root.Children.Add(header);
      var footer=new StackPanel(); DockPanel.SetDock(footer,Dock.Bottom); root.Children.Add(footer); var message=new TextBlock{Text=state.Error??"配置仅保存动作 ID。已删除的动作显示为空。",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,14,0,14),Foreground=state.Error==null?Brushes.DimGray:Brushes.Firebrick}; footer.Children.Add(new ScrollViewer{Content=message,MaxHeight=140,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});
      var buttons=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right}; footer.Children.Add(buttons);
      var cancel=new Button{Content="取消",Padding=new Thickness(20,7,20,7),Margin=new Thickness(0,0,10,0)}; cancel.Click+=delegate{ Close(); }; buttons.Children.Add(cancel);
      var save=new Button{Content="保存",Padding=new Thickness(20,7,20,7),IsEnabled=state.Error==null}; buttons.Children.Add(save);
      var controls=new StackPanel(); root.Children.Add(new ScrollViewer{Content=controls,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});
      // The first choice, with a null Id, represents an empty slot. Actions that cannot run stay
      // selectable but are marked in their label.
      var choices=new List<Choice>{new Choice{Id=null,Label="（空）"}}; foreach(var action in UniqueActions(Catalog(app)))choices.Add(new Choice{Id=action.Id,Label=(string.IsNullOrWhiteSpace(action.Scene)?"未分类":action.Scene)+" · "+ActionTitle(action)+(string.IsNullOrEmpty(action.Unsupported)?"":"（不可运行）")});
      var boxes=new ComboBox[SlotCount];
      for(int i=0;i<SlotCount;i++){ var row=new Grid{Margin=new Thickness(0,0,0,10)}; row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(68)}); row.ColumnDefinitions.Add(new ColumnDefinition()); controls.Children.Add(row); row.Children.Add(new TextBlock{Text=Directions[i],VerticalAlignment=VerticalAlignment.Center});
        // Any slot ID without a matching choice shows as the empty choice. All boxes and Save are
        // disabled when the file could not be read.
        var combo=new ComboBox{ItemsSource=choices,DisplayMemberPath="Label",MinHeight=32,IsEnabled=state.Error==null,HorizontalContentAlignment=HorizontalAlignment.Stretch}; combo.SelectedItem=choices.FirstOrDefault(c=>string.Equals(c.Id,state.Slots[i],StringComparison.Ordinal))??choices[0]; boxes[i]=combo;
        Grid.SetColumn(combo,1); row.Children.Add(combo); AutomationProperties.SetName(combo,Directions[i]+"方动作"); }
      // Uses the state from load time so SaveSlots can detect outside changes. On failure the
      // window stays open and shows the error.
      save.Click+=delegate{ try{ SaveSlots(state,boxes.Select(box=>box.SelectedItem as Choice).Select(choice=>choice==null?null:choice.Id),Catalog(app)); if(app.Main!=null)app.Main.Status("方向菜单配置已保存。"); Close(); }catch(Exception ex){ message.Foreground=Brushes.Firebrick; message.Text="保存失败，原配置已保留。\n"+ex.Message; } };
      // Escape is left to an open drop-down first, so it closes the list before the window.
      PreviewKeyDown+=delegate(object sender,KeyEventArgs e){ if(e.Key==Key.Escape&&!boxes.Any(box=>box.IsDropDownOpen)){ e.Handled=true; Close(); } };
    }
  }
}
}
