/*
 * Shows the app settings as a two-column table of labelled inputs inside a card, and writes them
 * back to the shared AppConfig only when Save is clicked. The constructor copies the current
 * config values into the controls, and AddRow appends each caption and control as a new table row.
 * Save validates the input, copies the control values into that same config object and persists
 * it. Reset only refills controls from a fresh default config and leaves saving to the user.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace MiroRia {
    // Trang Cài đặt.
    public class SettingsPage : UserControl, IPage {
        /// <summary>
        /// This is the shared config instance; Save changes it in place before persisting it.
        /// </summary>
        private readonly AppConfig cfg;
        private readonly TextBox tUrl,tDir,tTech,tPhone;
        private readonly CheckBox cKeep;
        private readonly RadioButton rLatest,rFixed;
        private readonly Label saved;

        public bool IsBusy{get{return false;}}      // đổi trang được ngay
        public void OnShown(){}

        public SettingsPage(AppConfig cfg){
            this.cfg=cfg;
            TableLayoutPanel t=new TableLayoutPanel();
            t.Dock=DockStyle.Top; t.AutoSize=true; t.ColumnCount=2;
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,Theme.S(230)));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));

            // Ô địa chỉ danh sách không được đưa lên bảng.
            tUrl=new TextBox(); tUrl.Text=cfg.CatalogUrl; tUrl.Dock=DockStyle.Fill;

            Panel dirRow=new Panel();
            dirRow.Dock=DockStyle.Fill; dirRow.Height=Theme.S(28);
            tDir=new TextBox(); tDir.Dock=DockStyle.Fill; tDir.Text=cfg.DownloadDir;
            Button bBrowse=Theme.Btn("Chọn...",false); bBrowse.Dock=DockStyle.Right; bBrowse.Margin=new Padding(0);
            dirRow.Controls.Add(tDir); dirRow.Controls.Add(bBrowse);
            AddRow(t,"Thư mục lưu bộ cài",dirRow,null);

            cKeep=new CheckBox(); cKeep.AutoSize=true; cKeep.Text="Giữ lại bộ cài sau khi cài xong (khỏi tải lại)"; cKeep.Checked=cfg.KeepInstallers;
            AddRow(t,"Bộ cài đã tải",cKeep,null);

            FlowLayoutPanel verBox=new FlowLayoutPanel(); verBox.AutoSize=true;
            rLatest=new RadioButton(); rLatest.AutoSize=true; rLatest.Text="Mới nhất";
            rFixed=new RadioButton(); rFixed.AutoSize=true; rFixed.Text="Cố định (đã kiểm, ổn định)";
            // Any value other than "fixed", including null, selects the latest option.
            if(cfg.DefaultVersion=="fixed") rFixed.Checked=true; else rLatest.Checked=true;
            verBox.Controls.Add(rLatest); verBox.Controls.Add(rFixed);
            AddRow(t,"Bản chọn sẵn khi mở app",verBox,null);

            // A null name shows as an empty box; Save stores the trimmed text, so an empty box is
            // saved as an empty string.
            tTech=new TextBox(); tTech.Width=Theme.S(320); tTech.Text=cfg.TechName??"";
            AddRow(t,"Tên kỹ thuật",tTech,null);
            tPhone=new TextBox(); tPhone.Width=Theme.S(320); tPhone.Text=cfg.TechPhone??"";
            AddRow(t,"SĐT / Zalo kỹ thuật",tPhone,"Ghi vào tin nhắn khi bấm Nhắn Zalo tư vấn bản quyền. Khách mua, anh chị có hoa hồng.");

            FlowLayoutPanel btnRow=new FlowLayoutPanel(); btnRow.AutoSize=true;
            btnRow.Margin=new Padding(0,Theme.S(14),0,0);
            Button bSave=Theme.Btn("Lưu cài đặt",true);
            Button bReset=Theme.Btn("Khôi phục mặc định",false);
            Button bData=Theme.Btn("Mở thư mục dữ liệu & nhật ký",false);
            saved=Theme.ToolLabel("");
            btnRow.Controls.AddRange(new Control[]{bSave,bReset,bData,saved});
            // An empty label fills column 0 so the button row lines up under the inputs, and
            // RowCount is advanced by hand the same way AddRow does it.
            t.Controls.Add(new Label(),0,t.RowCount); t.Controls.Add(btnRow,1,t.RowCount); t.RowCount++;

            // bọc trong card
            CardPanel card=new CardPanel();
            card.Dock=DockStyle.Top; card.Padding=new Padding(Theme.S(22),Theme.S(12),Theme.S(22),Theme.S(18));
            t.BackColor=Theme.Card; t.Dock=DockStyle.Top;
            card.Controls.Add(t);
            // The card's height follows the table's preferred height at a 900-unit width, plus
            // room for the card's vertical padding; the SizeChanged handler keeps the two in step
            // when the auto-sized table grows or shrinks.
            card.Height=t.GetPreferredSize(new Size(Theme.S(900),0)).Height+Theme.S(34);
            t.SizeChanged+=delegate{ card.Height=t.Height+Theme.S(34); };
            Controls.Add(card);

            bBrowse.Click+=delegate{
                using(FolderBrowserDialog d=new FolderBrowserDialog()){ if(d.ShowDialog(this)==DialogResult.OK) tDir.Text=d.SelectedPath; }
            };
            bSave.Click+=delegate{ Save(); };
            bReset.Click+=delegate{
                AppConfig def=AppConfig.Defaults();
                tUrl.Text=def.CatalogUrl; tDir.Text=def.DownloadDir; cKeep.Checked=def.KeepInstallers; rLatest.Checked=true;
                saved.Text="Đã điền giá trị mặc định, bấm Lưu để áp dụng.";
            };
            // Creating the folder first means Explorer always opens a path that exists; the quotes
            // keep a path containing spaces as one argument.
            bData.Click+=delegate{ Directory.CreateDirectory(AppConfig.DataDir); Process.Start("explorer.exe","\""+AppConfig.DataDir+"\""); };
        }

        /// <summary>
        /// Appends one row at the current RowCount, with the caption in column 0 and the control in
        /// column 1, then advances RowCount so the next call lands below it. When help text is
        /// given, the control is docked to the top of a 52-unit panel and the help line sits under
        /// it in muted color.
        /// </summary>
        private static void AddRow(TableLayoutPanel t,string label,Control c,string help){
            Label l=new Label();
            l.Text=label; l.AutoSize=true; l.Margin=new Padding(0,Theme.S(10),Theme.S(8),0);
            l.Font=new Font("Segoe UI Semibold",9.75f);
            c.Margin=new Padding(0,Theme.S(6),0,0);
            t.Controls.Add(l,0,t.RowCount);
            if(help==null){ t.Controls.Add(c,1,t.RowCount); }
            else {
                Panel cellP=new Panel(); cellP.Dock=DockStyle.Fill; cellP.Height=Theme.S(52); cellP.Margin=new Padding(0);
                Label h=new Label(); h.Text=help; h.Dock=DockStyle.Bottom; h.Height=Theme.S(22); h.ForeColor=Theme.Muted;
                c.Dock=DockStyle.Top;
                cellP.Controls.Add(h); cellP.Controls.Add(c);
                t.Controls.Add(cellP,1,t.RowCount);
            }
            t.RowCount++;
        }

        private void Save(){
            string u=tUrl.Text.Trim();
            // Only absolute http or https URIs pass; anything else shows a message and returns
            // before any config field changes, so a bad address saves nothing at all.
            Uri uri; if(!Uri.TryCreate(u,UriKind.Absolute,out uri) || (uri.Scheme!="https" && uri.Scheme!="http")){
                MessageBox.Show(this,"Địa chỉ danh sách phải là link http(s).","ObreLia Toolkit"); return;
            }
            cfg.CatalogUrl=u;
            // A blank or whitespace-only folder falls back to the default download folder instead
            // of being stored empty.
            cfg.DownloadDir=tDir.Text.Trim().Length>0?tDir.Text.Trim():AppConfig.Defaults().DownloadDir;
            cfg.KeepInstallers=cKeep.Checked; cfg.DefaultVersion=rFixed.Checked?"fixed":"latest";
            cfg.TechName=tTech.Text.Trim(); cfg.TechPhone=tPhone.Text.Trim();
            // A failing save is reported in the status label instead of throwing, and the
            // in-memory config keeps the new values either way.
            try { cfg.Save(); saved.Text="Đã lưu lúc "+DateTime.Now.ToString("HH:mm:ss")+"."; }
            catch(Exception ex){ saved.Text="Lỗi lưu: "+ex.Message; }
        }
    }
}
