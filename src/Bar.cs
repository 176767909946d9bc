using System;
using System.Drawing;
using System.Windows.Forms;

namespace NordeVan
{
    /// <summary>
    /// The progress bar: Value 0 to 100 fills it in gold; -1 means busy, and a gold block slides
    /// across while MainForm's timer repaints it.
    /// </summary>
    internal class Bar : Control
    {
        public int Value;

        public Bar()
        {
            DoubleBuffered = true;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(Palette.Raised);
            Rectangle fill;
            if (Value < 0)
            {
                // A quarter-wide block crosses from off the left edge to off the right edge every
                // two seconds.
                int block = Width / 4;
                long t = (Environment.TickCount & int.MaxValue) % 2000;
                fill = new Rectangle((int)(t * (Width + block) / 2000) - block, 0, block, Height);
            }
            else fill = new Rectangle(0, 0, Width * Value / 100, Height);
            using (SolidBrush b = new SolidBrush(Palette.Gold))
                e.Graphics.FillRectangle(b, fill);
        }
    }
}
