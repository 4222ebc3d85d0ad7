/*
 * Reference image by path; FileName is computed from FullPath.
 */
namespace obviVel.Core.Models;

public sealed class ReferenceItem
{
    public string FullPath { get; init; } = "";
    public string FileName => Path.GetFileName(FullPath);
}
