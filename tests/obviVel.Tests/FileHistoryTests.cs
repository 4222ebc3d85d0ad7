/*
 * Checks that FileHistoryService.LoadHistory turns a save folder into history entries. Main
 * renders are sorted by write time, newest first, and each is paired with the sibling files that
 * share its stem plus a suffix. Each entry also gets the prompt and payload from a JSON snapshot
 * with the same stem. The folder is built with TempFolder, so every file and its write time is set
 * by the test.
 */
using obviVel.Core.Models;
using obviVel.Core.Services;
using obviVel.Tests.Support;
using Xunit;

namespace obviVel.Tests;

public class FileHistoryTests
{
    [Fact]
    public void RendersAreListedNewestFirstWithTheirCompanionsAndPrompt()
    {
        using var tmp = new TempFolder();
        var now = DateTime.Now;
        tmp.File("old.png", written: now.AddHours(-2));
        tmp.File("render_1.png", written: now.AddHours(-1));
        var source = tmp.File("render_1_source.jpg");
        var map = tmp.File("render_1_map.png");
        var depth = tmp.File("render_1_depth.png");
        var idPass = tmp.File("render_1_idpass.png");
        tmp.File("render_1_style.txt");
        // The JSON sibling holds a serialized RegenerateSnapshot, and its Prompt is what the entry
        // reports as its prompt.
        tmp.File("render_1.json", new RegenerateSnapshot { Prompt = "a glass pavilion" }.Serialize());

        var history = new FileHistoryService().LoadHistory(tmp.Path);

        // Suffixed companions such as render_1_source.jpg are not listed as renders of their own;
        // only the two main images come back.
        Assert.Equal(["render_1.png", "old.png"], history.Select(h => Path.GetFileName(h.RenderPath)));
        var latest = history[0];
        Assert.Equal((source, map, depth, idPass, null), (latest.SourcePath, latest.MapPath, latest.DepthPath, latest.IdPassPath, latest.StylePath));
        Assert.Equal("a glass pavilion", latest.Prompt);
        Assert.NotNull(latest.Payload);
        // old.png has no companions and no JSON, so all three stay null.
        Assert.Equal((null, null, null), (history[1].SourcePath, history[1].Payload, history[1].Prompt));

        // maxCount caps the list, and a missing folder gives an empty list rather than an error.
        Assert.Single(new FileHistoryService().LoadHistory(tmp.Path, maxCount: 1));
        Assert.Empty(new FileHistoryService().LoadHistory(Path.Combine(tmp.Path, "missing")));
    }
}
