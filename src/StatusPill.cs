/*
 * Custom-painted rounded label. Set stores the text and fill color and requests a repaint, and
 * OnPaint draws a pill filled with that color with the text centered in white.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace MiroRia {
    // Viên trạng thái bo tròn, chữ trắng trên nền màu.
    public class StatusPill : Control {
        private Color fill=Color.Gray;
        public StatusPill(){
            SetStyle(ControlStyles.UserPaint|ControlStyles.OptimizedDoubleBuffer|ControlStyles.ResizeRedraw|ControlStyles.AllPaintingInWmPaint|ControlStyles.SupportsTransparentBackColor,true);
            BackColor=Color.White; Cursor=Cursors.Hand; Font=new Font("Segoe UI Semibold",9.5f);
        }
        /// <summary>
        /// Invalidate is needed because the fill color is a plain field, so changing it would not
        /// otherwise trigger a repaint.
        /// </summary>
        public void Set(string text,Color c){ Text=text; fill=c; Invalidate(); }
        /// <summary>
        /// Using Height/2 as the corner radius makes both ends semicircles, and clearing to
        /// BackColor first paints the corners outside the path. The text is drawn on a single line,
        /// cut with an ellipsis when too long, and an &amp; is shown literally.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e){
            Graphics g=e.Graphics; g.SmoothingMode=SmoothingMode.AntiAlias; g.Clear(BackColor);
            using(GraphicsPath p=Theme.Round(new Rectangle(0,0,Width-1,Height-1),Height/2))
            using(SolidBrush b=new SolidBrush(fill)) g.FillPath(b,p);
            TextRenderer.DrawText(g,Text,Font,ClientRectangle,Color.White,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter|TextFormatFlags.EndEllipsis|TextFormatFlags.SingleLine|TextFormatFlags.NoPrefix);
        }
    }
}
