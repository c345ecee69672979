// SKELETON: to be replaced by the real Manager window.
using System;
using System.Windows;
using System.Windows.Controls;
namespace Fingertip {
public class Manager:Window{
    public bool RealClose;
    public Manager(ToolboxApp app){}
    public void Status(string text){}
    public void Refresh(){}
    public void Edit(ActionSpec action,string scene){}
    public void EditBasic(string kind,string scene){}
    public void Import(){}
    public void ImportClipboard(string scene){}
    public void CopyActionToClipboard(ActionSpec action){}
    public void Export(){}
    public void SceneEdit(){}
    public void Preferences(){}
    public ContextMenu ActionMenu(ActionSpec action){throw new NotImplementedException();}
}
}
