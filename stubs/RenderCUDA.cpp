// Stand-in for CUDABrot's CUDA engine, linked into the same library: these machines have no GPU,
// so RenderCUDA computes the same counts on the CPU with RenderCpp.
#include "../src/CUDABrot/CUDABrot.h"

BROT_EXPORT void RenderCUDA(double x1, double y1, double x2, double y2, int width, int height, unsigned long long maxIters, unsigned long long* image)
{
    RenderCpp(x1, y1, x2, y2, width, height, maxIters, image);
}
