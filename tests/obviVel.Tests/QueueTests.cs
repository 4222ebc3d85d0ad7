using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using obviVel.Core.Models;
using obviVel.Core.Services;
using obviVel.Core.Services.Api;
using obviVel.Core.ViewModels;
using obviVel.Tests.Support;
using Xunit;

namespace obviVel.Tests;

/// <summary>The panel's queue jobs through MainPanelViewModel and the queue view models, on the backend stand-in.</summary>
[Collection(BackendCollection.Name)]
public sealed class QueueTests(BackendFixture backend)
{
    [Fact]
    public async Task AddedItemsAreListedSelectedEditedAndDeleted()
    {
        await using var kit = await RenderKit.SignedInAsync(backend);
        var queue = kit.Queue();
        var panel = kit.MainPanel(queue);
        var added = 0;
        panel.QueueItemAdded += () => added++;
        // The name is set once, so every queued item is named "tower".
        await AddAsync(panel, "glass tower", "brick hall");
        Assert.Equal((2, MainPanelStatusKind.AddedToQueue), (added, panel.StatusKind));

        using var list = await ListAsync(kit, queue);
        Assert.Equal(["glass tower", "brick hall"], list.Items.Select(i => i.PromptPreview));
        // The thumbnail is the captured viewport source.
        Assert.Equal(Convert.FromBase64String(kit.Capture.Capture(null!).SourceBase64!), list.Items[0].ThumbnailBytes);
        Assert.Equal(4.6m, list.SelectedCreditsTotal); // NanoBanana 2 at 1K (2) + translation of edges, depth and prompt (0.3), twice
        list.Items[1].IsSelected = false;
        // A deselected item drops out of the total.
        Assert.Equal(2.3m, list.SelectedCreditsTotal);

        var first = list.Items[0];
        await list.UpdateAsync(first, name: "Glass", prompt: "steel tower", quality: "2K");
        // 3.0 for 2K plus 0.3 translation = 3.3.
        Assert.Equal((3.3m, "2K"), (first.CreditsEstimated, first.Quality));
        await list.UpdateAsync(first, model: ImageModelIds.NanoBanana); // renders 1K only: the quality follows, as on the panel
        // Only the first item is still selected, so the total is its new estimate alone.
        Assert.Equal(1.8m, list.SelectedCreditsTotal);

        using var reopened = await ListAsync(kit, queue);
        var stored = reopened.Items[0];
        // Edits are stored in the queue, so a fresh list sees them.
        Assert.Equal(("Glass", "steel tower", "1K", ImageModelIds.NanoBanana, 1.8m),
            (stored.Name, stored.PromptPreview, stored.Quality, stored.Model, stored.CreditsEstimated));
        reopened.SelectAll(false);
        Assert.False(reopened.HasSelectedPending);
        reopened.Items[1].IsSelected = true;
        await reopened.DeleteSelectedCommand.ExecuteAsync(null);
        Assert.Equal([stored.Id], (await queue.ListAsync()).Items.Select(i => i.Id));
    }

    [Fact]
    public async Task SelectedItemsGenerateIntoHistoryMatchedByTheirIds()
    {
        await using var kit = await RenderKit.SignedInAsync(backend);
        var queue = kit.Queue();
        var panel = kit.MainPanel(queue);
        await AddAsync(panel, "glass tower", "brick hall");
        using var list = await ListAsync(kit, queue);
        list.Items[1].IsSelected = false;
        // The ids are taken before generating, because history is matched on them afterwards.
        var ids = list.SelectedPendingIds;

        // An empty failure list means every selected item rendered.
        Assert.Empty(await panel.GenerateQueueBatchAsync(ids));

        Assert.Equal(MainPanelStatusKind.Ready, panel.StatusKind);
        panel.RefreshHistoryCommand.Execute(null);
        var result = Assert.Single(QueueGeneratedHistoryMatcher.MatchByGeneratedIds(panel.History, ids));
        // Generated files are named render_queue_{item id without dashes}_{index}.
        Assert.Equal($"render_queue_{ids[0]:N}_0.png", Path.GetFileName(result.RenderPath));
        Assert.Contains("[en] ", result.Prompt); // translation is on
        Assert.NotNull(result.SourcePath);
        Assert.NotNull(result.MapPath);
        await list.RefreshCommand.ExecuteAsync(null);
        Assert.Equal(["done", "pending"], list.Items.Select(i => i.Status));
        // A done item is never among the selected pending ids.
        Assert.Equal([list.Items[1].Id], list.SelectedPendingIds);
        await list.DeleteSelectedCommand.ExecuteAsync(null); // the refresh selected both: only the pending one goes
        Assert.Equal(["done"], (await queue.ListAsync()).Items.Select(i => i.Status));
    }

