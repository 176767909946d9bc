using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace NordeVan
{
    /// <summary>
    /// The band across the top of the window, with the title. The language link and the server
    /// status sit on it with transparent backgrounds.
    /// </summary>
    internal class Header : Panel
    {
        public Header()
        {
            DoubleBuffered = true;
        }

        // The band is painted as background, because that is what transparent children show
        // behind themselves.
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            using (LinearGradientBrush b = new LinearGradientBrush(ClientRectangle, Palette.Panel, Palette.Bg, LinearGradientMode.Vertical))
                e.Graphics.FillRectangle(b, ClientRectangle);
            using (Pen p = new Pen(Palette.GoldDim))
                e.Graphics.DrawLine(p, 0, Height - 1, Width, Height - 1);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // The header is laid out 120 units high, so its height gives MainForm's DPI scale.
            float k = Height / 120f;
            using (Font f = new Font("Segoe UI Semibold", 26f))
                TextRenderer.DrawText(e.Graphics, Strings.T("title"), f, new Point((int)(24 * k), (int)(30 * k)), Palette.Gold);
        }
    }
}
