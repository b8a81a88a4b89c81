// CUDABrot: the native engines that DLLBrot.cs imports. Each fills image[x + y*width] with the
// escape count of pixel (x, y), where (x1, y1) is the plane point of pixel (0, 0) and (x2, y2)
// that of pixel (width-1, height-1); a point that never escapes gets maxIters.
#pragma once

#ifdef _WIN32
#define BROT_EXPORT extern "C" __declspec(dllexport)
#else
#define BROT_EXPORT extern "C"
#endif

BROT_EXPORT void RenderCpp(double x1, double y1, double x2, double y2, int width, int height, unsigned long long maxIters, unsigned long long* image);
