using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace Fingertip {
public class Manager : Window {
 readonly ToolboxApp app; readonly ListBox scenes,actions; readonly TextBlock status; bool filling;
 public bool RealClose;
 static readonly System.Windows.Media.Brush Warn=UI.B("#A7681E");
 string Selected{get{return scenes.SelectedItem as string;}}
 /// <summary>
 /// Scenes on the left, the selected scene's actions on the right, the toolbar above and the status
 /// line below. Closing becomes hiding unless RealClose is set, so the tray and panel can show the
 /// same instance again.
 /// </summary>
 public Manager(ToolboxApp a){app=a;Title="指尖工具箱 · 动作管理";Width=980;Height=660;MinWidth=760;MinHeight=500;WindowStartupLocation=WindowStartupLocation.CenterScreen;var root=new DockPanel{Margin=new Thickness(24)};Content=root;
  var header=new StackPanel();header.Children.Add(UI.T("动作管理",23,UI.Ink));header.Children.Add(UI.T("左侧选择场景 · 双击动作编辑 · 右键复制、移动、设置快捷键或删除",12,UI.Muted));DockPanel.SetDock(header,Dock.Top);root.Children.Add(header);
  var tools=new WrapPanel{Margin=new Thickness(0,14,0,14)};DockPanel.SetDock(tools,Dock.Top);root.Children.Add(tools);
  tools.Children.Add(UI.Btn("新建组合动作",delegate{Edit(null,Selected);},true));tools.Children.Add(UI.Btn("新建基础动作",delegate{EditBasic("launch",Selected);}));tools.Children.Add(UI.Btn("导入…",delegate{Import();}));tools.Children.Add(UI.Btn("粘贴动作",delegate{ImportClipboard(Selected);}));tools.Children.Add(UI.Btn("导出备份…",delegate{Export();}));tools.Children.Add(UI.Btn("添加场景…",delegate{SceneEdit();}));tools.Children.Add(UI.Btn("设置",delegate{Preferences();}));tools.Children.Add(UI.Btn("账号与同步…",delegate{app.ShowAccount();}));
  status=UI.T("",12,UI.Muted);status.Margin=new Thickness(0,12,0,0);DockPanel.SetDock(status,Dock.Bottom);root.Children.Add(status);
  var grid=new Grid();grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(220)});grid.ColumnDefinitions.Add(new ColumnDefinition());root.Children.Add(grid);
  scenes=new ListBox{BorderThickness=new Thickness(0),FontSize=14};var left=UI.Card(scenes);left.Padding=new Thickness(6);grid.Children.Add(left);scenes.SelectionChanged+=delegate{if(!filling)ShowActions();};
  actions=new ListBox{BorderThickness=new Thickness(0),HorizontalContentAlignment=HorizontalAlignment.Stretch};ScrollViewer.SetHorizontalScrollBarVisibility(actions,ScrollBarVisibility.Disabled);var right=UI.Card(actions);right.Padding=new Thickness(6);right.Margin=new Thickness(16,0,0,0);Grid.SetColumn(right,1);grid.Children.Add(right);
  Closing+=delegate(object o,System.ComponentModel.CancelEventArgs e){if(!RealClose){e.Cancel=true;Hide();}};Refresh();}
 public void Status(string text){status.Text=text;}
 /// <summary>
 /// The selected scene is kept by name; when it is gone the first scene is selected. The action list
 /// is redrawn either way, since the selection may not change.
 /// </summary>
 public void Refresh(){string keep=Selected;var names=app.Data.Scenes.Select(s=>s.Name).ToList();filling=true;scenes.ItemsSource=names;scenes.SelectedItem=keep!=null&&names.Contains(keep)?keep:names.FirstOrDefault();filling=false;ShowActions();}
 void ShowActions(){actions.Items.Clear();foreach(var action in app.Data.Actions.Where(x=>x.Scene==Selected)){var row=new DockPanel{Margin=new Thickness(4,6,4,6)};row.Children.Add(new ActionIcon(action){Width=32,Height=32,Margin=new Thickness(0,0,12,0),VerticalAlignment=VerticalAlignment.Top});var text=new StackPanel();row.Children.Add(text);text.Children.Add(UI.T(action.Title,14,UI.Ink));if(!string.IsNullOrEmpty(action.Description))text.Children.Add(UI.T(action.Description,12,UI.Muted));if(!string.IsNullOrEmpty(action.Unsupported))text.Children.Add(UI.T(action.Unsupported,12,Warn));
  var item=new ListBoxItem{Content=row,Tag=action,ContextMenu=ActionMenu(action)};item.MouseDoubleClick+=delegate{Edit(action,action.Scene);};actions.Items.Add(item);}}
 /// <summary>
 /// Dialogs are owned by the manager only while it is visible: the panel's tile menus open them
 /// with the manager hidden.
 /// </summary>
 T Own<T>(T w) where T:Window{if(IsVisible)w.Owner=this;return w;}
 /// <summary>
 /// A null action opens the composite editor for a new action in the given scene. An existing
 /// single-step action goes to the basic editor, anything else to the composite one. The saved
 /// Result replaces the action with the same Id in place, or is appended when new.
 /// </summary>
 public void Edit(ActionSpec action,string scene){Window w;Func<ActionSpec> result;
  if(action!=null&&BasicActionEditor.CanEdit(action)){var b=new BasicActionEditor(app,action,null,action.Scene);w=b;result=()=>b.Result;}else{var e=action==null?new ActionEditor(app,null,scene):new ActionEditor(app,action);w=e;result=()=>e.Result;}
  if(Own(w).ShowDialog()!=true)return;var r=result();int i=app.Data.Actions.FindIndex(x=>x.Id==r.Id);if(i>=0)app.Data.Actions[i]=r;else app.Data.Actions.Add(r);app.Changed();Status("已保存 · "+r.Title);}
 public void EditBasic(string kind,string scene){var b=Own(new BasicActionEditor(app,null,kind,scene));if(b.ShowDialog()!=true)return;app.Data.Actions.Add(b.Result);app.Changed();Status("已保存 · "+b.Result.Title);}
 /// <summary>
 /// Read and parse errors are shown and change nothing.
 /// </summary>
 public void Import(){var d=new OpenFileDialog{Title="导入动作",Filter="动作 JSON (*.json)|*.json",CheckFileExists=true};if(d.ShowDialog(this)!=true)return;ImportResult r;try{r=Importer.Parse(File.ReadAllText(d.FileName,Encoding.UTF8));}catch(Exception e){UI.Error(e);return;}Preview(r,"导入预览 · "+Path.GetFileName(d.FileName));}
 /// <summary>
 /// Every pasted action goes into the given scene: the panel passes the scene under the pointer,
 /// or 全局 over the global grid.
 /// </summary>
 public void ImportClipboard(string scene){ClipboardActionData data;ImportResult r;try{data=ActionClipboard.Read();r=Importer.Parse(data.Json);}catch(Exception e){UI.Error(e);return;}foreach(var a in r.Actions)a.Scene=scene;Preview(r,"导入预览 · "+data.Source);}
 /// <summary>
 /// The title must start with "导入预览" (IsConfigurationEditing). Confirming appends every action;
 /// those that cannot run keep their Unsupported text, so their tiles stay disabled. If the save
 /// refuses them, the appended actions are taken out again so later saves still work.
 /// </summary>
 void Preview(ImportResult r,string title){var w=Own(new Window{Title=title,Width=620,Height=520,MinWidth=420,MinHeight=320,WindowStartupLocation=WindowStartupLocation.CenterOwner});var root=new DockPanel{Margin=new Thickness(24)};w.Content=root;
  var head=UI.T(r.Summary,14,UI.Ink);DockPanel.SetDock(head,Dock.Top);root.Children.Add(head);
  var foot=new WrapPanel{Margin=new Thickness(0,16,0,0),HorizontalAlignment=HorizontalAlignment.Right};foot.Children.Add(UI.Btn("取消",delegate{w.Close();}));foot.Children.Add(UI.Btn("全部导入",delegate{w.DialogResult=true;},true));DockPanel.SetDock(foot,Dock.Bottom);root.Children.Add(foot);
  var list=new ListBox{BorderBrush=UI.Line,Margin=new Thickness(0,12,0,0)};ScrollViewer.SetHorizontalScrollBarVisibility(list,ScrollBarVisibility.Disabled);root.Children.Add(list);
  foreach(var a in r.Actions){var p=new StackPanel{Margin=new Thickness(2,4,2,4)};p.Children.Add(UI.T(a.Title,13,UI.Ink));p.Children.Add(string.IsNullOrEmpty(a.Unsupported)?UI.T(a.Steps.Count+" 个步骤",12,UI.Muted):UI.T(a.Unsupported,12,Warn));list.Items.Add(p);}
  if(w.ShowDialog()!=true)return;int n=app.Data.Actions.Count;app.Data.Actions.AddRange(r.Actions);try{app.Changed();}catch(Exception e){app.Data.Actions.RemoveRange(n,r.Actions.Count);UI.Error(e);return;}Status("已导入 "+r.Actions.Count+" 个动作");}
 public void CopyActionToClipboard(ActionSpec action){ActionClipboard.Copy(action);Status("已复制动作 · "+action.Title);}
 /// <summary>
 /// The whole settings object is written as UTF-8 without a byte order mark; Importer recognises
 /// it by its Version and Actions keys.
 /// </summary>
 public void Export(){var d=new SaveFileDialog{Title="导出动作备份",Filter="动作 JSON (*.json)|*.json",FileName="指尖工具箱备份-"+DateTime.Now.ToString("yyyyMMdd")+".json"};if(d.ShowDialog(this)!=true)return;File.WriteAllText(d.FileName,Store.Json().Serialize(app.Data),new UTF8Encoding(false));Status("已导出 · "+d.FileName);}
 /// <summary>
 /// The title must stay "添加软件场景" (IsConfigurationEditing). Processes are separated by ';' as
 /// in Store.Defaults. A blank, 全局 or existing name is refused and the dialog stays open.
 /// </summary>
 public void SceneEdit(){var w=Own(new Window{Title="添加软件场景",Width=440,SizeToContent=SizeToContent.Height,ResizeMode=ResizeMode.NoResize,WindowStartupLocation=WindowStartupLocation.CenterOwner});var p=new StackPanel{Margin=new Thickness(24)};w.Content=p;
  p.Children.Add(UI.T("场景名称",12,UI.Muted));var name=UI.Box("");p.Children.Add(name);p.Children.Add(UI.T("进程名，用 ; 分隔，例如 chrome;msedge",12,UI.Muted));var processes=UI.Box("");p.Children.Add(processes);
  var foot=new WrapPanel{HorizontalAlignment=HorizontalAlignment.Right};p.Children.Add(foot);foot.Children.Add(UI.Btn("取消",delegate{w.Close();}));
  foot.Children.Add(UI.Btn("添加场景",delegate{try{string n=name.Text.Trim();if(n==""||n=="全局")throw new Exception("请输入场景名称（不能为“全局”）。");if(app.Data.Scenes.Any(s=>s.Name==n))throw new Exception("已有同名场景："+n);w.DialogResult=true;}catch(Exception ex){UI.Error(ex);}},true));
  w.Loaded+=delegate{name.Focus();};if(w.ShowDialog()!=true)return;string added=name.Text.Trim();app.Data.Scenes.Add(new SceneSpec(added,processes.Text.Trim()));app.Changed();scenes.SelectedItem=added;Status("已添加场景 · "+added);}
 public void Preferences(){new FeatureSettingsWindow(app){Owner=this}.ShowDialog();}
 /// <summary>
 /// The tile and row menu. 移动到 lists every scene and checks the current one; 删除 asks first.
 /// </summary>
 public ContextMenu ActionMenu(ActionSpec action){var m=new ContextMenu();Item(m,"编辑",()=>Edit(action,action.Scene));Item(m,"复制",()=>CopyActionToClipboard(action));
  var move=new MenuItem{Header="移动到"};m.Items.Add(move);foreach(var s in app.Data.Scenes){var n=s.Name;var i=new MenuItem{Header=n,IsChecked=n==action.Scene};i.Click+=delegate{action.Scene=n;app.Changed();Status("已移动到 "+n+" · "+action.Title);};move.Items.Add(i);}
  Item(m,"快捷键…",()=>app.Hotkeys.Edit(action));m.Items.Add(new Separator());
  Item(m,"删除",()=>{if(MessageBox.Show("删除动作“"+action.Title+"”？此操作不能撤销。","指尖工具箱",MessageBoxButton.YesNo,MessageBoxImage.Question)!=MessageBoxResult.Yes)return;app.Data.Actions.Remove(action);app.Changed();Status("已删除 · "+action.Title);});return m;}
 static void Item(ContextMenu m,string header,Action click){var i=new MenuItem{Header=header};i.Click+=delegate{click();};m.Items.Add(i);}
}
}
