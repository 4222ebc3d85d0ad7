using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using obviVel.Core.Models;
using obviVel.Core.Models.Api;

namespace obviVel.Core.Services.Api;

public sealed class StylePresetApiClient(IHttpAuthGateway gateway, IUiScheduler ui) : IStylePresetService
{
    public event Action<StylePresetKind>? PresetsChanged;

    public async Task<IReadOnlyList<StylePresetItem>> ListAsync(StylePresetKind? kind = null, CancellationToken ct = default)
    {
        // A null kind requests all presets; otherwise the kind's wire value is appended as a query
        // filter.
        var requestPath = kind is { } filterKind
            ? "/style-presets?kind=" + filterKind.ToWireValue()
            : "/style-presets";

        return await gateway.SendAuthorizedAsync(
            () => new HttpRequestMessage(HttpMethod.Get, gateway.AbsoluteUrl(requestPath)),
            async response =>
            {
                await gateway.EnsureSuccessAsync(response, ct).ConfigureAwait(false);
                var dto = await response.Content.ReadFromJsonAsync<StylePresetListResponseDto>(gateway.JsonOptions, ct).ConfigureAwait(false);
                // A null JSON body yields an empty list rather than an error.
                return dto is null
                    ? new List<StylePresetItem>()
                    : dto.Items.Select(ToDomain).ToList();
            },
            ct).ConfigureAwait(false);
    }

    public async Task<StylePresetItem> CreateAsync(StylePresetKind kind, string label, string promptText, CancellationToken ct = default)
    {
        // The request is built inside a lambda, so each time the gateway invokes it, a new message
        // with fresh JSON content is created.
        return await gateway.SendAuthorizedAsync(
            () => new HttpRequestMessage(HttpMethod.Post, gateway.AbsoluteUrl("/style-presets"))
            {
                Content = System.Net.Http.Json.JsonContent.Create(
                    new StylePresetCreateRequestDto { Kind = kind.ToWireValue(), Label = label, PromptText = promptText },
                    options: gateway.JsonOptions),
            },
            async response =>
            {
                // A 409 is handled before EnsureSuccessAsync, so callers get
                // StylePresetConflictException carrying the parsed error instead of whatever
                // EnsureSuccessAsync would throw.
                if (response.StatusCode == System.Net.HttpStatusCode.Conflict)
                {
                    var parsedError = await gateway.ParseErrorAsync(response, ct).ConfigureAwait(false);
                    throw new StylePresetConflictException(parsedError);
                }

                await gateway.EnsureSuccessAsync(response, ct).ConfigureAwait(false);
                // An empty body is an error here, unlike in ListAsync, because the created item
                // must be returned.
                var dto = await response.Content.ReadFromJsonAsync<StylePresetDto>(gateway.JsonOptions, ct).ConfigureAwait(false)
                    ?? throw new InvalidOperationException("Empty response from /style-presets");
                var item = ToDomain(dto);
                // Uses the kind from the server's response, and fires only after the body has been
                // read and mapped.
                RaisePresetsChanged(item.Kind);
                return item;
            },
            ct).ConfigureAwait(false);
    }

    public async Task<StylePresetItem> UpdateAsync(System.Guid id, string label, string promptText, CancellationToken ct = default)
    {
        return await gateway.SendAuthorizedAsync(
            () => new HttpRequestMessage(HttpMethod.Patch, gateway.AbsoluteUrl($"/style-presets/{id}"))
            {
                Content = System.Net.Http.Json.JsonContent.Create(
                    new StylePresetUpdateRequestDto { Label = label, PromptText = promptText },
                    options: gateway.JsonOptions),
            },
            async response =>
            {
                if (response.StatusCode == System.Net.HttpStatusCode.Conflict)
                {
                    var parsedError = await gateway.ParseErrorAsync(response, ct).ConfigureAwait(false);
                    throw new StylePresetConflictException(parsedError);
                }

                await gateway.EnsureSuccessAsync(response, ct).ConfigureAwait(false);
                var dto = await response.Content.ReadFromJsonAsync<StylePresetDto>(gateway.JsonOptions, ct).ConfigureAwait(false)
                    ?? throw new InvalidOperationException($"Empty response from /style-presets/{id}");
                var item = ToDomain(dto);
                // No kind is passed in, so listeners learn which list changed only from the
                // returned item's kind.
                RaisePresetsChanged(item.Kind);
                return item;
            },
            ct).ConfigureAwait(false);
    }

    public async Task DeleteAsync(StylePresetKind kind, System.Guid id, CancellationToken ct = default)
    {
        // Delete returns no preset; the bool type argument and the true result only satisfy the
        // generic handler signature.
        await gateway.SendAuthorizedAsync<bool>(
            () => new HttpRequestMessage(HttpMethod.Delete, gateway.AbsoluteUrl($"/style-presets/{id}")),
            async response =>
            {
                await gateway.EnsureSuccessAsync(response, ct).ConfigureAwait(false);
                // The caller's kind is used because the response carries no preset, so a
                // mismatched kind notifies the wrong listeners.
                RaisePresetsChanged(kind);
                return true;
            },
            ct).ConfigureAwait(false);
    }

    public async Task ResetAsync(CancellationToken ct = default)
    {
        await gateway.SendAuthorizedAsync<bool>(
            () => new HttpRequestMessage(HttpMethod.Post, gateway.AbsoluteUrl("/style-presets/reset")),
            async response =>
            {
                await gateway.EnsureSuccessAsync(response, ct).ConfigureAwait(false);
                // A reset can affect every kind, so one event is raised per kind, in the order
                // Category, Scene, then Style.
                RaisePresetsChanged(StylePresetKind.Category);
                RaisePresetsChanged(StylePresetKind.Scene);
                RaisePresetsChanged(StylePresetKind.Style);
                return true;
            },
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Continuations use ConfigureAwait(false) and may run off the UI thread, so handlers run
    /// inline only when already on the UI thread and are posted otherwise. Copying the delegate
    /// first means the null check and the call use the same handler list.
    /// </summary>
    private void RaisePresetsChanged(StylePresetKind kind)
    {
        var handler = PresetsChanged;
        if (handler is null) return;
        if (ui.IsOnUiThread)
        {
            handler(kind);
            return;
        }

        ui.Post(() => handler(kind));
    }

    /// <summary>
    /// Maps one DTO to the domain record, converting the wire kind string through TryFromWireValue;
    /// the other fields are copied across unchanged.
    /// </summary>
    private static StylePresetItem ToDomain(StylePresetDto dto) => new(
        dto.Id,
        StylePresetKindExtensions.TryFromWireValue(dto.Kind),
        dto.Label,
        dto.PromptText,
        dto.SortOrder,
        dto.CreatedAt,
        dto.UpdatedAt);
}
