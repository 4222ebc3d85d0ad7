/*
 * Works on base64 images: fits one to a target size, or ensures PNG.
 */
namespace obviVel.Core.Services;

public interface IImageConformService
{
    string ConformToTarget(string imageBase64, int targetWidth, int targetHeight);
    string EnsurePng(string imageBase64);
}
