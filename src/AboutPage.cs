/*
 * Builds a static About screen: one card docked at the top, holding the logo, a multi-line
 * description with the running version, a spacer, and a one-line contact note. Clicking the
 * website part of that note opens the app's site. The page never reports busy and does nothing
 * when shown, so navigation can leave it at any time.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MiroRia {
    public class AboutPage : UserControl, IPage {
        public bool IsBusy{get{return false;}}      // đổi trang được ngay
        public void OnShown(){}
        public AboutPage(){
            CardPanel card=new CardPanel();
            // The card height is fixed, so the children's heights (90 logo, 16 spacer, 250 text
            // and 30 link before scaling, 386 in all) plus the 22 and 18 vertical padding must fit
            // inside 440.
            card.Dock=DockStyle.Top; card.Height=Theme.S(440); card.Padding=new Padding(Theme.S(28),Theme.S(22),Theme.S(28),Theme.S(18));
            PictureBox logo=new PictureBox(); logo.Dock=DockStyle.Top; logo.Height=Theme.S(90);
            logo.SizeMode=PictureBoxSizeMode.Zoom; logo.BackColor=Theme.Card; logo.Image=Theme.LoadImage("logo_header.png");
            Label info=new Label();
            info.Dock=DockStyle.Top; info.AutoSize=false; info.Height=Theme.S(250); info.BackColor=Theme.Card;
            info.ForeColor=Theme.Text; info.Font=new Font("Segoe UI",10.5f);
            info.Text="ObreLia Toolkit - phiên bản "+Program.Version+"\r\n"+
                "Bộ công cụ cho kỹ thuật viên và người dùng, do ObreLia (obrelia.example) phát triển.\r\n\r\n"+
                "•  Cài phần mềm hàng loạt, im lặng; mỗi phần mềm chọn được bản Mới nhất hoặc Cố định.\r\n"+
                "•  Bộ cài trong danh sách chính được kiểm chữ ký số của hãng; bản cố định kiểm thêm mã SHA-256.\r\n"+
                "•  Sao lưu và khôi phục driver, tích chọn từng driver; báo thiết bị đang thiếu driver.\r\n"+
                "•  Xem nhanh cấu hình, sức khỏe ổ cứng, độ chai pin, bản quyền Windows.";
            LinkLabel promo=new LinkLabel();
            promo.Dock=DockStyle.Top; promo.Height=Theme.S(30); promo.BackColor=Theme.Card;
            promo.Font=new Font("Segoe UI",10.5f);
            promo.Text="Cần phần mềm hay hỗ trợ cài đặt cho khách? Zalo 0123.456.789 - obrelia.example";
            // Only the website substring is clickable: the link area starts at that substring's
            // index in the text and spans its length.
            promo.LinkArea=new LinkArea(promo.Text.IndexOf("obrelia.example"),"obrelia.example".Length);
            promo.LinkColor=Theme.Primary;
            promo.LinkClicked+=delegate{ MainForm.OpenUrl(AppInfo.Website); };
            Label pad=new Label(); pad.Dock=DockStyle.Top; pad.Height=Theme.S(16); pad.BackColor=Theme.Card;
            // Top-docked controls are laid out starting from the last one added, so adding them in
            // reverse puts the logo on top, then the spacer, the description and the link.
            card.Controls.Add(promo); card.Controls.Add(info); card.Controls.Add(pad); card.Controls.Add(logo);
            Controls.Add(card);
        }
    }
}
