// SKELETON: to be replaced by the real FeatureSettingsWindow.
using System;
using System.Windows;
namespace Fingertip {
public class FeatureSettingsWindow:Window{
    public FeatureSettingsWindow(ToolboxApp app){}
    public static void Diagnostics(ToolboxApp app){}
}
}
