/*
 * Tests that Mandelbrot navigation moves the default view (x from -2 to 1, y from -1.5 to 1.5,
 * zoom 1) to exact bounds, with arguments given as fractions of the view. A small JuliaSet render
 * checks its colours.
 */
using System;
using Xunit;

namespace MandelBrowser.Tests
{
    public class ViewTests
    {
        static void AssertView(Mandelbrot m, double left, double right, double bottom, double top, double zoom)
        {
            Assert.Equal(left, m.Left, 12);
            Assert.Equal(right, m.Right, 12);
            Assert.Equal(bottom, m.Bottom, 12);
            Assert.Equal(top, m.Top, 12);
            Assert.Equal(zoom, m.Zoom, 12);
        }

        [Fact]
        public void WheelScaleAtKeepsThePointUnderTheCursor()
        {
            Mandelbrot m = new Mandelbrot();
            // The width 3 halves to 1.5, and left = -1.25 - 0.25 × 1.5 = -1.625.
            m.ScaleAt(0.5, 0.5, 0.25, 0.75);
            // The cursor's plane point (-1.25, 0.75) stays at 0.25 across and 0.75 up.
            AssertView(m, -1.625, -0.125, -0.375, 1.125, 2);
        }

        [Fact]
        public void PanTranslatesByFractionsOfTheView()
        {
            Mandelbrot m = new Mandelbrot();
            // The view moves against the signs: left = -2 - 0.1 × 3 and bottom = -1.5 + 0.2 × 3.
            m.Translate(0.1, -0.2);
            AssertView(m, -2.3, 0.7, -0.9, 2.1, 1);
        }

        [Fact]
        public void ZoomToBoxTakesTheBox()
        {
            Mandelbrot m = new Mandelbrot();
            // Left = -2 + 0.25 × 3 = -1.25 and right = -2 + 0.75 × 3 = 0.25. The width halves, so
            // the zoom doubles.
            m.ZoomToBox(0.25, 0.5, 0.75, 1.0);
            AssertView(m, -1.25, 0.25, 0, 1.5, 2);
        }

        [Fact]
        public void ResetRestoresTheFirstView()
        {
            Mandelbrot m = new Mandelbrot();
            m.ScaleAt(0.5, 0.5, 0.1, 0.9);
            m.Translate(0.3, 0.3);
            m.Reset();
            AssertView(m, -2, 1, -1.5, 1.5, 1);
        }

        [Fact]
        public unsafe void JuliaPreviewPaintsTheSetWhiteAndEscapesBlue()
        {
            // For the constant 0 the Julia set is the unit disc; the preview spans -2..2.
            int[] pixels = new int[16];
            fixed (int* p = pixels)
                new JuliaSet().Render(4, 4, 0, 0, (IntPtr)p, 16, 50);
            // Pixels are indexed x + y × 4; pixel (2, 2) lies at the centre, inside the disc,
            // while corner pixels escape.
            Assert.Equal(0xFFFFFF, pixels[2 + 2 * 4]);
            Assert.Equal(0xFF, pixels[0]);
            Assert.Equal(0xFF, pixels[3 + 1 * 4]);
        }
    }
}
