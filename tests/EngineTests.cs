using System;
using Xunit;

namespace MandelBrowser.Tests
{
    public class EngineTests
    {
        const int Unwritten = 0x123456;
        const ulong MaxIter = 100;

        // Parsed from its name as the window does with the engine box's choice.
        static Mandelbrot.RenderType Engine(string name)
        {
            return (Mandelbrot.RenderType)Enum.Parse(typeof(Mandelbrot.RenderType), name);
        }

        static unsafe int[] Render(Mandelbrot m, Mandelbrot.RenderType type, int w, int h)
        {
            int[] pixels = new int[w * h];
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = Unwritten;
            fixed (int* p = pixels)
                m.Render(w, h, (IntPtr)p, w * 4, MaxIter, type);
            return pixels;
        }

        // The colour the CSharp engine gives the plane point (x, y): its pixel (0, 0) lies at (Left, Bottom).
        static int CSharpColour(double x, double y)
        {
            Mandelbrot m = new Mandelbrot() { Left = x, Bottom = y };
            return Render(m, Mandelbrot.RenderType.CSharp, 1, 1)[0];
        }

        [Theory]
        [InlineData("CSharp")]
        [InlineData("CSharpParallel")]
        [InlineData("CSharp2")]
        [InlineData("CSharpPrecise")]
        [InlineData("CSharpPrePar")]
        [InlineData("CSharpFixed4")]
        [InlineData("CSharpFixed8")]
        [InlineData("CSharpSmooth")]
        public void CSharpEnginesPaintTheSetBlackAndEscapesInTheirCountsColour(string name)
        {
            Mandelbrot.RenderType type = Engine(name);
            // Pixel (0, 0) is c = -0.5, inside; pixel (1, 0) is c = 1, whose |z| passes 2 at the third test.
            Mandelbrot m = new Mandelbrot() { Left = -0.5, Right = 2.5, Bottom = 0, Top = 1 };
            int[] pixels = Render(m, type, 2, 1);
            Assert.Equal(0, pixels[0]);
            if (type != Mandelbrot.RenderType.CSharpSmooth)
                Assert.Equal(new Palette()[3], pixels[1]);
            else
                Assert.NotEqual(0, pixels[1]);
        }

        [Fact]
        public void BinaryEngineColoursByTheQuadrantOfTheEscapedZ()
        {
            // c = 0.5+1.5i escapes at z = -1.5+3i (second quadrant, black); c = 1 at z = 5 (white).
            Mandelbrot m = new Mandelbrot() { Left = 0.5, Bottom = 1.5 };
            Assert.Equal(0, Render(m, Mandelbrot.RenderType.CSharpBinary, 1, 1)[0]);
            m.Left = 1;
            m.Bottom = 0;
            Assert.Equal(0xFFFFFF, Render(m, Mandelbrot.RenderType.CSharpBinary, 1, 1)[0]);
        }

        // An odd width, as the window's square image has half the time.
        [Theory]
        [InlineData("CSharpParallel")]
        [InlineData("CSharp2")]
        public void DoubleEnginesAgreeWithCSharpOnEveryPixel(string name)
        {
            Mandelbrot.RenderType type = Engine(name);
            Mandelbrot m = new Mandelbrot();
            Assert.Equal(Render(m, Mandelbrot.RenderType.CSharp, 61, 47), Render(m, type, 61, 47));
        }

        [Theory]
        [InlineData("CSharpPrecise")]
        [InlineData("CSharpPrePar")]
        [InlineData("CSharpFixed4")]
        [InlineData("CSharpSmooth")]
        public void OtherEnginesAgreeWithCSharpOnInsideAndOutside(string name)
        {
            Mandelbrot.RenderType type = Engine(name);
            Mandelbrot m = new Mandelbrot();
            int[] expected = Render(m, Mandelbrot.RenderType.CSharp, 61, 47);
            int[] pixels = Render(m, type, 61, 47);
            for (int i = 0; i < pixels.Length; i++)
            {
                Assert.NotEqual(Unwritten, pixels[i]);
                Assert.Equal(expected[i] == 0, pixels[i] == 0);
            }
        }

        [Theory]
        [InlineData("Cpp")]
        [InlineData("Cpp2")]
        [InlineData("OpenMP")]
        [InlineData("SSE")]
        [InlineData("SSEDbl")]
        [InlineData("CUDA")]
        [InlineData("NULL")]
        public void NativeEnginesGiveTheCountsOfTheCSharpEngine(string name)
        {
            Mandelbrot.RenderType type = Engine(name);
            const int w = 61, h = 47;
            Mandelbrot m = new Mandelbrot();
            int[] pixels = Render(m, type, w, h);
            int differing = 0;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    // The native engines put the view's corners on the centres of the corner pixels.
                    double px = m.Left + (m.Right - m.Left) / (w - 1) * x;
                    double py = m.Bottom + (m.Top - m.Bottom) / (h - 1) * y;
                    if (type == Mandelbrot.RenderType.SSE)
                    {
                        px = (float)px;
                        py = (float)py;
                    }
                    int expected = type == Mandelbrot.RenderType.NULL ? 0 : CSharpColour(px, py);
                    if (pixels[x + y * w] != expected)
                        differing++;
                }
            }
            // Iterating in floats, SSE may count differently where the rounding adds up.
            Assert.InRange(differing, 0, type == Mandelbrot.RenderType.SSE ? w * h / 20 : 0);
        }

        [Fact]
        public void SSEDblParallelDrawsEveryRowInTheCSharpYSteps()
        {
            // 47 rows: four bands of 10 and 7 rows more.
            const int w = 61, h = 47;
            Mandelbrot m = new Mandelbrot();
            int[] pixels = Render(m, Mandelbrot.RenderType.SSEDblParallel, w, h);
            double step = (m.Top - m.Bottom) / h;
            for (int y = 0; y < h; y++)
            {
                // Each band of ten rows runs from its first row's y to its last's.
                double first = m.Bottom + step * (y - y % 10), last = m.Bottom + step * (y - y % 10 + 9);
                double py = first + (last - first) / 9 * (y % 10);
                for (int x = 0; x < w; x++)
                    Assert.Equal(CSharpColour(m.Left + (m.Right - m.Left) / (w - 1) * x, py), pixels[x + y * w]);
            }
        }
    }
}
