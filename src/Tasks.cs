using System;
using System.Collections.Generic;

namespace MiroRia
{
    // SKELETON: filled in by the tasks issue.
    public class SysTask
    {
        public string Id, Title, When, Time, Warn;
        public bool Reboot, Undoable, Toggle;
        public string[] Fields;
        public Func<bool> IsApplied;
    }

    public static class TaskCatalog
    {
        public static List<SysTask> Group(string key) { return new List<SysTask>(); }
        public static SysTask Find(string id) { return null; }
    }

    public static class TaskEngine
    {
        public static bool Apply(SysTask t, Dictionary<string, string> input, Action<string> log, out bool reboot) { reboot = false; return false; }
        public static bool UndoRecord(ChangeRecord r, Action<string> log) { return false; }
    }
}
