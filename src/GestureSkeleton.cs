// SKELETON: to be replaced by the real gesture classes.
using System;
using System.Collections.Generic;
namespace Fingertip {
public static class GestureRules{
    public static readonly string[] Sequences=new string[0];
    public static bool ValidSequence(string s){throw new NotImplementedException();}
    public static bool IsEligible(bool enabled,bool paused,string blockedProcesses,string process,int pid,int ownPid){throw new NotImplementedException();}
    public static ISet<string> LiveIds(IEnumerable<ActionSpec> actions){throw new NotImplementedException();}
    public static bool Runnable(ActionSpec action){throw new NotImplementedException();}
}
public sealed class GestureDocument{public bool Enabled{get;set;}public int Threshold{get;set;}public Dictionary<string,string> Bindings{get;set;}public GestureDocument(){Threshold=40;Bindings=new Dictionary<string,string>(StringComparer.Ordinal);}}
public sealed class GestureDecision{public bool Consume{get;set;}public string ActionId{get;set;}public string Sequence{get;set;}}
public sealed class GestureState{
    public GestureState(int threshold,IDictionary<string,string> bindings){}
    public bool Active{get{return false;}}
    public string Sequence{get{return "";}}
    public void Cancel(){}
    public GestureDecision Accept(int message,int x,int y,long milliseconds,bool allowed,ISet<string> liveIds){throw new NotImplementedException();}
}
public sealed class GestureLoadState{public GestureDocument Document{get;set;}public string Error{get;set;}}
public static class GestureFile{
    public static GestureLoadState Load(string path){throw new NotImplementedException();}
    public static void Save(GestureLoadState state,GestureDocument document){throw new NotImplementedException();}
}
}
