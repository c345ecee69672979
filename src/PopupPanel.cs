/*
 * Builds a borderless, topmost WPF window with two paged tile grids. The upper 4×3 grid holds
 * actions whose Scene is "全局", and the lower 4×4 grid holds actions of the current Scene; Render
 * refills both from app.Data.Actions filtered by the search text. The constructor wires the header
 * buttons, the scene selector, the page dots, a search box laid over the upper grid, and keyboard
 * and mouse-wheel paging. Most menu commands go through OpenManager, which hides the panel before
 * the manager opens. Each tile keeps its ActionSpec in Button.Tag, and the pointer, copy and focus
 * helpers read it back from there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Markup;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Fingertip {
public class PopupPanel : Window {
 /// <summary>
 /// global and context are the two tile grids. Render clears and rebuilds their children on every
 /// call.
 /// </summary>
 readonly ToolboxApp app; readonly UniformGrid global,context; readonly TextBlock sceneCaption; readonly TextBox query; readonly Border searchBox;
 /// <summary>
 /// Names the scene shown in the lower grid. Render displays "通用" as "默认".
 /// </summary>
 public string Scene="通用";
 /// <summary>
 /// Wheel, arrow keys and Page can push globalPage and contextPage past the last page; Render
 /// clamps them down. menus records menus opened by this panel so that Deactivated does not hide
 /// the window while one is open.
 /// </summary>
 bool pinned,locked; int globalPage,contextPage; public bool RealClose; readonly StackPanel globalDots,contextDots; readonly Button pin,sceneButton; readonly List<ContextMenu> menus=new List<ContextMenu>();
 public bool Pinned{get{return pinned;}}
 /// <summary>
 /// Returns false when the cursor is outside the window, is not over a button, is over an empty
 /// slot (no ActionSpec in Tag) or is over a disabled tile. Otherwise it runs that tile's action
 /// and returns true.
 /// </summary>
 public bool TryRunAtPointer(){
  var point=System.Windows.Forms.Cursor.Position; Point local=PointFromScreen(new Point(point.X,point.Y));
  if(local.X<0||local.Y<0||local.X>=ActualWidth||local.Y>=ActualHeight)return false;
  // The hit test returns the innermost element, such as the title TextBlock, so the loop walks up
  // visual parents to the enclosing Button. A non-Visual element ends the walk with null.
  DependencyObject item=InputHitTest(local) as DependencyObject;
  while(item!=null && !(item is Button))item=item is Visual ? VisualTreeHelper.GetParent(item) : null;
  Button button=item as Button; ActionSpec action=button==null ? null : button.Tag as ActionSpec;
  if(action==null || !button.IsEnabled)return false;
  app.Run(action); return true;
 }
 static readonly Brush Grey=UI.B("#848484"),Divider=UI.B("#B7B7B7");
 /// <summary>
 /// Replaces the button template with a bare Border so the trigger backgrounds show on hover and
 /// press. Disabled buttons drop to 0.38 opacity, which is how unsupported tiles look dimmed.
 /// </summary>
 static readonly Style FlatStyle=(Style)XamlReader.Parse("<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'><Setter Property='FocusVisualStyle' Value='{x:Null}' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'/><Setter Property='Template'><Setter.Value><ControlTemplate TargetType='Button'><Border Background='{TemplateBinding Background}' Padding='{TemplateBinding Padding}'><ContentPresenter HorizontalAlignment='{TemplateBinding HorizontalContentAlignment}' VerticalAlignment='{TemplateBinding VerticalContentAlignment}'/></Border></ControlTemplate></Setter.Value></Setter><Style.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter Property='Background' Value='#B8EAF8'/></Trigger><Trigger Property='IsPressed' Value='True'><Setter Property='Background' Value='#95D9F0'/></Trigger><Trigger Property='IsEnabled' Value='False'><Setter Property='Opacity' Value='0.38'/></Trigger></Style.Triggers></Style>");
 /// <summary>
 /// Setting Page resets the global page and clamps negative values to 0. The upper bound is applied
 /// only at the next Render.
 /// </summary>
 public int Page{get{return contextPage;} set{globalPage=0;contextPage=Math.Max(0,value);}}
 /// <summary>
 /// Creates a flat header icon button whose name serves as both tooltip and automation name.
 /// </summary>
 Button Tool(string glyph,string name,RoutedEventHandler handler,double width=23){var b=new Button{Content=glyph,FontFamily=new FontFamily("Segoe MDL2 Assets"),FontSize=15,Width=width,Height=24,Background=Brushes.Transparent,Foreground=Grey,BorderThickness=new Thickness(0),Padding=new Thickness(0),Margin=new Thickness(0),Style=FlatStyle,Cursor=Cursors.Hand,HorizontalContentAlignment=HorizontalAlignment.Center,VerticalContentAlignment=VerticalAlignment.Center,ToolTip=name}; System.Windows.Automation.AutomationProperties.SetName(b,name);b.Click+=handler;return b;}
 static void At(Grid grid,UIElement child,int row){Grid.SetRow(child,row); grid.Children.Add(child);}
 /// <summary>
 /// The four root rows are, in order: header, global grid, navigation bar, context grid. The row
 /// numbers passed to At below depend on this order.
 /// </summary>
 public PopupPanel(ToolboxApp a){app=a;Title="指尖工具箱 · 经典面板";Width=ClassicLayout.Width;Height=ClassicLayout.Height;ResizeMode=ResizeMode.NoResize;WindowStyle=WindowStyle.None;Background=Brushes.White;Topmost=true;ShowInTaskbar=true;UseLayoutRounding=true;SnapsToDevicePixels=true;FontFamily=new FontFamily("Microsoft YaHei UI");FontSize=11;TextOptions.SetTextFormattingMode(this,TextFormattingMode.Display);var border=new Border{BorderBrush=UI.B("#9F9F9F"),BorderThickness=new Thickness(1),Background=Brushes.White};Content=border;var root=new Grid{ClipToBounds=true};border.Child=root;foreach(double h in new[]{ClassicLayout.Header,ClassicLayout.Global,ClassicLayout.Navigation,ClassicLayout.Context})root.RowDefinitions.Add(new RowDefinition{Height=new GridLength(h)});
  var title=new Grid{Background=UI.B("#C5C5C5")};At(root,title,0);title.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(82)});title.ColumnDefinitions.Add(new ColumnDefinition());title.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
  // Dragging the caption moves the borderless window. The tooltip shows the assembly version to
  // three parts.
  var label=UI.T("指尖工具箱",13,UI.B("#666666"));label.Margin=new Thickness(6,0,0,0);label.ToolTip="免费同步版 "+typeof(ToolboxApp).Assembly.GetName().Version.ToString(3)+" · 拖动标题移动面板";title.Children.Add(label);label.MouseLeftButtonDown+=delegate{DragMove();};
  var utility=new StackPanel{Orientation=Orientation.Horizontal,VerticalAlignment=VerticalAlignment.Center};Grid.SetColumn(utility,1);title.Children.Add(utility);utility.Children.Add(Tool("\uE713","设置",delegate{OpenManager(app.Main.Preferences);},23));utility.Children.Add(Tool("\uE721","搜索动作",delegate{ShowSearch();},23));utility.Children.Add(Tool("\uE712","更多",delegate(object o,RoutedEventArgs e){OpenMenu((Button)o,MoreMenu());},23));
  // The pin toggle only flips pinned, which Deactivated reads, and recolours the glyph to show the
  // state.
  var tools=new StackPanel{Orientation=Orientation.Horizontal,VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(0,0,2,0)};Grid.SetColumn(tools,2);title.Children.Add(tools);tools.Children.Add(Tool("\uE8A5","动作管理",delegate{app.ShowManager();},23));pin=Tool("\uE840","固定面板",delegate{pinned=!pinned;pin.Foreground=pinned?UI.B("#267EA8"):Grey;pin.ToolTip=pinned?"取消固定面板":"固定面板";},23);tools.Children.Add(pin);tools.Children.Add(Tool("\uE711","隐藏面板",delegate{Hide();},22));
  // This grid-level menu creates actions in the "全局" scene. Tiles get their own menus in Draw.
  global=new UniformGrid{Columns=4,Rows=3,Background=UI.B("#A5A7A7"),ContextMenu=CreationMenu(true)};At(root,global,1);
  var head=new Grid{Background=UI.B("#B9BFC1")};At(root,head,2);head.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(71)});head.ColumnDefinitions.Add(new ColumnDefinition());head.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
  sceneCaption=UI.T("默认",11,UI.B("#666666"));sceneCaption.TextWrapping=TextWrapping.NoWrap;sceneCaption.TextTrimming=TextTrimming.CharacterEllipsis;sceneButton=new Button{Content=sceneCaption,Background=Brushes.Transparent,Style=FlatStyle,BorderThickness=new Thickness(0),Padding=new Thickness(4,0,0,0),HorizontalContentAlignment=HorizontalAlignment.Left,ToolTip="切换动作场景"};
  System.Windows.Automation.AutomationProperties.SetName(sceneButton,"切换动作场景");sceneButton.Click+=delegate{OpenMenu(sceneButton,SceneMenu());};head.Children.Add(sceneButton);
  // The two dot rows are stacked, global pages above scene pages.
  var dots=new StackPanel{VerticalAlignment=VerticalAlignment.Center,HorizontalAlignment=HorizontalAlignment.Center};Grid.SetColumn(dots,1);head.Children.Add(dots);globalDots=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Center};contextDots=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Center};dots.Children.Add(globalDots);dots.Children.Add(contextDots);
  // While the lock is on, SelectAutomaticScene leaves Scene unchanged. Refresh clears the lock if
  // its scene disappears.
  var tail=new StackPanel{Orientation=Orientation.Horizontal};Grid.SetColumn(tail,2);head.Children.Add(tail);tail.Children.Add(Tool("\uE721","搜索动作",delegate{ShowSearch();},23));tail.Children.Add(Tool("\uE785","锁定当前场景",delegate(object o,RoutedEventArgs e){locked=!locked;((Button)o).Foreground=locked?UI.B("#267EA8"):Grey;((Button)o).ToolTip=locked?"取消场景锁定":"锁定当前场景";},23));tail.Children.Add(Tool("\uE90F","管理场景与动作",delegate{app.ShowManager();},23));
  context=new UniformGrid{Columns=4,Rows=4,Background=UI.B("#A5A7A7"),ContextMenu=CreationMenu(false)};At(root,context,3);
  var searchRow=new DockPanel();var close=Tool("\uE711","关闭搜索",delegate{ClearSearch();},23);DockPanel.SetDock(close,Dock.Right);searchRow.Children.Add(close);query=new TextBox{BorderThickness=new Thickness(0),Background=Brushes.White,Padding=new Thickness(5,4,5,4),FontSize=12,VerticalContentAlignment=VerticalAlignment.Center};
  // Any change to the query resets both grids to their first page. The search box shares row 1
  // with the global grid and has ZIndex 10, so it overlays the top of that grid instead of taking
  // a row of its own.
  System.Windows.Automation.AutomationProperties.SetName(query,"搜索动作名称");query.TextChanged+=delegate{globalPage=contextPage=0;Render();};searchRow.Children.Add(query);searchBox=new Border{Child=searchRow,Visibility=Visibility.Collapsed,Background=Brushes.White,BorderBrush=UI.B("#8FC6DC"),BorderThickness=new Thickness(1),VerticalAlignment=VerticalAlignment.Top,Margin=new Thickness(3),Height=29};At(root,searchBox,1);Panel.SetZIndex(searchBox,10);
  // A printable character typed while search is hidden opens the box and seeds it with that
  // character. Marking the event handled stops it from being inserted a second time. A negative
  // wheel Delta moves one page forward; Render clamps the end.
  PreviewTextInput+=delegate(object o,TextCompositionEventArgs e){if(searchBox.Visibility!=Visibility.Visible&&!string.IsNullOrEmpty(e.Text)&&!char.IsControl(e.Text[0])){ShowSearch();query.Text=e.Text;query.CaretIndex=query.Text.Length;e.Handled=true;}};PreviewKeyDown+=HandleKey;global.MouseWheel+=delegate(object o,MouseWheelEventArgs e){globalPage=Math.Max(0,globalPage+(e.Delta<0?1:-1));Render();e.Handled=true;};context.MouseWheel+=delegate(object o,MouseWheelEventArgs e){contextPage=Math.Max(0,contextPage+(e.Delta<0?1:-1));Render();e.Handled=true;};
  // The panel stays visible while it is pinned, while any tracked menu is open, or while a grid or
  // tile menu is open. Closing is cancelled unless RealClose is set, so the same window is shown
  // again later.
  Deactivated+=delegate{if(IsVisible && !pinned && !menus.Any(m=>m.IsOpen) && !HasTileMenu())Hide();};Closing+=delegate(object o,System.ComponentModel.CancelEventArgs e){if(!RealClose){e.Cancel=true;Hide();}};
 }
 /// <summary>
 /// Has the same effect as ClearSearch: empties and collapses the search box and gives focus back
 /// to the window.
 /// </summary>
 public void FocusSearch(){query.Text="";searchBox.Visibility=Visibility.Collapsed;Focus();}
 void ShowSearch(){searchBox.Visibility=Visibility.Visible;query.Focus();}void ClearSearch(){query.Text="";searchBox.Visibility=Visibility.Collapsed;Focus();}
 void HandleKey(object sender,KeyEventArgs e){
  // Ctrl+V and Ctrl+C are taken only when exactly Ctrl is held and focus is outside the query box,
  // so paste and copy keep working inside the text.
  if((Keyboard.Modifiers==ModifierKeys.Control)&&!query.IsKeyboardFocusWithin){
   // The target scene is read before OpenManager hides the panel. Once the panel is hidden,
   // SceneAtPointer would return Scene regardless of where the cursor is.
   if(e.Key==Key.V&&searchBox.Visibility!=Visibility.Visible){string target=SceneAtPointer();OpenManager(delegate{app.Main.ImportClipboard(target);});e.Handled=true;return;}
   // When focus is not inside an action tile, Ctrl+C is left unhandled and falls through to the
   // checks below.
   if(e.Key==Key.C){var actionButton=FocusedTile();if(actionButton!=null){app.Main.CopyActionToClipboard((ActionSpec)actionButton.Tag);e.Handled=true;return;}}}
  // The first Escape closes the search box; a second Escape hides the panel.
  if(e.Key==Key.Escape){if(searchBox.Visibility==Visibility.Visible)ClearSearch();else Hide();e.Handled=true;}
  // Uses a bit test, so Ctrl+F also fires when other modifiers are held as well.
  if(e.Key==Key.F&&(Keyboard.Modifiers&ModifierKeys.Control)!=0){ShowSearch();e.Handled=true;}
  // Runs the first action in data order that belongs to "全局" or the current scene, contains the
  // query case-insensitively and is supported. An empty query therefore picks the first such
  // action.
  if(e.Key==Key.Return&&query.IsKeyboardFocusWithin){string q=query.Text;var first=app.Data.Actions.FirstOrDefault(x=>(x.Scene=="全局"||x.Scene==Scene)&&x.Title.IndexOf(q,StringComparison.OrdinalIgnoreCase)>=0&&string.IsNullOrEmpty(x.Unsupported));if(first!=null)app.Run(first);e.Handled=true;}
  // Arrow keys page only while search is hidden, so they still move the caret inside the query
  // box. Left/Right page the scene grid and Up/Down page the global grid.
  if(searchBox.Visibility!=Visibility.Visible&&(e.Key==Key.Left||e.Key==Key.Right)){contextPage=Math.Max(0,contextPage+(e.Key==Key.Right?1:-1));Render();e.Handled=true;}
  if(searchBox.Visibility!=Visibility.Visible&&(e.Key==Key.Up||e.Key==Key.Down)){globalPage=Math.Max(0,globalPage+(e.Key==Key.Down?1:-1));Render();e.Handled=true;}
 }
 Button FocusedTile(){
  var visual=Keyboard.FocusedElement as DependencyObject;
  // Walks up from the focused element to the window, using the logical parent where the element is
  // not a Visual. Returns the first Button carrying an ActionSpec.
  while(visual!=null&&visual!=this){Button button=visual as Button;if(button!=null&&button.Tag is ActionSpec)return button;visual=visual is Visual ? VisualTreeHelper.GetParent(visual) : LogicalTreeHelper.GetParent(visual);}
  return null;
 }
 string SceneAtPointer(){
  if(!IsVisible)return Scene;
  var p=System.Windows.Forms.Cursor.Position;var r=global.PointFromScreen(new Point(p.X,p.Y));
  // Returns "全局" when the cursor lies inside the global grid's bounds; otherwise it returns Scene.
  return r.X>=0&&r.X<global.ActualWidth&&r.Y>=0&&r.Y<global.ActualHeight ? "全局" : Scene;
 }
 /// <summary>
 /// Grid menus and tile menus are not listed in menus, so they are checked directly. The Cast to
 /// Border relies on Draw adding only Borders to both grids.
 /// </summary>
 bool HasTileMenu(){return (global.ContextMenu!=null&&global.ContextMenu.IsOpen)||(context.ContextMenu!=null&&context.ContextMenu.IsOpen)||global.Children.Cast<Border>().Concat(context.Children.Cast<Border>()).Select(b=>b.Child as Button).Any(b=>b!=null&&b.ContextMenu!=null&&b.ContextMenu.IsOpen);}
 /// <summary>
 /// Drops a lock whose scene no longer exists, then redraws.
 /// </summary>
 public void Refresh(){if(locked&&!app.Data.Scenes.Any(s=>s.Name==Scene))locked=false;Render();}
 /// <summary>
 /// Does not redraw. The new scene appears at the next Render or Refresh.
 /// </summary>
 public void SelectAutomaticScene(string automatic){if(!locked)Scene=automatic;}
 /// <summary>
 /// Hides the panel first, then shows the manager, then runs the optional follow-up action there.
 /// </summary>
 void OpenManager(Action action){Hide();app.ShowManager();if(action!=null)action();}
 /// <summary>
 /// Closed menus are pruned before the new one is registered. The menu opens below the button that
 /// requested it.
 /// </summary>
 void OpenMenu(Button b,ContextMenu m){menus.RemoveAll(x=>!x.IsOpen);menus.Add(m);m.PlacementTarget=b;m.Placement=PlacementMode.Bottom;m.IsOpen=true;}

 /* ---------- Menus ---------- */
 ContextMenu MoreMenu(){
  // Rebuilt on each open, so the pause item's label and check state match the current trigger
  // state.
  var m=new ContextMenu();Add(m,"账号与配置同步…",app.ShowAccount);
  Add(m,"打开下载官网",delegate{Process.Start("https://toolbox-download.example");});
  m.Items.Add(new Separator());
  Add(m,"动作管理",delegate{OpenManager(null);});Add(m,"新建动作",delegate{OpenManager(delegate{app.Main.Edit(null,null);});});Add(m,"导入动作…",delegate{OpenManager(app.Main.Import);});Add(m,"导出动作备份…",delegate{OpenManager(app.Main.Export);});
  m.Items.Add(new Separator());
  Add(m,"轮盘菜单  Ctrl+Alt+R",app.OpenRadial);
  Add(m,"设置轮盘动作…",delegate{Hide();RadialMenu.Configure(app);});
  Add(m,"方向手势设置…",delegate{Hide();app.Gestures.ShowSettings();});
  Add(m,"显示悬浮工具栏",delegate{Hide();FloatingActions.Show(app);});
  Add(m,"设置悬浮工具栏…",delegate{Hide();FloatingActions.Configure(app);});
  Add(m,"关闭悬浮工具栏",FloatingActions.CloseAll);
  Add(m,"触发诊断  Ctrl+Alt+D",delegate{FeatureSettingsWindow.Diagnostics(app);});
  // Toggles mouse triggers and saves the new status. The label and check are fixed when the menu
  // is built.
  var paused=Add(m,app.Triggers.Paused?"恢复鼠标触发":"暂停鼠标触发",delegate{app.Triggers.Paused=!app.Triggers.Paused;app.Triggers.SaveStatus();});paused.IsCheckable=true;paused.IsChecked=app.Triggers.Paused;
  m.Items.Add(new Separator());Add(m,"设置",delegate{OpenManager(app.Main.Preferences);});
  Add(m,"退出指尖工具箱",app.ExitApp);
  return m;
 }
 ContextMenu SceneMenu(){
  // Lists every scene except "全局". The name is copied into a local so each item's closure captures
  // its own scene. Picking a scene returns the lower grid to its first page.
  var m=new ContextMenu();foreach(var s in app.Data.Scenes.Where(x=>x.Name!="全局")){var name=s.Name;var item=Add(m,name,delegate{Scene=name;contextPage=0;Render();});item.IsCheckable=true;item.IsChecked=name==Scene;}
  m.Items.Add(new Separator());Add(m,"添加软件场景…",delegate{OpenManager(app.Main.SceneEdit);});return m;
 }
 /// <summary>
 /// Turns an Action into a click handler and returns the item so callers can add an icon, a check
 /// state or a gesture text.
 /// </summary>
 static MenuItem Add(ContextMenu m,string name,Action action){var item=new MenuItem{Header=name};item.Click+=delegate{action();};m.Items.Add(item);return item;}
 /// <summary>
 /// isGlobal picks "全局" as the target scene; otherwise Scene is read when the item is clicked, not
 /// when the menu is built.
 /// </summary>
 ContextMenu CreationMenu(bool isGlobal){
  var m=new ContextMenu{FontFamily=new FontFamily("Microsoft YaHei UI"),FontSize=12,MinWidth=250,Background=Brushes.White};
  // The implicit MenuItem style in the menu's resources gives every item a height of 25 and
  // compact padding.
  m.Resources.Add(typeof(MenuItem),new Style(typeof(MenuItem)){Setters={new Setter(HeightProperty,25.0),new Setter(PaddingProperty,new Thickness(4,2,8,2))}});
  AddBasic(m,"新建基础动作","launch",isGlobal);
  Add(m,"新建组合动作",delegate{OpenManager(delegate{app.Main.Edit(null,isGlobal?"全局":Scene);});}).Icon=MenuGlyph("\uE945");
  m.Items.Add(new Separator());AddBasic(m,"启动软件","launch",isGlobal);AddBasic(m,"打开文件","launch",isGlobal);AddBasic(m,"打开文件夹","folder",isGlobal);AddBasic(m,"运行命令","launch",isGlobal);
  m.Items.Add(new Separator());AddBasic(m,"打开网址","url",isGlobal);AddBasic(m,"模拟按键","keys",isGlobal);AddBasic(m,"发送文本","text",isGlobal);AddBasic(m,"执行脚本","powershell",isGlobal);
  m.Items.Add(new Separator());Add(m,"导入动作",delegate{OpenManager(app.Main.Import);}).Icon=MenuGlyph("\uE8B5");var paste=Add(m,"粘贴动作",delegate{OpenManager(delegate{app.Main.ImportClipboard(isGlobal?"全局":Scene);});});paste.InputGestureText="Ctrl+V";paste.Icon=MenuGlyph("\uE77F");
  // These menus also open by right-click without going through OpenMenu, so they register
  // themselves on Opened and unregister on Closed.
  m.Opened+=delegate{menus.RemoveAll(x=>!x.IsOpen);if(!menus.Contains(m))menus.Add(m);};m.Closed+=delegate{menus.Remove(m);};
  return m;
 }
 static TextBlock MenuGlyph(string text){return new TextBlock{Text=text,FontFamily=new FontFamily("Segoe MDL2 Assets"),FontSize=14,Width=18,Foreground=UI.B("#7CB4D7"),VerticalAlignment=VerticalAlignment.Center};}
 /// <summary>
 /// Picks the icon from the action kind. The "新建基础动作" entry uses its own glyph even though its kind
 /// is launch.
 /// </summary>
 void AddBasic(ContextMenu menu,string title,string kind,bool isGlobal){var item=Add(menu,title,delegate{OpenManager(delegate{app.Main.EditBasic(kind,isGlobal?"全局":Scene);});});item.Icon=MenuGlyph(title=="新建基础动作"?"\uE710":kind=="folder"?"\uE8B7":kind=="url"?"\uE71B":kind=="keys"?"\uE765":kind=="text"?"\uE8D2":kind=="powershell"?"\uE943":"\uE8A5");}

 /* ---------- Rendering ---------- */
 void Render(){
  // Returns early while the constructor has not yet assigned the grid or the query box. The query
  // is trimmed and an empty query matches every action. Unsupported actions are kept here and
  // drawn disabled, unlike the Enter search.
  if(global==null||query==null)return;string q=query.Text.Trim();var visible=app.Data.Actions.Where(a=>q==""||a.Title.IndexOf(q,StringComparison.OrdinalIgnoreCase)>=0).ToList();var globalActions=visible.Where(x=>x.Scene=="全局").ToList();var contextActions=visible.Where(x=>x.Scene==Scene).ToList();
  // Clamps each page index to the last page. For example, globalPage 5 with gp 2 becomes 1.
  int gp=ClassicLayout.PageCount(globalActions.Count,12),cp=ClassicLayout.PageCount(contextActions.Count,16);globalPage=Math.Min(globalPage,gp-1);contextPage=Math.Min(contextPage,cp-1);
  // Pages are shown one-based in the tooltip.
  sceneCaption.Text=Scene=="通用" ? "默认" : Scene;sceneButton.ToolTip="全局 "+(globalPage+1)+"/"+gp+" · 场景 "+(contextPage+1)+"/"+cp+" · 滚轮翻页"+(q!="" ? "\n搜索："+q : "");
  // Each grid shows one page slice. For example, contextPage 1 takes actions 16 to 31 of the scene
  // list.
  Draw(global,globalActions.Skip(globalPage*12).Take(12).ToList(),12,true);Draw(context,contextActions.Skip(contextPage*16).Take(16).ToList(),16,false);Dots(globalDots,gp,globalPage,true);Dots(contextDots,cp,contextPage,false);}
 /// <summary>
 /// Draws between 5 and 9 dots in a window that keeps the selected page near the middle. For count
 /// 20 and selected 10, first = max(0, min(6, 11)) = 6, so pages 6 to 14 are shown. For count 3,
 /// dots 3 and 4 are inert placeholders. p is declared inside the loop, so each click handler keeps
 /// its own page.
 /// </summary>
 void Dots(StackPanel parent,int count,int selected,bool isGlobal){parent.Children.Clear();int visible=Math.Min(9,Math.Max(5,count));int first=Math.Max(0,Math.Min(selected-4,count-9));for(int x=0;x<visible;x++){int p=first+x;var d=new Ellipse{Width=5,Height=5,Margin=new Thickness(2,1,2,1),Fill=UI.B(p==selected?"#7F7F7F":"#BBBBBB"),Cursor=p<count?Cursors.Hand:Cursors.Arrow,ToolTip=p<count?(isGlobal?"全局第 ":"场景第 ")+(p+1)+" 页":null};if(p<count)d.MouseLeftButtonDown+=delegate{if(isGlobal)globalPage=p;else contextPage=p;Render();};parent.Children.Add(d);}}
 /// <summary>
 /// Fills every slot, not just the ones with actions. The right divider is dropped when i%4 is 3,
 /// which is the last column of both 4-column grids.
 /// </summary>
 void Draw(UniformGrid parent,List<ActionSpec> actions,int slots,bool isGlobal){parent.Children.Clear();for(int i=0;i<slots;i++){var card=new Border{BorderBrush=Divider,BorderThickness=new Thickness(0,0,i%4==3?0:1,1)};var b=new Button{Background=Brushes.White,Style=FlatStyle,BorderThickness=new Thickness(0),Padding=new Thickness(0),Margin=new Thickness(0),HorizontalContentAlignment=HorizontalAlignment.Stretch,VerticalContentAlignment=VerticalAlignment.Stretch,Cursor=Cursors.Hand};card.Child=b;parent.Children.Add(card);if(i>=actions.Count){
  // An empty slot shows "+" only while hovered, and offers the creation menu on both left and
  // right click. A filled tile gives its icon a 47-pixel row with the title beneath.
  b.Background=Brushes.Transparent;var plus=UI.T("+",24,UI.B("#E5F1F5"));plus.HorizontalAlignment=HorizontalAlignment.Center;plus.Opacity=0;b.Content=plus;b.MouseEnter+=delegate{plus.Opacity=1;};b.MouseLeave+=delegate{plus.Opacity=0;};b.ContextMenu=CreationMenu(isGlobal);System.Windows.Automation.AutomationProperties.SetName(b,"添加"+(isGlobal?"全局":"场景")+"动作");b.Click+=delegate{OpenMenu(b,CreationMenu(isGlobal));};}else{var a=actions[i];var grid=new Grid();grid.RowDefinitions.Add(new RowDefinition{Height=new GridLength(47)});grid.RowDefinitions.Add(new RowDefinition());var icon=new ActionIcon(a){Width=35,Height=35,HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Bottom,Margin=new Thickness(0,0,0,3)};grid.Children.Add(icon);
  // Tag holds the action for the pointer and copy helpers. A tile is disabled when Unsupported is
  // non-empty, but its context menu still opens, and its tooltip shows that reason instead of the
  // description.
  var text=new TextBlock{Text=a.Title,FontSize=11,Foreground=Brushes.Black,TextWrapping=TextWrapping.NoWrap,TextTrimming=TextTrimming.CharacterEllipsis,HorizontalAlignment=HorizontalAlignment.Stretch,VerticalAlignment=VerticalAlignment.Top,TextAlignment=TextAlignment.Center,Margin=new Thickness(2,3,2,0)};Grid.SetRow(text,1);grid.Children.Add(text);b.Content=grid;b.Tag=a;b.IsEnabled=string.IsNullOrEmpty(a.Unsupported);System.Windows.Controls.ContextMenuService.SetShowOnDisabled(b,true);b.ToolTip=string.IsNullOrEmpty(a.Unsupported)?a.Title+"\n"+a.Description:a.Unsupported;System.Windows.Automation.AutomationProperties.SetName(b,a.Title);b.Click+=delegate{app.Run(a);};b.ContextMenu=app.Main.ActionMenu(a);}}}
}
}
