/*
 * Shows a read-only, grouped list of machine information, loaded off the UI thread on first
 * display or when Refresh is clicked. LoadInfo replaces the shared rows list and then rebuilds the
 * ListView from it. Copy and save both format those same rows through AsText and do nothing while
 * the list is empty. The busy flag keeps refresh runs from overlapping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace MiroRia {
    // Trang Thông tin máy - chỉ đọc, có nút chép toàn bộ và lưu ra .txt.
    public class SysInfoPage : UserControl, IPage {
        private readonly ListView list;
        private readonly Button bRefresh,bCopy,bSave;
        private readonly Label status;
        /// <summary>
        /// Holds the snapshot from the last load; copy, save and the list all read it.
        /// </summary>
        private List<InfoRow> rows=new List<InfoRow>();
        private bool busy,shownOnce;
        public bool IsBusy{get{return false;}} // có thể đổi trang khi đang tải, vẫn quay lại được

        public SysInfoPage(){
            FlowLayoutPanel bar=Theme.Toolbar();
            bRefresh=Theme.Btn("Làm mới",false,"\uE72C");
            bCopy=Theme.Btn("Sao chép tất cả",true,"\uE8C8");
            bSave=Theme.Btn("Lưu ra file .txt",false,"\uE74E");
            status=Theme.ToolLabel("");
            bar.Controls.AddRange(new Control[]{bCopy,bSave,bRefresh,status});

            list=Theme.List();
            list.Columns.Add("Mục",Theme.S(260)); list.Columns.Add("Thông tin",Theme.S(640));
            Controls.Add(Theme.Wrap(list,DockStyle.Fill));
            Controls.Add(bar);

            bRefresh.Click+=delegate{LoadInfo();};
            bCopy.Click+=delegate{
                if(rows.Count>0){ Clipboard.SetText(AsText()); status.Text="Đã sao chép, dán vào Zalo/Messenger được ngay."; }
            };
            bSave.Click+=delegate{
                if(rows.Count==0) return;
                using(SaveFileDialog d=new SaveFileDialog()){
                    d.FileName="ThongTinMay_"+Environment.MachineName+"_"+DateTime.Now.ToString("yyyyMMdd")+".txt";
                    d.Filter="Văn bản (*.txt)|*.txt";
                    // Passing true to the UTF-8 encoder writes a byte-order mark at the start of
                    // the file.
                    if(d.ShowDialog(this)==DialogResult.OK){ File.WriteAllText(d.FileName,AsText(),new UTF8Encoding(true)); status.Text="Đã lưu: "+d.FileName; }
                }
            };
        }
        /// <summary>
        /// Loads only on the first show; later visits keep the old data until Refresh is clicked.
        /// </summary>
        public void OnShown(){ if(!shownOnce){ shownOnce=true; LoadInfo(); } }

        private string AsText(){
            StringBuilder sb=new StringBuilder();
            sb.AppendLine("THÔNG TIN MÁY - ObreLia Toolkit (https://obrelia.example) - "+DateTime.Now.ToString("dd/MM/yyyy HH:mm"));
            string cur=null;
            foreach(InfoRow r in rows){
                // A header is written each time the group changes between consecutive rows. Rows
                // in groups A, A, B give [A] with two lines, a blank line, then [B]; a group split
                // by another group would get its header twice.
                if(r.Group!=cur){ cur=r.Group; sb.AppendLine(); sb.AppendLine("["+cur+"]"); }
                sb.AppendLine(r.Key+": "+r.Value);
            }
            return sb.ToString();
        }

        private async void LoadInfo(){
            if(busy) return; busy=true; bRefresh.Enabled=false;
            status.Text="Đang đọc thông tin máy (vài giây)...";
            // Collection runs on a pool thread, while the code after the await touches controls
            // and relies on resuming on the UI thread.
            rows=await System.Threading.Tasks.Task.Run(delegate{return SysInfo.Collect();});
            list.BeginUpdate(); list.Items.Clear(); list.Groups.Clear();
            Dictionary<string,ListViewGroup> groups=new Dictionary<string,ListViewGroup>();
            foreach(InfoRow ir in rows){
                ListViewGroup g;
                // One ListView group is made per distinct group name, in order of first
                // appearance.
                if(!groups.TryGetValue(ir.Group,out g)){ g=new ListViewGroup(ir.Group,ir.Group); groups[ir.Group]=g; list.Groups.Add(g); }
                ListViewItem it=new ListViewItem(new string[]{ir.Key,ir.Value});
                it.Group=g;
                // Values containing the warning mark or the failure or warning words are shown in
                // the warning color.
                if(ir.Value.Contains("⚠")||ir.Value.Contains("HỎNG")||ir.Value.Contains("CẢNH BÁO")) it.ForeColor=Theme.Bad;
                list.Items.Add(it);
            }
            list.EndUpdate();
            status.Text="Cập nhật lúc "+DateTime.Now.ToString("HH:mm:ss");
            busy=false; bRefresh.Enabled=true;
        }
    }
}
