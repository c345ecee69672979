using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
namespace Fingertip {
/// <summary>
/// An action's icon, drawn at whatever Width and Height it is given: the file's own icon when the
/// first step launches an existing file, otherwise a rounded square in the action's Color with its
/// Glyph centred in white.
/// </summary>
public class ActionIcon:FrameworkElement{
 readonly ActionSpec action; readonly ImageSource file;
 public ActionIcon(ActionSpec a){action=a;file=FileIcon(a);}
 /// <summary>
 /// The value is expanded like Executor does for launch. Any failure gives null, so the glyph
 /// square is drawn instead.
 /// </summary>
 static ImageSource FileIcon(ActionSpec a){try{var s=a.Steps.FirstOrDefault();if(s==null||s.Kind!="launch")return null;string path=Environment.ExpandEnvironmentVariables(s.Value??"");if(!File.Exists(path))return null;using(var icon=System.Drawing.Icon.ExtractAssociatedIcon(path)){var image=Imaging.CreateBitmapSourceFromHIcon(icon.Handle,Int32Rect.Empty,BitmapSizeOptions.FromEmptyOptions());image.Freeze();return image;}}catch{return null;}}
 protected override void OnRender(DrawingContext dc){double w=ActualWidth,h=ActualHeight,side=Math.Min(w,h);var box=new Rect(0,0,w,h);if(file!=null){dc.DrawImage(file,box);return;}
  dc.DrawRoundedRectangle(UI.B(action.Color),null,box,side*0.22,side*0.22);
  var text=new FormattedText(string.IsNullOrEmpty(action.Glyph)?"✦":action.Glyph,CultureInfo.CurrentUICulture,FlowDirection.LeftToRight,new Typeface("Segoe UI Symbol"),side*0.5,Brushes.White,VisualTreeHelper.GetDpi(this).PixelsPerDip);
  dc.DrawText(text,new Point((w-text.Width)/2,(h-text.Height)/2));}
}
}
