using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using obviVel.Core.Models;
using obviVel.Core.Services;
using obviVel.Core.Services.Api;
using obviVel.Tests.Support;
using Xunit;

namespace obviVel.Tests;

[Collection(BackendCollection.Name)]
public sealed class LocalQueueServiceTests(BackendFixture backend)
{
    [Fact]
    public async Task QueuedRenderIsListedEditedThenGeneratedIntoHistory()
    {
        await using var kit = await RenderKit.SignedInAsync(backend);
        var queue = kit.Queue();
        var panel = kit.MainPanel(queue);
        panel.Output.FileName = "tower";
        panel.UserPrompt = "glass tower";
        panel.AddReference(kit.ReferenceImage());
        await panel.AddToQueueCommand.ExecuteAsync(null);
        await panel.AddToQueueCommand.ExecuteAsync(null);

        var listed = await queue.ListAsync(limit: 1, offset: 1);
        Assert.Equal((2, "tower", "pending"), (listed.Total, listed.Items.Single().Name, listed.Items[0].Status));
        var item = listed.Items[0];
        Assert.Equal(Convert.FromBase64String(kit.Capture.Capture(null!).SourceBase64!), await queue.DownloadImageAsync(item.ViewportImageUrl));
        item.RequestSnapshot.Prompt = "steel tower";
        await queue.UpdateAsync(item.Id, new LocalQueueItemUpdateRequest { Name = "steel", RequestSnapshot = item.RequestSnapshot });

        var failures = await panel.GenerateQueueBatchAsync([item.Id]);

        Assert.Empty(failures);
        var done = Assert.Single((await queue.ListAsync("done")).Items);
        Assert.Equal((item.Id, "steel"), (done.Id, done.Name));
        Assert.Equal("pending", (await queue.ListAsync("pending")).Items.Single().Status);
        var history = new FileHistoryService().LoadHistory(kit.Folder.Path);
        var result = Assert.Single(QueueGeneratedHistoryMatcher.MatchByGeneratedIds(history, [item.Id]));
        Assert.Equal($"render_queue_{item.Id:N}_0.png", Path.GetFileName(result.RenderPath));
        Assert.Equal("[en] steel tower", result.Prompt); // translation is on
        Assert.NotNull(result.SourcePath);
        Assert.NotNull(result.MapPath);
        Assert.NotNull(result.StylePath);
    }

    [Fact]
    public async Task FailedJobIsReportedAndNotRecoverable()
    {
        await using var kit = await RenderKit.SignedInAsync(backend);
        var queue = kit.Queue();
        var item = await AddAsync(kit, queue);
        backend.Store.FailNextJob("content_blocked", "The render was refused");

        var failure = Assert.Single(await queue.GenerateBatchAsync([item.Id]));

        Assert.Equal(("q", "The render was refused", null), (failure.Name, failure.Reason, failure.RecoverableItemId));
        Assert.Equal("failed", (await queue.ListAsync()).Items.Single().Status);
    }

    [Fact]
    public async Task JobWhoseConnectionDroppedIsRecovered()
    {
        await using var kit = await RenderKit.SignedInAsync(backend);
        var gateway = kit.Services.GetRequiredService<IHttpAuthGateway>();
        var dropping = kit.Queue(new RenderApiClient(new DropsJobPolls(gateway), TimeSpan.FromMilliseconds(10)));
        var item = await AddAsync(kit, dropping);

        var failure = Assert.Single(await dropping.GenerateBatchAsync([item.Id]));
        Assert.Equal(item.Id, failure.RecoverableItemId);

        var queue = kit.Queue();
        await queue.RecoverAsync(item.Id);

        Assert.Equal("done", (await queue.ListAsync()).Items.Single().Status);
        var history = new FileHistoryService().LoadHistory(kit.Folder.Path);
        Assert.Single(QueueGeneratedHistoryMatcher.MatchByGeneratedIds(history, [item.Id]));
    }

    private static Task<LocalQueueItem> AddAsync(RenderKit kit, LocalQueueService queue) =>
        queue.AddAsync(new LocalQueueDraftRequest("q", new LocalQueueRequestSnapshot { Prompt = "a house", ViewportImageKey = "images/viewport.png" },
            2m, kit.Folder.Path, [new LocalQueueDraftImage("images/viewport.png", Convert.FromBase64String(RenderKit.Png(System.Drawing.Color.Teal)), "image/png")]));

    /// <summary>The connection drops once the job is submitted: its polls go to a closed loopback port.</summary>
    private sealed class DropsJobPolls(IHttpAuthGateway inner) : IHttpAuthGateway
    {
        public JsonSerializerOptions JsonOptions => inner.JsonOptions;
        public string AbsoluteUrl(string path) => path.StartsWith("/render/jobs/") ? "http://127.0.0.1:1" + path : inner.AbsoluteUrl(path);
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
