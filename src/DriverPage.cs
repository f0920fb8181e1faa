using System;
using System.Windows.Forms;

namespace MiroRia
{
    // SKELETON: filled in by the driver issue.
    public class DriverPage : UserControl, IPage
    {
        public bool IsBusy { get { return false; } }
        public void OnShown() { }
    }
}
