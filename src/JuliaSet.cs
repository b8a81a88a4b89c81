using System;

namespace MandelBrowser
{
    /// <summary>
    /// Uses its own fixed bounds of -2..2, set in Reset; these are independent of the Mandelbrot
    /// view.
    /// </summary>
    class JuliaSet
    {
        // defines the region of the plane to be displayed  
        public double Left { get; set; }    // lower bounds on x-axis 
        public double Right { get; set; }   // upper bounds on x-axis 
        public double Top { get; set; }     // upper bounds on y-axis 
        public double Bottom { get; set; }  // lower bounds on y-axis 
        public double Zoom { get; set; }

        public void Reset()
        {
            Left = -2;
            Right = 2;
            Top = 2;
            Bottom = -2;
            Zoom = 1;
        }

        // constructor for the Julia class gets the optimal area to display 
        public JuliaSet()
        {
            Reset();
        }

        // == FUNCTION: Count ==================================================== 
        // 
        // parameters: 
        // 
        // cx, cy    the x and y coords of a point in the complex plane.
        // kx, ky    the constant of the Julia set.
        // maxiter   the number of iterations to perform on c before deciding 
        // whether it's in the Julia Set. A higher number means a more 
        // accurate boundary, a lower number a faster calculation. 
        // 
        // Returns the number of iterations c has executed before deciding that 
        // it is not in the Julia set or 0 if we haven't escaped yet. 
        // 
        // see http://en.wikipedia.org/wiki/Julia_set for more info about how these  
        // sets are calculated. 
        // ========================================================================
        private ulong Count(double cx, double cy, double kx, double ky, ulong maxiter)
        {
            // iter starts at 1 and stops below maxiter, so a point that escapes returns a value
            // from 1 to maxiter-1, and 0 means it did not escape. With maxiter <= 2 every point
            // returns 0.
            ulong iter = 1;
            double x = cx, y = cy;
            // calculation occurs here  

            // this performance loop was pulled from wikipedia. basically it says that 
            // as long as we're not outside the radius of 4 and we're not past the 
            // maxiter cap, move the point and count your moves 
            double xx, yy, xy;
            bool status = false;
            do
            {
                xx = x * x;
                yy = y * y;
                xy = x * y;
                // The escape test uses the value from before this step, so the step that detects
                // escape is still applied to x and y, but that result is not used.
                status = xx + yy > 4;
                x = xx - yy + kx;
                y = 2 * xy + ky;
            }
            while (!status && (++iter) < maxiter);
            // If we're past the iteration cap, it never diverged, thus it's in the set 
            if (iter >= maxiter) return 0;
            else return iter;  // otherwise, it escaped the set after <iter> iterations
        }


        #region render

        /// <summary> 
        /// Renders the Julia set for the constant (kx, ky) into a bitmap buffer
        /// </summary>
        /// <param name="w">Width of window</param>
        /// <param name="h">Height of window</param>
        /// <param name="kx">Real part of the constant</param>
        /// <param name="ky">Imaginary part of the constant</param>
        /// <param name="buffer">Pointer to bitmap buffer</param>
        /// <param name="stride">stride</param>
        /// <param name="maxiter">Maximum number of iterations</param>
        public unsafe void Render(int w, int h, double kx, double ky, IntPtr buffer, int stride, ulong maxiter)
        {
            // scaling factors to produce transformation for needed depth
            double cy = 0;
            double cx, scaleFactorX, scaleFactorY;

            cy = Bottom;
            scaleFactorX = (Right - Left) / w;
            scaleFactorY = (Top - Bottom) / h;

            // Outer loop over columns, inner over rows. j=0 maps to Bottom, so the image is
            // flipped vertically compared with plane coordinates.
            for (int i = 0; i < w; i++)
            {
                for (int j = 0; j < h; j++)
                {
                    ulong c = Count(cx = (scaleFactorX * i) + Left, cy + scaleFactorY * j, kx, ky, maxiter);
                    // Points that escaped the set are coloured blue, 
                    // points inside the set are coloured white. 
                    int color = c > 0 ? 0xFF : 0xFFFFFF;
                    *((int*)(buffer + stride * j + i * 4)) = color;
                } // end for (j...
            } // end for (i...
        }

        #endregion
    }
}
