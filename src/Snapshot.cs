/*
 * Holds one saved view as plain read-write properties: the viewed region's left, right, top and
 * bottom bounds, a zoom factor, pixel width and height, an iteration limit, and a preview image.
 * No property checks its value or relates it to the others, so callers must keep bounds and size
 * consistent themselves.
 */
using System.Windows.Media.Imaging;

namespace MandelBrowser
{
    class Snapshot
    {
        private double m_left;
        private double m_right;
        private double m_top;
        private double m_bottom;
        private double m_zoom;
        private double m_width;
        private double m_height;
        /// <summary>
        /// Unsigned 64-bit, the same type the native renderers in DLLBrot take as their iteration
        /// limit.
        /// </summary>
        private ulong m_iters;
        private BitmapSource m_preview;

        public double Left
        {
            get { return m_left; }
            set { m_left = value; }
        }

        public double Right
        {
            get { return m_right; }
            set { m_right = value; }
        }

        public double Top
        {
            get { return m_top; }
            set { m_top = value; }
        }

        public double Bottom
        {
            get { return m_bottom; }
            set { m_bottom = value; }
        }

        public double Zoom
        {
            get { return m_zoom; }
            set { m_zoom = value; }
        }

        public double Width
        {
            get { return m_width; }
            set { m_width = value; }
        }

        public double Height
        {
            get { return m_height; }
            set { m_height = value; }
        }

        public ulong Iters
        {
            get { return m_iters; }
            set { m_iters = value; }
        }

        public BitmapSource Preview
        {
            get { return m_preview; }
            set { m_preview = value; }
        }
    }
}
