/*
 * Immutable records carrying render requests in, metadata with an outcome out, and progress
 * reported as a fraction plus status text, alongside a message-only exception type.
 */
using System;
using System.Collections.Generic;
using obviVel.Core.Models;

namespace obviVel.Core.Services;

/// <summary>
/// SaveFolder defaults to an empty string when omitted, and all three preset ids may be null.
/// </summary>
public sealed record QueueIntakeRequest(
    RenderRequest RenderRequest,
    CaptureRequest Capture,
    IReadOnlyList<string> ReferencePaths,
    Guid? CategoryPresetId,
    Guid? ScenePresetId,
    Guid? StylePresetId,
    string FileName,
    string SaveFolder = "");

/// <summary>
/// Capture and the preset ids are nullable; the delegate turns one prompt string into another.
/// </summary>
public sealed record RenderOrchestrationRequest(
    RenderRequest Request,
    CaptureRequest? Capture,
    string SaveFolder,
    string FileNameStem,
    IReadOnlyList<string> ReferenceImagePaths,
    Func<string, string> RebuildPromptForTranslatedUserPrompt,
    DateTime Timestamp,
    Guid? CategoryPresetId = null,
    Guid? ScenePresetId = null,
    Guid? StylePresetId = null);

public sealed record RenderOrchestrationResult(RenderingMetadata Metadata, RenderOrchestrationOutcome Outcome);

public sealed record RenderProgress(double Fraction, string StatusText);

/// <summary>
/// Only a message is passed to the base Exception; no inner exception is kept.
/// </summary>
public sealed class StylePresetConflictException : Exception
{
    public StylePresetConflictException(string message)
        : base(message)
    {
    }
}