    [Fact]
    public async Task FailedItemIsReportedAndLeftOutOfTheNextBatch()
    {
        await using var kit = await RenderKit.SignedInAsync(backend);
        var queue = kit.Queue();
        var panel = kit.MainPanel(queue);
        await AddAsync(panel, "glass tower");
        using var list = await ListAsync(kit, queue);
        // The backend refuses the next job with this code and message.
        backend.Store.FailNextJob("content_blocked", "The render was refused");

        var failure = Assert.Single(await panel.GenerateQueueBatchAsync(list.SelectedPendingIds));

        // The reason is the server's message. A refused job has no recoverable id.
        Assert.Equal(("tower", "The render was refused", null), (failure.Name, failure.Reason, failure.RecoverableItemId));
        await list.RefreshCommand.ExecuteAsync(null);
        Assert.Equal("failed", list.Items.Single().Status);
        // A failed item is no longer pending, so it stays out of the next batch.
        Assert.False(list.HasSelectedPending);
    }

    [Fact]
    public async Task JobWhoseConnectionDroppedIsRecoveredOnceTheServerIsReachable()
    {
        await using var kit = await RenderKit.SignedInAsync(backend);
        var polls = new DroppableJobPolls(kit.Services.GetRequiredService<IHttpAuthGateway>());
        // Polling every 10 ms keeps the retries quick.
        var queue = kit.Queue(new RenderApiClient(polls, TimeSpan.FromMilliseconds(10)));
        var panel = kit.MainPanel(queue);
        await AddAsync(panel, "glass tower");
        using var list = await ListAsync(kit, queue);
        var ids = list.SelectedPendingIds;

        // Failures that carry a recoverable id become rows here.
        using var recovery = new QueueRecoveryViewModel(queue, IdentityLocalizer.Instance, await panel.GenerateQueueBatchAsync(ids));

        var item = Assert.Single(recovery.Items);
        Assert.Equal((ids[0], "tower"), (item.ItemId, item.Name));
        await item.RecoverCommand.ExecuteAsync(null); // still unreachable: shown on the row, may be retried
        Assert.Equal((QueueRecoveryStatus.Error, true), (item.Status, item.RecoverCommand.CanExecute(null)));
        Assert.NotNull(item.ErrorMessage);
        polls.Dropped = false;
        await item.RecoverCommand.ExecuteAsync(null);
        // Once recovered, the row cannot be recovered again.
        Assert.Equal((QueueRecoveryStatus.Recovered, false), (item.Status, item.RecoverCommand.CanExecute(null)));
        panel.RefreshHistoryCommand.Execute(null);
        Assert.Single(QueueGeneratedHistoryMatcher.MatchByGeneratedIds(panel.History, ids));
    }

    private static async Task AddAsync(MainPanelViewModel panel, params string[] prompts)
    {
        await panel.RefreshModelCatalogAsync();
        panel.Output.FileName = "tower";
        foreach (var prompt in prompts)
        {
            panel.UserPrompt = prompt;
            await panel.AddToQueueCommand.ExecuteAsync(null);
        }
    }

    /// <summary>
    /// The list is refreshed before it is returned, so Items is already filled.
    /// </summary>
    private static async Task<QueueListViewModel> ListAsync(RenderKit kit, LocalQueueService queue)
    {
        var list = new QueueListViewModel(queue, kit.Catalog, IdentityLocalizer.Instance);
        await list.RefreshCommand.ExecuteAsync(null);
        return list;
    }

    /// <summary>While dropped, job polls go to a closed loopback port (the connection is lost after submitting).</summary>
    private sealed class DroppableJobPolls(IHttpAuthGateway inner) : IHttpAuthGateway
    {
        /// <summary>
        /// Starts dropped, so the polls right after submitting fail.
        /// </summary>
        public bool Dropped { get; set; } = true;
        public JsonSerializerOptions JsonOptions => inner.JsonOptions;
        /// <summary>
        /// Only job-poll paths are redirected. Submission and everything else go to the inner
        /// gateway.
        /// </summary>
        public string AbsoluteUrl(string path) => Dropped && path.StartsWith("/render/jobs/") ? "http://127.0.0.1:1" + path : inner.AbsoluteUrl(path);
        public Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) => inner.SendAsync(request, ct);
        public Task<T?> SendAuthorizedAsync<T>(Func<HttpRequestMessage> factory, Func<HttpResponseMessage, Task<T?>> handler, CancellationToken ct)
            => inner.SendAuthorizedAsync(factory, handler, ct);
        public Task<TRes?> PostAuthorizedJsonAsync<TReq, TRes>(string path, TReq body, CancellationToken ct)
            => inner.PostAuthorizedJsonAsync<TReq, TRes>(path, body, ct);
        public Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken ct) => inner.EnsureSuccessAsync(response, ct);
        public Task<string?> ParseErrorAsync(HttpResponseMessage response, CancellationToken ct) => inner.ParseErrorAsync(response, ct);
        public Task<bool> RefreshTokenAsync(CancellationToken ct) => inner.RefreshTokenAsync(ct);
        public Task<byte[]?> GetByteArrayAsync(string absoluteUrl, CancellationToken ct) => inner.GetByteArrayAsync(absoluteUrl, ct);
    }
}
