using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace MiroRia
{
    // SKELETON: filled in by the disk issue.
    public class DiskPage : UserControl, IPage
    {
        public class DiskInfo { public int Number; public string Name, Style; public long Size; public List<Seg> Segs = new List<Seg>(); }
        public class Seg { public int Disk; public string Kind, Name, Letter, Prot; public long Size; public long? Free; public bool IsWindows; }
        public bool IsBusy { get { return false; } }
        public void OnShown() { }
    }
}
