#include "CUDABrot.h"

// Counts as Mandelbrot.Count does: z starts at c and a point already outside radius 2 counts 1,
// but a point that never escapes gets maxIters instead of 0.
template <typename T>
static unsigned long long Count(T cx, T cy, unsigned long long maxIters)
{
    unsigned long long c = 1;
    T x = cx, y = cy;
    while (true)
    {
        T xx = x * x;
        T yy = y * y;
        if (xx + yy > 4)
            return c;
        if (++c >= maxIters)
            return maxIters;
        y = 2 * x * y + cy;
        x = xx - yy + cx;
    }
}

// Iterates in precision T; with parallel set, rows are spread over threads with OpenMP and, as
// each row costs differently, handed out one at a time.
template <typename T>
static void Render(double x1, double y1, double x2, double y2, int width, int height, unsigned long long maxIters, unsigned long long* image, bool parallel = false)
{
    double dx = (x2 - x1) / (width - 1);
    double dy = (y2 - y1) / (height - 1);
    #pragma omp parallel for schedule(dynamic) if(parallel)
    for (int py = 0; py < height; py++)
        for (int px = 0; px < width; px++)
            image[px + py * width] = Count<T>((T)(x1 + dx * px), (T)(y1 + dy * py), maxIters);
}

BROT_EXPORT void RenderCpp(double x1, double y1, double x2, double y2, int width, int height, unsigned long long maxIters, unsigned long long* image)
{
    Render<double>(x1, y1, x2, y2, width, height, maxIters, image);
}

// Two neighbouring pixels per pass, as Mandelbrot.Count2: both go on until each has escaped or
// reached maxIters. With an odd width the second pixel of the last pair is not stored.
BROT_EXPORT void RenderCpp2(double x1, double y1, double x2, double y2, int width, int height, unsigned long long maxIters, unsigned long long* image)
{
    double dx = (x2 - x1) / (width - 1);
    double dy = (y2 - y1) / (height - 1);
    for (int py = 0; py < height; py++)
    {
        double cy = y1 + dy * py;
        for (int px = 0; px < width; px += 2)
        {
            double cxa = x1 + dx * px, cxb = x1 + dx * (px + 1);
            double xa = cxa, ya = cy, xb = cxb, yb = cy;
            unsigned long long counta = 0, countb = 0;
            bool stopa = false, stopb = false;
            do
            {
                double xxa = xa * xa, yya = ya * ya;
                double xxb = xb * xb, yyb = yb * yb;
                ya = 2 * xa * ya + cy;
                xa = xxa - yya + cxa;
                yb = 2 * xb * yb + cy;
                xb = xxb - yyb + cxb;
                if (!stopa)
                {
                    counta++;
                    stopa = xxa + yya > 4;
                }
                if (!stopb)
                {
                    countb++;
                    stopb = xxb + yyb > 4;
                }
            } while (!((stopa || counta >= maxIters) && (stopb || countb >= maxIters)));
            image[px + py * width] = counta >= maxIters ? maxIters : counta;
            if (px + 1 < width)
                image[px + 1 + py * width] = countb >= maxIters ? maxIters : countb;
        }
    }
}

// Single precision, as the SSE engine's float lanes.
BROT_EXPORT void RenderSSE(double x1, double y1, double x2, double y2, int width, int height, unsigned long long maxIters, unsigned long long* image)
{
    Render<float>(x1, y1, x2, y2, width, height, maxIters, image);
}

BROT_EXPORT void RenderSSEDbl(double x1, double y1, double x2, double y2, int width, int height, unsigned long long maxIters, unsigned long long* image)
{
    Render<double>(x1, y1, x2, y2, width, height, maxIters, image);
}

BROT_EXPORT void RenderOMP(double x1, double y1, double x2, double y2, int width, int height, unsigned long long maxIters, unsigned long long* image)
{
    Render<double>(x1, y1, x2, y2, width, height, maxIters, image, true);
}

// The null engine computes and writes nothing: its time is the cost of the call and the colouring.
BROT_EXPORT void RenderNULL(double, double, double, double, int, int, unsigned long long, unsigned long long*)
{
}
