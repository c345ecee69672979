/*
 * A WPF dialog, built entirely in code, edits an action that has exactly one step of one of nine
 * kinds, plus its title and description. The constructor works on a clone of the incoming action,
 * or on a blank action for a scene, and stores the original step as a draft for its kind. It then
 * selects that kind in the combo box, which runs SwitchKind to fill and restyle the value and
 * argument boxes. Each kind switch saves the current text as a draft for the kind being left, so
 * going back restores it. Save runs BuildResult, which validates and returns a new clone holding
 * one step; it sets Result and DialogResult, or shows the error in the footer.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Automation;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using ListViewItem = System.Windows.Controls.ListViewItem;
using System.Data;
using System.Security.Principal;
using System.ComponentModel;
namespace Fingertip {
/// <summary>
/// Callers read Result only after the dialog reports success; it stays null after cancel or a
/// failed save.
/// </summary>
public class BasicActionEditor:Window{
/// <summary>
/// drafts maps each kind id to the value and args last entered for it; activeKind stays null until
/// the first SwitchKind.
/// </summary>
public ActionSpec Result; readonly ActionSpec source; readonly ComboBox kind; readonly TextBox title,description,value,args; readonly TextBlock valueLabel,note,error; readonly Grid argsRow; readonly Button browse; readonly Border preview; readonly Dictionary<string,Step> drafts=new Dictionary<string,Step>(); string activeKind;
/// <summary>
/// Kinds and Names are parallel arrays: Names[i] is the display text for Kinds[i], and the combo
/// box is filled from both by index, so they must keep the same length and order.
/// </summary>
static readonly string[] Kinds={"launch","url","folder","keys","text","clipboard","message","delay","powershell"};
static readonly string[] Names={"运行程序或打开文件","打开网址","打开文件夹","模拟按键","发送文本","写入剪贴板","显示消息","延时等待","执行 PowerShell 脚本"};
/// <summary>
/// Accepts only an action with no Unsupported text and exactly one non-null step of a listed kind;
/// its Args must be empty or "literal", except that a launch step may carry any Args, e.g. a url
/// step with Args "x" is refused.
/// </summary>
public static bool CanEdit(ActionSpec action){return action!=null && string.IsNullOrEmpty(action.Unsupported)&&action.Steps!=null&&action.Steps.Count==1&&action.Steps[0]!=null&&Kinds.Contains(action.Steps[0].Kind)&&(action.Steps[0].Kind=="launch"||string.IsNullOrEmpty(action.Steps[0].Args)||action.Steps[0].Args=="literal");}
/// <summary>
/// Copies through a serialize-then-deserialize round trip with the store's JSON serializer, so the
/// editor never changes the caller's object.
/// </summary>
static ActionSpec Clone(ActionSpec action){return Store.Json().Deserialize<ActionSpec>(Store.Json().Serialize(action));}
static TextBlock Label(string text){return new TextBlock{Text=text,FontSize=12,VerticalAlignment=VerticalAlignment.Center,Foreground=System.Windows.Media.Brushes.Black};}
/// <summary>
/// A null text becomes an empty box; the name is set for UI automation and screen readers.
/// </summary>
static TextBox Box(string text,string name){var box=new TextBox{Text=text??"",Height=28,Padding=new Thickness(5,3,5,3),BorderBrush=UI.B("#D8D8D8"),BorderThickness=new Thickness(1),VerticalContentAlignment=VerticalAlignment.Center};AutomationProperties.SetName(box,name);return box;}
static void Place(Grid grid,UIElement child,int row,int col){Grid.SetRow(child,row);Grid.SetColumn(child,col);grid.Children.Add(child);}
static Button Command(string text,string name,RoutedEventHandler click){var b=new Button{Content=text,Height=28,MinWidth=82,Padding=new Thickness(8,2,8,2),Margin=new Thickness(5,0,5,0),Background=System.Windows.Media.Brushes.White,BorderBrush=UI.B("#DDDDDD"),BorderThickness=new Thickness(1),Cursor=System.Windows.Input.Cursors.Hand};AutomationProperties.SetName(b,name);b.Click+=click;return b;}
/// <summary>
/// selectedKind is used only for a new action; scene is used only for a new action, and a blank
/// scene falls back to "全局".
/// </summary>
public BasicActionEditor(ToolboxApp app,ActionSpec original,string selectedKind,string scene){
 if(app==null) throw new ArgumentNullException("app");
 // Refused actions throw before anything is built, so the caller's definition is left as it was.
 if(original!=null&&!CanEdit(original)) throw new ArgumentException("该动作包含组合步骤、未支持内容或额外参数，请使用组合动作编辑器，原定义未修改。","original");
 var initial=original==null?(string.IsNullOrEmpty(selectedKind)?"launch":selectedKind):original.Steps[0].Kind;
 if(!Kinds.Contains(initial)) throw new ArgumentException("未支持的基础动作类型："+initial,"selectedKind");
 source=original==null?new ActionSpec{Title="",Scene=string.IsNullOrWhiteSpace(scene)?"全局":scene}:Clone(original);
 // Seeding this draft makes the first SwitchKind show the original value and args instead of
 // defaults.
 if(original!=null) drafts[initial]=new Step(initial,original.Steps[0].Value){Args=original.Steps[0].Args};
 Title=(original==null?"新动作":"编辑动作 · "+original.Title)+" -- "+source.Scene+" -- 基础动作";Width=690;Height=324;ResizeMode=ResizeMode.NoResize;WindowStartupLocation=WindowStartupLocation.CenterOwner;Background=System.Windows.Media.Brushes.White;FontFamily=new System.Windows.Media.FontFamily("Microsoft YaHei UI");FontSize=12;UseLayoutRounding=true;SnapsToDevicePixels=true;
 // Two rows: the editing area, and a 49-pixel footer for the buttons.
 var root=new Grid{Margin=new Thickness(10,9,10,10),Background=System.Windows.Media.Brushes.White};Content=root;root.RowDefinitions.Add(new RowDefinition());root.RowDefinitions.Add(new RowDefinition{Height=new GridLength(49)});
 var top=new Grid();top.ColumnDefinitions.Add(new ColumnDefinition());top.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(180)});root.Children.Add(top);
 var left=new Grid{Margin=new Thickness(0,0,7,5)};left.RowDefinitions.Add(new RowDefinition{Height=new GridLength(32)});left.RowDefinitions.Add(new RowDefinition());left.RowDefinitions.Add(new RowDefinition{Height=new GridLength(35)});top.Children.Add(left);
 // Each item shows the Names entry and carries the kind id in Tag, which SwitchKind reads back.
 var typeRow=new Grid();typeRow.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(110)});typeRow.ColumnDefinitions.Add(new ColumnDefinition());Place(left,typeRow,0,0);var l=Label("动作类型");l.HorizontalAlignment=HorizontalAlignment.Right;l.Margin=new Thickness(0,0,6,0);typeRow.Children.Add(l);kind=new ComboBox{Height=28,VerticalContentAlignment=VerticalAlignment.Center,Padding=new Thickness(5,2,5,2),MaxDropDownHeight=270};AutomationProperties.SetName(kind,"动作类型");for(int i=0;i<Kinds.Length;i++) kind.Items.Add(new ComboBoxItem{Content=Names[i],Tag=Kinds[i]});Grid.SetColumn(kind,1);typeRow.Children.Add(kind);
 var valueArea=new Grid{Margin=new Thickness(0,4,0,0)};valueArea.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(110)});valueArea.ColumnDefinitions.Add(new ColumnDefinition());valueArea.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});valueArea.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});Place(left,valueArea,1,0);
 valueLabel=Label("");valueLabel.HorizontalAlignment=HorizontalAlignment.Right;valueLabel.VerticalAlignment=VerticalAlignment.Top;valueLabel.Margin=new Thickness(0,5,6,0);valueArea.Children.Add(valueLabel);
 var valueHost=new Grid();valueHost.RowDefinitions.Add(new RowDefinition());valueHost.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});Place(valueArea,valueHost,0,1);
 value=Box("","动作内容");value.VerticalAlignment=VerticalAlignment.Top;valueHost.Children.Add(value);
 browse=Command("选择程序 / 文件…","选择程序或文件",Pick);browse.HorizontalAlignment=HorizontalAlignment.Left;browse.Margin=new Thickness(0,4,0,2);Place(valueHost,browse,1,0);
 // The args row spans both columns of valueArea, below the value box, with its own 110-pixel label
 // column.
 argsRow=new Grid{Margin=new Thickness(0,5,0,0)};argsRow.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(110)});argsRow.ColumnDefinitions.Add(new ColumnDefinition());Grid.SetColumnSpan(argsRow,2);Place(valueArea,argsRow,1,0);var largs=Label("启动参数");largs.HorizontalAlignment=HorizontalAlignment.Right;largs.Margin=new Thickness(0,0,6,0);argsRow.Children.Add(largs);args=Box("","启动参数");Place(argsRow,args,0,1);
 // The 110 left margin lines the note up with the input column above it.
 note=Label("");note.FontSize=11;note.Foreground=UI.B("#777777");note.TextWrapping=TextWrapping.Wrap;note.Margin=new Thickness(110,3,0,0);Place(left,note,2,0);
 // Rows from the top: 112 for the icon, then the title label, title box and description label,
 // with the description box filling the rest.
 var previewArea=new Grid{Margin=new Thickness(0,0,0,5)};previewArea.RowDefinitions.Add(new RowDefinition{Height=new GridLength(112)});previewArea.RowDefinitions.Add(new RowDefinition{Height=new GridLength(20)});previewArea.RowDefinitions.Add(new RowDefinition{Height=new GridLength(32)});previewArea.RowDefinitions.Add(new RowDefinition{Height=new GridLength(22)});previewArea.RowDefinitions.Add(new RowDefinition());
 var rightBorder=new Border{BorderBrush=UI.B("#D2D2D2"),BorderThickness=new Thickness(1,0,0,0),Padding=new Thickness(10,0,0,0),Child=previewArea};Grid.SetColumn(rightBorder,1);top.Children.Add(rightBorder);
 preview=new Border{Width=74,Height=74,BorderThickness=new Thickness(1),BorderBrush=UI.B("#888888"),Background=System.Windows.Media.Brushes.White,HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Top,Margin=new Thickness(0,0,0,0),ToolTip="动作类型图标预览"};previewArea.Children.Add(preview);var iconLabel=Label("图标预览");iconLabel.Foreground=UI.B("#777777");iconLabel.FontSize=11;iconLabel.HorizontalAlignment=HorizontalAlignment.Center;iconLabel.VerticalAlignment=VerticalAlignment.Bottom;iconLabel.Margin=new Thickness(0,0,0,5);previewArea.Children.Add(iconLabel);
 // Title and description come from source and do not depend on the kind, so they stay the same
 // across kind switches.
 Place(previewArea,Label("标题"),1,0);title=Box(source.Title,"标题");Place(previewArea,title,2,0);Place(previewArea,Label("功能/用途说明"),3,0);description=Box(source.Description,"功能说明");description.AcceptsReturn=true;description.TextWrapping=TextWrapping.Wrap;description.VerticalScrollBarVisibility=ScrollBarVisibility.Auto;description.VerticalAlignment=VerticalAlignment.Top;Place(previewArea,description,4,0);
 var footer=new Grid{Margin=new Thickness(0,5,0,0)};footer.RowDefinitions.Add(new RowDefinition{Height=new GridLength(1)});footer.RowDefinitions.Add(new RowDefinition());Place(root,footer,1,0);var separator=new Border{Background=UI.B("#D9D9D9")};footer.Children.Add(separator);var buttons=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center};Place(footer,buttons,1,0);var save=Command("保存(S)","保存",Save);save.Background=UI.B("#346BF1");save.Foreground=System.Windows.Media.Brushes.White;save.BorderBrush=UI.B("#346BF1");buttons.Children.Add(save);buttons.Children.Add(Command("取消(C)","取消",(a,b)=>Close()));
 // The selection handler is attached before SelectedItem is set, so this first selection runs
 // SwitchKind and fills the boxes; First cannot fail because initial was checked against Kinds in
 // the constructor. On load, focus goes to the title when it is empty, otherwise to the value.
 error=Label("");error.Foreground=UI.B("#B52D2D");error.FontSize=11;error.TextWrapping=TextWrapping.Wrap;error.MaxWidth=235;error.Margin=new Thickness(4,1,0,0);error.HorizontalAlignment=HorizontalAlignment.Left;error.VerticalAlignment=VerticalAlignment.Center;Place(footer,error,1,0);kind.SelectionChanged+=(a,b)=>SwitchKind();kind.SelectedItem=kind.Items.Cast<ComboBoxItem>().First(x=>(string)x.Tag==initial);value.TextChanged+=(a,b)=>UpdatePreview();title.TextChanged+=(a,b)=>UpdatePreview();PreviewKeyDown+=HandleKey;Loaded+=(a,b)=>{if(string.IsNullOrWhiteSpace(title.Text))title.Focus();else value.Focus();};
}
/// <summary>
/// On the first call activeKind is null, so nothing is saved. A kind with no draft starts empty,
/// except delay, which starts at "250". Its Args become "literal" when it is not launch and the
/// source's single step is a non-launch literal step. The four body kinds get a 113-pixel multiline
/// box, and only powershell accepts Tab.
/// </summary>
void SwitchKind(){if(activeKind!=null)drafts[activeKind]=new Step(activeKind,value.Text){Args=args.Text};var item=kind.SelectedItem as ComboBoxItem;if(item==null)return;activeKind=(string)item.Tag;Step draft;if(!drafts.TryGetValue(activeKind,out draft))draft=new Step(activeKind,activeKind=="delay"?"250":""){Args=activeKind!="launch"&&source.Steps.Count==1&&source.Steps[0].Kind!="launch"&&source.Steps[0].Args=="literal"?"literal":""};value.Text=draft.Value??"";args.Text=draft.Args??"";bool body=activeKind=="text"||activeKind=="clipboard"||activeKind=="message"||activeKind=="powershell";value.AcceptsReturn=body;value.AcceptsTab=activeKind=="powershell";value.TextWrapping=body?TextWrapping.Wrap:TextWrapping.NoWrap;value.VerticalScrollBarVisibility=body?ScrollBarVisibility.Auto:ScrollBarVisibility.Disabled;value.Height=body?113:28;value.VerticalContentAlignment=body?VerticalAlignment.Top:VerticalAlignment.Center;
 // text, clipboard and message all fall through to the generic "内容" label.
 valueLabel.Text=activeKind=="launch"?"程序 / 文件":activeKind=="url"?"网址":activeKind=="folder"?"文件夹":activeKind=="keys"?"按键":activeKind=="delay"?"毫秒":activeKind=="powershell"?"脚本":"内容";
 // The args row shows only for launch, and the browse button only for launch and folder.
 argsRow.Visibility=activeKind=="launch"?Visibility.Visible:Visibility.Collapsed;browse.Visibility=(activeKind=="launch"||activeKind=="folder")?Visibility.Visible:Visibility.Collapsed;browse.Content=activeKind=="folder"?"选择文件夹…":"选择程序 / 文件…";AutomationProperties.SetName(browse,activeKind=="folder"?"选择文件夹":"选择程序或文件");
 // The literal case is checked first, so it replaces the kind-specific hint. Switching also clears
 // any previous error and refreshes the preview.
 note.Text=activeKind!="launch"&&args.Text=="literal"?"原版内容按字面保存，{date} 等不替换。":activeKind=="keys"?"例如 Ctrl+Shift+S、Alt+Up、F2":activeKind=="delay"?"范围 0～60000 毫秒":activeKind=="powershell"?"仅保存脚本；运行时仍需确认。":"支持 {date}、{time}、{clipboard} 变量";error.Text="";UpdatePreview();}
/// <summary>
/// The guard skips calls made before the preview exists or a kind is chosen. The sample action
/// holds the live title, the source glyph and one step without args, and is used only to draw the
/// icon.
/// </summary>
void UpdatePreview(){ if(preview==null||activeKind==null)return;var sample=new ActionSpec{Title=title==null?"":title.Text,Glyph=source.Glyph,Steps=new List<Step>{new Step(activeKind,value.Text)}};preview.Child=new ActionIcon(sample){Width=35,Height=35,HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center};}
/// <summary>
/// Folder picking uses the WinForms folder dialog, disposed by the using block. Everything else
/// uses the WPF file dialog owned by this window, with "all files" as the first filter. Cancelling
/// either dialog leaves the value unchanged.
/// </summary>
void Pick(object sender,RoutedEventArgs e){if(activeKind=="folder"){using(var dialog=new System.Windows.Forms.FolderBrowserDialog{Description="选择要打开的文件夹",ShowNewFolderButton=true})if(dialog.ShowDialog()==System.Windows.Forms.DialogResult.OK)value.Text=dialog.SelectedPath;return;}var dlg=new Microsoft.Win32.OpenFileDialog{Title="选择程序或文件",Filter="所有文件|*.*|程序和快捷方式|*.exe;*.com;*.bat;*.cmd;*.lnk",CheckFileExists=true};if(dlg.ShowDialog(this)==true)value.Text=dlg.FileName;}
ActionSpec BuildResult(){if(string.IsNullOrWhiteSpace(title.Text))throw new ArgumentException("请输入动作标题。");if(activeKind!="launch"&&!string.IsNullOrEmpty(args.Text)&&args.Text!="literal")throw new ArgumentException("该基础动作包含未知附加参数，请使用组合动作编辑器。");var action=Clone(source);action.Title=title.Text.Trim();action.Description=description.Text;action.Steps=new List<Step>{new Step(activeKind,value.Text){Args=args.Text}};Executor.Validate(action);Uri uri;if(activeKind=="url"&&(!Uri.TryCreate(value.Text,UriKind.Absolute,out uri)||(uri.Scheme!=Uri.UriSchemeHttp&&uri.Scheme!=Uri.UriSchemeHttps)))throw new ArgumentException("网址需以 http:// 或 https:// 开头。");if(activeKind=="powershell"&&string.IsNullOrWhiteSpace(value.Text))throw new ArgumentException("请输入 PowerShell 脚本。");return action;}
/// <summary>
/// Any exception, not only ArgumentException, is caught and its message shown in the label and its
/// tooltip; Result is assigned before DialogResult so it is in place when the dialog closes.
/// </summary>
void Save(object sender,RoutedEventArgs e){try{Result=BuildResult();DialogResult=true;}catch(Exception ex){error.Text=ex.Message;error.ToolTip=ex.Message;}}
/// <summary>
/// Escape first closes an open kind drop-down and closes the window only if none is open. Plain
/// Enter saves unless the drop-down is open, the focus is in a multiline box (where Enter adds a
/// newline), or the focus is on a button (which handles its own press); Enter with any modifier is
/// ignored.
/// </summary>
void HandleKey(object sender,KeyEventArgs e){if(e.Key==Key.Escape){if(kind.IsDropDownOpen)kind.IsDropDownOpen=false;else Close();e.Handled=true;return;}if(e.Key!=Key.Return||Keyboard.Modifiers!=ModifierKeys.None||kind.IsDropDownOpen)return;var box=Keyboard.FocusedElement as TextBox;if(box!=null&&box.AcceptsReturn)return;if(Keyboard.FocusedElement is Button)return;Save(this,new RoutedEventArgs());e.Handled=true;}
}
/// <summary>
/// A holder with two string properties, Json and Source; nothing in this window reads or writes it.
/// </summary>
public sealed class ClipboardActionData{public string Json{get;set;}public string Source{get;set;}}
}
