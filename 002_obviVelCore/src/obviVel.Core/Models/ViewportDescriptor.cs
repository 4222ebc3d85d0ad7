/*
 * Pairs a viewport name with its kind; the record compares by value.
 */
namespace obviVel.Core.Models;

public sealed record ViewportDescriptor(string Name, ViewportKind Kind);
