/*
 * Paints its Image stretched over the whole client area, double-buffered and redrawn on resize;
 * setting Image triggers a repaint.
 */
using System.Drawing;
using System.Windows.Forms;

namespace QualeTor
{
    /// <summary>Control nhỏ nhất vẽ Image phủ kín vùng của nó.</summary>
    class ImageBox : Control
    {
        Image image;

        public ImageBox() { SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true); }

        /// <summary>
        /// The control never disposes an image it is given, so whoever replaces it must dispose the
        /// old one, as DrawChart does.
        /// </summary>
        public Image Image { get { return image; } set { image = value; Invalidate(); } }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (image != null) e.Graphics.DrawImage(image, ClientRectangle);
        }
    }
}
