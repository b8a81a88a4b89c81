// Mandelbrot set computer
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace MandelBrowser
{
  internal class Mandelbrot
  {
    private double left;
    private double right;
    private double top;
    private double bottom;
    private double zoom;

    public double Left { get { return left; } set { left = value; } }
    public double Right { get { return right; } set { right = value; } }
    public double Top { get { return top; } set { top = value; } }
    public double Bottom { get { return bottom; } set { bottom = value; } }
    public double Zoom { get { return zoom; } set { zoom = value; } }

    // Reset the current mapping of complex plane onto window to initial values
    // NOTE - width is 3, height is 3
    public void Reset()
    {
      Left = -2.0;
      Right = 1.0;
      Top = +1.5;
      Bottom = -1.5;
      Zoom = 1;
    }

    public enum RenderType
    {
      CSharpParallel,
      CSharp,
      CSharp2,
      CSharpSmooth,
      CSharpPrecise,
      CSharpPrePar,
      CSharpBinary,
      CSharpFixed4,
      CSharpFixed8,
      Cpp,
      Cpp2,
      OpenMP,
      SSE,
      SSEDbl,
      SSEDblParallel,
      NULL,
      CUDA
    }

    private delegate void RenderFunc(double x1, double y1, double x2, double y2, int w, int h, ulong iter, ulong[] image);

    private Palette palette = null;

    // Constructor - initialise everything to use the initial window size
    public Mandelbrot()
    {
      Reset();
      palette = new Palette();
    }

    // Scales a range given a point to scale at, a ratio between 0 and 1 where that scaling point is, and a scaling ratio
    private void Scale(ref double a, ref double b, double ratio, double scale)
    {
      // Find original width
      double width = b - a;
      // Find where the scaling point will become the new origin
      // Times the width by a ratio, find that much smaller portion of the range
      double newpoint = ratio * width;

      // Scale the new point by the scaling factor
      newpoint *= scale;

      // Find your new range so that the point is at the right proportion
      // NewA + Ratio * NewWidth = Point => NewA = Point - Ratio * NewWidth
      a = a + ratio * width - newpoint;
      // NewB = NewA + NewWidth
      b = a + width * scale;
    }

    // Translates an image
    public void Translate(double dx, double dy)
    {
      // dx and dy are fractions of the window size, not plane units. Example: dx = 0.1 on a width
      // of 3 moves both edges by -0.3. Subtracting means a positive drag shows the region to the
      // left.
      dx = (Right - Left) * dx;
      Left -= dx;
      Right -= dx;

      dy = (Top - Bottom) * dy;
      Top -= dy;
      Bottom -= dy;
    }

    // Computes and sets the mapping which extends the window from the same centre
    public void ScaleAt(double xScale, double yScale, double xRatio, double yRatio)
    {
      // Zoom follows only the horizontal scale; a scale below 1 narrows the window and so raises
      // Zoom.
      Zoom /= xScale;

      double tmpLeft = Left, tmpRight = Right;

      // Adjust X-coordinates of window
      Scale(ref tmpLeft, ref tmpRight, xRatio, xScale);

      Left = tmpLeft;
      Right = tmpRight;

      // Y runs from Bottom up to Top, so Bottom plays the role of a and yRatio is measured from
      // the bottom edge.
      tmpLeft = Bottom;
      tmpRight = Top;

      // Adjust Y-coordinates of window
      Scale(ref tmpLeft, ref tmpRight, yRatio, yScale);

      Bottom = tmpLeft;
      Top = tmpRight;
    }

    // Zooms the current mapping to a new box. Assumes the new box has top left box (x1, y1), bottom right (x2, y2),
    // in which 0 <= x1 < x2 <= 1, same for y!
    public void ZoomToBox(double x1, double y1, double x2, double y2)
    {
      // Get dimensions of new box relative to the current window - since coords should be between 0 and 1
      double newBoxWidth = (x2 - x1);
      double newBoxHeight = (y2 - y1);

      Trace.Assert(newBoxWidth > 0);
      Trace.Assert(newBoxHeight > 0);

      // New zoom overall
      Zoom *= 1.0 / Math.Min(newBoxWidth, newBoxHeight);

      // Get the width of the current Left-Right interval
      double curRightLeftWidth = Right - Left;
      double curTopBottomWidth = Top - Bottom;

      Trace.Assert(curRightLeftWidth > 0);
      Trace.Assert(curTopBottomWidth > 0);

      // Scale the new box's x coords to be the right proportion of this width (and the same for its y coords)
      x1 = Left + x1 * curRightLeftWidth;
      x2 = Left + x2 * curRightLeftWidth;
      y1 = Bottom + y1 * curTopBottomWidth;
      y2 = Bottom + y2 * curTopBottomWidth;

      // The new window takes the box exactly, so a box with another aspect than the window
      // stretches the image.
      Left = x1;
      Right = x2;
      Bottom = y1;
      Top = y2;
    }

    private ulong CountDouble(DoubleDouble cx, DoubleDouble cy, ulong maxiter)
    {
      // c starts at 1 and is checked with pre-increment, so the loop runs at most maxiter-1 times
      // and an escape on the first test returns 1.
      ulong c = 1;
      bool bailout = false;

      DoubleDouble x = new DoubleDouble(cx);
      DoubleDouble y = new DoubleDouble(cy);

      DoubleDouble xx = null;
      DoubleDouble yy = null;
      DoubleDouble xy = null;
      do
      {
        xx = DoubleDouble.Square(x);
        yy = DoubleDouble.Square(y);
        xy = x * y;

        bailout = (xx + yy).Double() > 4.0;

        x = xx - yy + cx;
        y = 2 * xy + cy;
      } while (!bailout && ++c < maxiter);

      // 0 marks a point that never escaped within maxiter; callers colour it from palette entry 0.
      return c < maxiter ? c : 0;
    }

    private ulong CountZ(double cx, double cy, ulong maxiter, out double zx, out double zy)
    {
      ulong c = 1;
      double x = cx, y = cy;
      double xx, yy, xy;
      bool bailout = false;

      // Loop until bail out or maximum iterations reached
      do
      {
        xx = x * x;
        yy = y * y;
        xy = x * y;

        // Saves z before the update, so on bailout zx, zy hold the first value with |z| > 2 rather
        // than the next one.
        zx = x;
        zy = y;

        // Exit condition: Move out of the set if it won't come back
        bailout = xx + yy > 4.0;

        x = xx - yy + cx;
        y = 2.0 * xy + cy;

        // Max iteration count stops us from running forever when things don't go too well
      } while (!bailout && ++c < maxiter);

      return c < maxiter ? c : 0;
    }

    private ulong Count(double cx, double cy, ulong maxiter)
    {
      ulong c = 1;

      double x = cx;
      double y = cy;
      double xx, yy, xy;
      bool bailout = false;

      do
      {
        xx = x * x;
        yy = y * y;
        xy = x * y;

        // Exit condition: Move out of the set if it won't come back
        bailout = xx + yy > 4.0;

        x = xx - yy + cx;
        y = 2.0 * xy + cy;
      } while (!bailout && ++c < maxiter);

      return c < maxiter ? c : 0;
    }

    private ulong CountFixed(FixedPoint cx, FixedPoint cy, ulong maxiter)
    {
      ulong c = 1;
      bool bailout = false;

      FixedPoint x = new FixedPoint(cx);
      FixedPoint y = new FixedPoint(cy);

      FixedPoint xx = new FixedPoint(cx.Length);
      FixedPoint yy = new FixedPoint(cy.Length);
      FixedPoint xy = new FixedPoint(cx.Length);

      do
      {
        xx = x * x;
        yy = y * y;
        xy = x * y;

        // The bailout threshold is compared as a whole-number FixedPoint value; 4 is |z|^2 for
        // radius 2.
        bailout = xx + yy > 4L;

        x = xx - yy + cx;
        // 2L keeps the doubling in FixedPoint arithmetic instead of converting through double.
        y = 2L*xy + cy;
      } while (!bailout && ++c < maxiter);

      return c < maxiter ? c : 0;
    }

    private ulong CountSmooth(double cx, double cy, ulong maxiter, out double alpha)
    {
      double zx, zy;
      // CountZ returns 0 for points that never escape, so the +1 makes those 1; they and an
      // escaped point that stopped at maxiter-1, which becomes maxiter, are caught by the test
      // below.
      ulong count = CountZ(cx, cy, maxiter, out zx, out zy) + 1;
      // Now do the alpha

      double zx2 = zx * zx;
      double zy2 = zy * zy;

      if (count == 1 || count >= maxiter)
      {
        alpha = 0.0;
        return 0;
      }
      else
      {
        // Undoes the +1 so an escaped point keeps the count CountZ gave it.
        count--;

        // Fractional escape estimate from |z| at the last tested iteration, where |z| > 2.
        // Example: |z| = 4 gives log(log 4)/log 2 = 0.47, so alpha = 0.53. The loop below folds
        // any whole part above 1 into count, so alpha leaves in [0, 1].
        alpha = 1 - Math.Log(Math.Log(Math.Sqrt(zx2 + zy2)))/Math.Log(2);
        while (alpha > 1.0)
        {
          count++;
          alpha -= 1.0;
        }
      }

      return count;
    }

    private void Count2(double cxa, double cya, double cxb, double cyb, ulong maxiter, out ulong counta, out ulong countb)
    {
      counta = 0;
      countb = 0;
      double xa = cxa; double ya = cya;
      double xxa, yya, xya;
      double xb = cxb; double yb = cyb;
      double xxb, yyb, xyb;

      bool stopa = false; bool stopb = false;
      bool stopBoth;

      do
      {
        // Compute x squared, y squared, and x times y
        xxa = xa * xa;
        yya = ya * ya;
        xya = xa * ya;

        // Set x and y to their new values
        xa = xxa - yya + cxa;
        ya = 2.0 * xya + cya;

        // Same again for b
        xxb = xb * xb;
        yyb = yb * yb;
        xyb = xb * yb;

        xb = xxb - yyb + cxb;
        yb = 2.0 * xyb + cyb;

        if (!stopa)
        {
          counta++;
          // The escape test uses the squares from before this step's update, matching Count, so
          // counta comes out equal to Count's result for the same point.
          stopa = xxa + yya > 4.0;
        }
        if (!stopb)
        {
          countb++;
          stopb = xxb + yyb > 4.0;
        }

        // Both points keep being iterated until each has escaped or hit maxiter, so the pair costs
        // as much as its slower point.
        stopBoth = stopa || (counta >= maxiter);
        stopBoth &= (stopb || (countb >= maxiter));
      } while (!stopBoth);

      // Points that reach maxiter are reported as 0, the same convention as Count.
      if (counta >= maxiter) counta = 0;
      if (countb >= maxiter) countb = 0;
    }

    private int ColorBinary(double real, double imag)
    {
      // Pixels are white where the final z is in the first or third quadrant and black otherwise;
      // zero on either axis counts as white.
      if (imag * real < 0)
        return 0;
      else
        return 0xffffff;
    }

    // Convert a count to an ARGB value
    private int Color(ulong count)
    {
      return palette[(int)count];
    }

    // Create a colour based on the count between 0 and 1 including the next count
    private int ColorSmooth(ulong count, double alpha)
    {
      // Clamped because the blend below only stays inside 0..255 per channel for alpha in [0, 1].
      if (alpha > 1.0) alpha = 1.0;
      if (alpha < 0.0) alpha = 0.0;      

      int c1 = palette[(int) count];
      // Reads count+1 from the palette as well, so the palette must accept an index one past the
      // largest count passed in.
      int c2 = palette[(int) (count + 1)];

      int c1r = ((c1 >> 16) & 0xff);
      int c1g = ((c1 >> 8) & 0xff);
      int c1b = ((c1 & 0xff));

      int c2r = ((c2 >> 16) & 0xff);
      int c2g = ((c2 >> 8) & 0xff);
      int c2b = ((c2 & 0xff));

      double invalpha = 1 - alpha;
      int rd = (int) (alpha*c2r + invalpha*c1r);
      int gd = (int) (alpha*c2g + invalpha*c1g);
      int bd = (int) (alpha*c2b + invalpha*c1b);

      return ((rd << 16) | (gd << 8) | bd);
    }

    private unsafe void RenderCSharp2(int w, int h, IntPtr buffer, int stride, ulong maxiter)
    {
      double re = Left;
      double dre;
      double im = Bottom;

      // Force the equation to fit the window
      dre = (Right - Left) / w;
      double dim = (Top - Bottom) / h;

      for (int im_start = 0; im_start < h; im_start++)
      {
        // Pixels go in pairs; with an odd width the last pair's second pixel is computed but not
        // written.
        for (int re_start = 0; re_start < w; re_start += 2)
        {
          ulong counta, countb;
          Count2(re + dre*re_start, im + dim*im_start, re + dre*(re_start + 1), im + dim*im_start, maxiter, out counta, out countb);

          // Map the count onto palette colour
          int colA = Color(counta);
          int colB = Color(countb);

          int* pixela = (int*)((byte*)buffer + stride*im_start + re_start*4);
          int* pixelb = (int*)((byte*)buffer + stride*im_start + re_start*4 + 4);

          *(pixela) = colA;
          if (re_start + 1 < w) *(pixelb) = colB;
        }
      }
    }

    private unsafe void RenderCSharpPrecise(int w, int h, IntPtr buffer, int stride, ulong maxiter)
    {
      DoubleDouble re = new DoubleDouble(Left);
      DoubleDouble dre = new DoubleDouble(Right - Left);
      DoubleDouble im = new DoubleDouble(Bottom);
      DoubleDouble dim = new DoubleDouble(Top - Bottom);

      dre /= w;
      dim /= h;

      for (int im_start = 0; im_start < h; im_start++)
      {
        for (int re_start = 0; re_start < w; re_start++)
        {
          // Get the number of iterations for this point
          ulong count = CountDouble(re + dre*re_start, im + dim*im_start, maxiter);

          // Map the count onto palette colour
          int colA = Color(count);

          // Get a pointer to this pixel
          int* pPixel = (int*)((byte*)buffer + stride*im_start + re_start*4);
          *(pPixel) = colA;
        }
      }
    }

    private unsafe void RenderCSharpFixed(int w, int h, IntPtr buffer, int stride, ulong maxiter, int len)
    {
      FixedPoint re = new FixedPoint(Left, len);
      FixedPoint dre = new FixedPoint(Right - Left, len);
      FixedPoint im = new FixedPoint(Bottom, len);
      FixedPoint dim = new FixedPoint(Top - Bottom, len);

      // The step is derived by multiplying with 1/w, so the per-pixel step carries the rounding of
      // that double.
      dre *= 1.0/w;
      dim *= 1.0/h;

      for (int im_start = 0; im_start < h; im_start++)
      {
        for (int re_start = 0; re_start < w; re_start++)
        {
          // Get the number of iterations for this point
          ulong count = CountFixed(re + dre*(long)re_start, im + dim*(long)im_start, maxiter);

          // Map the count onto palette colour
          int colA = Color(count);

          // Get a pointer to this pixel
          int* pPixel = (int*)((byte*)buffer + stride*im_start + re_start*4);
          *(pPixel) = colA;
        }
      }
    }

    private void RenderCSharpPreciseParallel(int w, int h, IntPtr buffer, int stride, ulong maxiter)
    {
      DoubleDouble re = new DoubleDouble(Left);
      DoubleDouble dre = new DoubleDouble(Right - Left);
      DoubleDouble im = new DoubleDouble(Bottom);
      DoubleDouble dim = new DoubleDouble(Top - Bottom);

      dre /= w;
      dim /= h;

      Parallel.For(0, w, i =>
        {
          for (int j = 0; j < h; j++)
          {
            // Get the number of iterations for this point
            ulong count = CountDouble(re + dre*i, im + dim*j, maxiter);

            unsafe
            {
              // Map the count onto palette colour
              int colA = Color(count);

              // Get a pointer to this pixel
              int* pPixel = (int*)((byte*)buffer + stride*j + i*4);
              *(pPixel) = colA;
            }
          }
        });
    }

    private unsafe void RenderCSharpSmooth(int w, int h, IntPtr buffer, int stride, ulong maxiter)
    {
      double re = Left;
      double dre;
      double im = Bottom;

      // Force the equation to fit the window
      dre = (Right - Left) / w;
      double dim = (Top - Bottom) / h;

      for (int re_start = 0; re_start < w; re_start++)
      {
        for (int im_start = 0; im_start < h; im_start++)
        {
          double alpha;
          ulong count = CountSmooth(re + dre*re_start, im + dim*im_start, maxiter, out alpha);

          // Map the count onto a consistent colour map
          int colA = ColorSmooth(count, alpha);

          int* pPixel = (int*)((byte*)buffer + stride*im_start + re_start*4);
          *(pPixel) = colA;
        }
      }
    }

    
    private unsafe void RenderCSharpBinary(int w, int h, IntPtr buffer, int stride, ulong maxiter)
    {
      double re = Left;
      double dre;
      double im = Bottom;

      // Force the equation to fit the window
      dre = (Right - Left) / w;
      double dim = (Top - Bottom) / h;

      for (int re_start = 0; re_start < w; re_start++)
      {
        for (int im_start = 0; im_start < h; im_start++)
        {
          // Get the number of iterations for this point
          double zx, zy;
          ulong count = CountZ(re + dre*re_start, im + dim*im_start, maxiter, out zx, out zy);

          // Map the count onto a consistent colour map
          int colA = ColorBinary(zx, zy);

          int* pPixel = (int*)((byte*)buffer + stride*im_start + re_start * 4);
          *(pPixel) = colA;
        }
      }
    }

    private unsafe void RenderCSharp(int w, int h, IntPtr buffer, int stride, ulong maxiter)
    {
      double re = Left;
      double dre;
      double im = Bottom;
      
      // Force the equation to fit the window
      dre = (Right - Left) / w;
      double dim = (Top - Bottom) / h;

      for (int re_start = 0; re_start < w; re_start++)
      {
        for (int im_start = 0; im_start < h; im_start++)
        {
          // Get the number of iterations for this point
          ulong count = Count(re + dre*re_start, im + dim*im_start, maxiter);

          // Map the count onto a consistent colour map
          int colA = Color(count);

          int* pPixel = (int*)((byte*)buffer + stride*im_start + re_start*4);
          *(pPixel) = colA;
        }
      }
    }

    private void RenderCSharpParallel(int w, int h, IntPtr buffer, int stride, ulong maxiter)
    {
      double re = Left;
      double im = Bottom;
      double x = (Right - Left)/w;
      double y = (Top - Bottom)/h;

      // Each task owns one column i and writes only that column's pixels, so no locking is needed
      // on the buffer.
      Parallel.For(0, w, i =>
                         {
                           for (int j = 0; j < h; j++)
                           {
                             // Get the number of iterations for this point
                             ulong count = Count(re + x*i, im + y*j, maxiter);

                             unsafe
                             {
                               // Map the count onto a consistent colour map
                               int colA = Color(count);

                               int* pPixel = (int*)((byte*)buffer + stride*j + i*4);
                               *(pPixel) = colA;
                             }
                           }
                         });
    }
    
    private unsafe void RenderGeneric(int w, int h, IntPtr buffer, int stride, ulong maxiter, RenderFunc func)
    {
      // Counts are stored row-major, index x + y*w, which is the layout the native engines must
      // fill.
      ulong[] image = new ulong[w*h];
      func(Left, Bottom, Right, Top, w, h, maxiter, image);

      for (int im_start = 0; im_start < h; im_start++)
      {
        for (int re_start = 0; re_start < w; re_start++)
        {
          // Get the number of iterations for this point
          ulong count = image[re_start+im_start*w];

          // The native engines are not assumed to map escaped-never points to 0 the way Count
          // does, so any count at or above maxiter is painted as colour 0 here.
          int c = count >= maxiter ? 0 : Color(count);
          int* pPixel = (int*)((byte*)buffer + stride * im_start + re_start * 4);
          *(pPixel) = c;
        }
      }
    }

    // Render using SSE double type
    private unsafe void RenderSSEDblParallel(int w, int h, IntPtr buffer, int stride, ulong maxiter)
    {
      double im = Bottom;
      double x = (Right - Left)/w;
      double y = (Top - Bottom)/h;

      // Each task renders a band of this many rows. The last band may reach past h, e.g. with h =
      // 605 it computes 5 rows beyond the image, which are not drawn.
      int rows = 10; // Number of rows each thread should process

      Parallel.For(0, (h + rows - 1)/rows, row =>
                                {
                                  int realrow = row*rows;
                                  // Each task has its own count buffer, so tasks share nothing but
                                  // the output bitmap, and they write disjoint rows of it.
                                  ulong[] image = new ulong[w*rows];
                                  // The band's top coordinate is for its last row, realrow + rows
                                  // - 1, so consecutive bands line up with the y step without
                                  // overlap.
                                  DLLBrot.RenderSSEDbl(Left, im + y*realrow, Right, im + y*(realrow + rows - 1), w, rows, maxiter, image);
                                  
                                  // Colour
                                  for (int im_start = 0; im_start < rows && realrow + im_start < h; im_start++)
                                  {
                                    for (int re_start = 0; re_start < w; re_start++)
                                    {
                                      // Get the number of iterations for this point
                                      ulong count = image[re_start+im_start*w];

                                      int c = count >= maxiter ? 0 : Color(count);
                                      int* pPixel = (int*)((byte*)buffer + stride*(realrow+im_start) + re_start*4);
                                      *(pPixel) = c;
                                    }
                                  }
                                });
    }

    /// <summary>
    /// Types with no branch here leave the buffer untouched.
    /// </summary>
    public void Render(int w, int h, IntPtr buffer, int stride, ulong maxiter, RenderType type)
    {
      if (type == RenderType.CSharp)
        RenderCSharp(w, h, buffer, stride, maxiter);
      else if (type == RenderType.CSharpFixed4)
        RenderCSharpFixed(w, h, buffer, stride, maxiter, 4);
      else if (type == RenderType.CSharpFixed8)
        RenderCSharpFixed(w, h, buffer, stride, maxiter, 8);
      else if (type == RenderType.CSharp2)
        RenderCSharp2(w, h, buffer, stride, maxiter);
      else if (type == RenderType.CSharpBinary)
        RenderCSharpBinary(w, h, buffer, stride, maxiter);
      else if (type == RenderType.CSharpParallel)
        RenderCSharpParallel(w, h, buffer, stride, maxiter);
      else if (type == RenderType.CSharpSmooth)
        RenderCSharpSmooth(w, h, buffer, stride, maxiter);
      else if (type == RenderType.SSEDblParallel)
        RenderSSEDblParallel(w, h, buffer, stride, maxiter);
      else if (type == RenderType.Cpp)
        RenderGeneric(w, h, buffer, stride, maxiter, DLLBrot.RenderCpp);
      else if (type == RenderType.CSharpPrecise)
        RenderCSharpPrecise(w, h, buffer, stride, maxiter);
      else if (type == RenderType.CSharpPrePar)
        RenderCSharpPreciseParallel(w, h, buffer, stride, maxiter);
      else if (type == RenderType.Cpp2)
        RenderGeneric(w, h, buffer, stride, maxiter, DLLBrot.RenderCpp2);
      else if (type == RenderType.OpenMP)
        RenderGeneric(w, h, buffer, stride, maxiter, DLLBrot.RenderOMP);
      else if (type == RenderType.SSE)
        RenderGeneric(w, h, buffer, stride, maxiter, DLLBrot.RenderSSE);
      else if (type == RenderType.SSEDbl)
        RenderGeneric(w, h, buffer, stride, maxiter, DLLBrot.RenderSSEDbl);
      else if (type == RenderType.NULL)
        RenderGeneric(w, h, buffer, stride, maxiter, DLLBrot.RenderNULL);
      else if (type == RenderType.CUDA)
        RenderGeneric(w, h, buffer, stride, maxiter, DLLBrot.RenderCUDA);
    }
  }
}
