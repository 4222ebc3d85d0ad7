/*
 * Works on raw pixel buffers described by width, height, stride and bytes per pixel: applies
 * adjustments, builds a curve table, computes a histogram.
 */
using obviVel.Core.Models;

namespace obviVel.Core.Services;

public interface IImageProcessor
{
    void ApplyAdjustments(byte[] pixels, int width, int height, int stride, int bpp, ImageProcessingParams parameters);
    float[] BuildCurveLut(ImageProcessingParams parameters);
    int[] ComputeHistogram(byte[] pixels, int width, int height, int stride, int bpp);
}
