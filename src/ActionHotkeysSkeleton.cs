// SKELETON: to be replaced by the real ActionHotkeys inside ActionHotkeys.cs.
using System;
namespace Fingertip {
public sealed class ActionHotkeys:IDisposable{
    public ActionHotkeys(ToolboxApp app,IntPtr handle){}
    public void Reload(){}
    public void Edit(ActionSpec action){}
    public void Dispose(){}
}
}
