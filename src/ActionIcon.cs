// SKELETON: to be replaced by the real ActionIcon.
using System.Windows;
namespace Fingertip {
public class ActionIcon:FrameworkElement{
    public ActionIcon(ActionSpec action){}
}
}
