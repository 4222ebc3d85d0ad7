/*
 * Implements the prompt preset service over HTTP. Each method builds its request in a factory
 * delegate and hands it, with a response handler, to the shared authenticated gateway. The gateway
 * also supplies absolute URLs, JSON options and error checking. Handlers run the gateway's success
 * check before reading the body, and they map returned DTOs to domain presets through one private
 * converter. Create and update turn a 409 into a dedicated conflict exception. Import uploads
 * local text files as one multipart form and returns the presets the server sends back.
 */
using obviVel.Core.Models;
using obviVel.Core.Models.Api;
using System.Net;
using System.Net.Http.Json;

namespace obviVel.Core.Services.Api;

public sealed class PromptPresetApiClient : IPromptPresetService
{
    /// <summary>
    /// This is the only dependency: every request, URL and JSON setting goes through it, so the
    /// class keeps no other state.
    /// </summary>
    private readonly IHttpAuthGateway _gateway;

    public PromptPresetApiClient(IHttpAuthGateway gateway)
    {
        _gateway = gateway;
    }

    public async Task<IReadOnlyList<PromptPreset>> ListAsync(CancellationToken ct = default)
    {
        return await _gateway.SendAuthorizedAsync(
            () => new HttpRequestMessage(HttpMethod.Get, _gateway.AbsoluteUrl("/prompt-presets")),
            async response =>
            {
                // Runs before deserialization, so an error response becomes the gateway's
                // exception instead of being read as a preset list.
                await _gateway.EnsureSuccessAsync(response, ct).ConfigureAwait(false);
                var body = await response.Content.ReadFromJsonAsync<PromptPresetListResponseDto>(
                    _gateway.JsonOptions,
                    ct).ConfigureAwait(false);
                // A JSON null body gives an empty list rather than an error, unlike create and
                // update, which throw on an empty body.
                if (body is null)
                {
                    return new List<PromptPreset>();
                }
                return body.Items.Select(ToDomain).ToList();
            },
            ct).ConfigureAwait(false);
    }

    public async Task<PromptPreset> CreateAsync(string name, string content, CancellationToken ct = default)
    {
        return await _gateway.SendAuthorizedAsync(
            () => new HttpRequestMessage(HttpMethod.Post, _gateway.AbsoluteUrl("/prompt-presets"))
            {
                Content = JsonContent.Create(
                    new PromptPresetCreateRequestDto { Name = name, Content = content },
                    options: _gateway.JsonOptions),
            },
            async response =>
            {
                // Checked ahead of EnsureSuccessAsync, so a 409 surfaces as
                // PromptPresetConflictException carrying the server's parsed error and callers can
                // tell it apart from other failures.
                if (response.StatusCode == HttpStatusCode.Conflict)
                {
                    throw new PromptPresetConflictException(
                        await _gateway.ParseErrorAsync(response, ct).ConfigureAwait(false));
                }
                await _gateway.EnsureSuccessAsync(response, ct).ConfigureAwait(false);
                // A null body is an error here, because the caller expects the saved preset back.
                var dto = await response.Content.ReadFromJsonAsync<PromptPresetDto>(
                    _gateway.JsonOptions,
                    ct).ConfigureAwait(false)
                    ?? throw new InvalidOperationException("Empty response from /prompt-presets");
                return ToDomain(dto);
            },
            ct).ConfigureAwait(false);
    }

    public async Task<PromptPreset> UpdateAsync(Guid id, string name, string content, CancellationToken ct = default)
    {
        return await _gateway.SendAuthorizedAsync(
            () => new HttpRequestMessage(HttpMethod.Patch, _gateway.AbsoluteUrl($"/prompt-presets/{id}"))
            {
                Content = JsonContent.Create(
                    new PromptPresetUpdateRequestDto { Name = name, Content = content },
                    options: _gateway.JsonOptions),
            },
            async response =>
            {
                // Same 409 handling as CreateAsync; the id goes into the path in its default
                // hyphenated Guid form.
                if (response.StatusCode == HttpStatusCode.Conflict)
                {
                    throw new PromptPresetConflictException(
                        await _gateway.ParseErrorAsync(response, ct).ConfigureAwait(false));
                }
                await _gateway.EnsureSuccessAsync(response, ct).ConfigureAwait(false);
                var dto = await response.Content.ReadFromJsonAsync<PromptPresetDto>(
                    _gateway.JsonOptions,
                    ct).ConfigureAwait(false)
                    ?? throw new InvalidOperationException($"Empty response from /prompt-presets/{id}");
                return ToDomain(dto);
            },
            ct).ConfigureAwait(false);
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        await _gateway.SendAuthorizedAsync(
            () => new HttpRequestMessage(HttpMethod.Delete, _gateway.AbsoluteUrl($"/prompt-presets/{id}")),
            async response =>
            {
                await _gateway.EnsureSuccessAsync(response, ct).ConfigureAwait(false);
                // The gateway's handler must return a value; this true is discarded.
                return true;
            },
            ct).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<PromptPreset>> ImportAsync(
        IReadOnlyList<string> filePaths,
        CancellationToken ct = default)
    {
        // An empty path list returns at once, without opening files or sending a request.
        if (filePaths.Count == 0)
        {
            return Array.Empty<PromptPreset>();
        }

        return await _gateway.SendAuthorizedAsync(
            () =>
            {
                // The form owns each StreamContent added to it, so disposing the form also
                // disposes the file streams.
                var form = new MultipartFormDataContent();
                try
                {
                    foreach (var path in filePaths)
                    {
                        // A missing or unreadable path throws here and aborts the whole import
                        // before any request is sent.
                        var fileContent = new StreamContent(File.OpenRead(path));
                        fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("text/plain");
                        // Every file goes under the same form field "files", is labelled
                        // text/plain and is named without its directory, e.g. /home/u/a.txt is
                        // sent as a.txt.
                        form.Add(fileContent, "files", Path.GetFileName(path));
                    }
                }
                catch
                {
                    form.Dispose(); // closes the files opened so far
                    throw;
                }

                return new HttpRequestMessage(HttpMethod.Post, _gateway.AbsoluteUrl("/prompt-presets/import"))
                {
                    Content = form,
                };
            },
            async response =>
            {
                await _gateway.EnsureSuccessAsync(response, ct).ConfigureAwait(false);
                var body = await response.Content.ReadFromJsonAsync<PromptPresetListResponseDto>(
                    _gateway.JsonOptions,
                    ct).ConfigureAwait(false);
                if (body is null)
                {
                    return new List<PromptPreset>();
                }
                return body.Items.Select(ToDomain).ToList();
            },
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Maps the five DTO fields by position onto PromptPreset's constructor, so the argument order
    /// must match it.
    /// </summary>
    private static PromptPreset ToDomain(PromptPresetDto dto) =>
        new(dto.Id, dto.Name, dto.Content, dto.CreatedAt, dto.UpdatedAt);
}
