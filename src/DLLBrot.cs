using System.Runtime.InteropServices;

namespace MandelBrowser
{
    /// <summary>
    /// Native renderers sharing one signature: the rectangle (x1, y1)-(x2, y2) in the complex
    /// plane, the pixel size, an iteration limit, and an image array of width*height entries,
    /// allocated by the caller, that receives one count per pixel.
    /// </summary>
    class DLLBrot
    {
        [DllImport("CUDABrot.dll")]
        public static extern void RenderCpp(double x1, double y1, double x2, double y2, int width, int height, ulong maxIters, ulong[] image);

        [DllImport("CUDABrot.dll")]
        public static extern void RenderCpp2(double x1, double y1, double x2, double y2, int width, int height, ulong maxIters, ulong[] image);

        [DllImport("CUDABrot.dll")]
        public static extern void RenderSSE(double x1, double y1, double x2, double y2, int width, int height, ulong maxIters, ulong[] image);

        [DllImport("CUDABrot.dll")]
        public static extern void RenderSSEDbl(double x1, double y1, double x2, double y2, int width, int height, ulong maxIters, ulong[] image);
        
        [DllImport("CUDABrot.dll")]
        public static extern void RenderOMP(double x1, double y1, double x2, double y2, int width, int height, ulong maxIters, ulong[] image);

        [DllImport("CUDABrot.dll")]
        public static extern void RenderNULL(double x1, double y1, double x2, double y2, int width, int height, ulong maxIters, ulong[] image);

        [DllImport("CUDABrot.dll")]
        public static extern void RenderCUDA(double x1, double y1, double x2, double y2, int width, int height, ulong maxIters, ulong[] image);
    }
}
