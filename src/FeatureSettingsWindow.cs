using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
namespace Fingertip {
/// <summary>
/// The trigger settings dialog (opened by Manager.Preferences) and the trigger diagnostics window.
/// Both titles start with "指尖工具箱设置 ·" so ToolboxApp.IsConfigurationEditing sees them.
/// </summary>
public class FeatureSettingsWindow:Window{
 /// <summary>
 /// Modes and Labels are parallel arrays: Labels[i] names the mouse trigger Modes[i] that
 /// MouseTriggerState understands.
 /// </summary>
 static readonly string[] Modes={"none","middle","ctrl-middle","x1","x2"},Labels={"不使用鼠标触发","鼠标中键","Ctrl + 鼠标中键","鼠标侧键 1（后退）","鼠标侧键 2（前进）"};
 static Window diagnostics;
 static TextBlock Head(string s){var t=UI.T(s,13,UI.Ink);t.Margin=new Thickness(0,0,0,2);return t;}
 /// <summary>
 /// The selection starts from the mode InputTriggers uses (MiddleMouse ? MouseTrigger : "none");
 /// an unknown mode never triggers, so it shows as "none". Nothing reaches app.Data until Save.
 /// </summary>
 public FeatureSettingsWindow(ToolboxApp app){var d=app.Data;Title="指尖工具箱设置 · 触发";Width=520;SizeToContent=SizeToContent.Height;ResizeMode=ResizeMode.NoResize;WindowStartupLocation=WindowStartupLocation.CenterOwner;
  var root=new StackPanel{Margin=new Thickness(24)};Content=root;root.Children.Add(UI.T("触发方式",23,UI.Ink));root.Children.Add(UI.T("选择唤出快捷面板的方式；Ctrl + Alt + Q 始终可用。暂停触发请用面板的更多菜单。",12,UI.Muted));
  var form=new StackPanel();var card=UI.Card(form);card.Margin=new Thickness(0,14,0,0);root.Children.Add(card);
  form.Children.Add(Head("鼠标触发"));var mode=new ComboBox{ItemsSource=Labels,SelectedIndex=Math.Max(0,Array.IndexOf(Modes,d.MiddleMouse?(d.MouseTrigger??"middle"):"none")),Padding=new Thickness(8),Margin=new Thickness(0,6,0,12)};form.Children.Add(mode);
  var ctrl=new CheckBox{Content="短按 Ctrl 唤出面板（按下松开不超过 0.2 秒，期间不按其他键或鼠标）",IsChecked=d.CtrlTap,Margin=new Thickness(0,0,0,14)};form.Children.Add(ctrl);
  form.Children.Add(Head("不响应触发的软件"));form.Children.Add(UI.T("这些进程在前台时，鼠标触发和短按 Ctrl 都不生效。填写进程名，可带 .exe，用分号、逗号或换行分隔。",12,UI.Muted));
  var blocked=UI.Box(d.BlockedProcesses);blocked.AcceptsReturn=true;blocked.TextWrapping=TextWrapping.Wrap;blocked.Height=90;blocked.VerticalScrollBarVisibility=ScrollBarVisibility.Auto;form.Children.Add(blocked);
  var footer=new WrapPanel{HorizontalAlignment=HorizontalAlignment.Right,Margin=new Thickness(0,16,0,0)};root.Children.Add(footer);var cancel=UI.Btn("取消",delegate{Close();});cancel.IsCancel=true;footer.Children.Add(cancel);
  // Saving then reconfiguring makes the hooks follow the new settings at once.
  footer.Children.Add(UI.Btn("保存",delegate{d.MouseTrigger=Modes[mode.SelectedIndex];d.MiddleMouse=d.MouseTrigger!="none";d.CtrlTap=ctrl.IsChecked==true;d.BlockedProcesses=blocked.Text;app.Save();app.SetMouseHook();app.Main.Status("触发设置已保存 · "+Labels[mode.SelectedIndex]+(d.CtrlTap?" · 短按 Ctrl":""));DialogResult=true;},true));
 }
 static string Report(ToolboxApp app){return "【鼠标与短按 Ctrl】\n"+app.Triggers.DiagnosticText()+"\n\n【方向手势】\n"+app.Gestures.DiagnosticText()+"\n\n【轮盘菜单】\n"+RadialMenu.DiagnosticText()+"\n\n【悬浮工具栏】\n"+FloatingActions.DiagnosticText()+"\n\n【数据文件夹】\n"+Store.Home;}
 /// <summary>
 /// Only one diagnostics window exists; a repeat call restores and focuses it. The text is read
 /// once on opening and again on 重新读取.
 /// </summary>
 public static void Diagnostics(ToolboxApp app){if(diagnostics!=null){diagnostics.WindowState=WindowState.Normal;diagnostics.Activate();return;}
  var text=new TextBox{Text=Report(app),IsReadOnly=true,TextWrapping=TextWrapping.Wrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,FontFamily=new FontFamily("Consolas, Microsoft YaHei UI"),Padding=new Thickness(8),BorderBrush=UI.Line};
  var root=new DockPanel{Margin=new Thickness(18)};var footer=new WrapPanel{HorizontalAlignment=HorizontalAlignment.Right,Margin=new Thickness(0,12,0,0)};DockPanel.SetDock(footer,Dock.Bottom);root.Children.Add(footer);root.Children.Add(text);
  var w=new Window{Title="指尖工具箱设置 · 触发诊断",Width=620,Height=640,Content=root,WindowStartupLocation=WindowStartupLocation.CenterScreen};diagnostics=w;w.Closed+=delegate{diagnostics=null;};
  footer.Children.Add(UI.Btn("重新读取",delegate{text.Text=Report(app);},true));footer.Children.Add(UI.Btn("关闭",delegate{w.Close();}));w.Show();w.Activate();}
}
}
