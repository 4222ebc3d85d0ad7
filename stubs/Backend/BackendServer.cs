// Stands in for the obviVel backend service: start-up and HTTP routes (snake_case JSON, {"detail": "..."} errors, bearer tokens).
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Authorization;

namespace obviVel.Backend;

public static class Program
{
    public static void Main(string[] args) => BackendServer.Start(args).WaitForShutdown();
}

public static class BackendServer
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    private sealed record LoginIn(string? Email, string? Password);
    private sealed record RefreshIn(string? RefreshToken);
    private sealed record PromptIn(string? Name, string? Content);
    private sealed record StyleIn(string? Kind, string? Label, string? PromptText);
    private sealed record GenerateIn(string? Model, string? Prompt, string? ImageSize, string? AspectRatio,
        bool UseEdges, string? SourceImageBase64, string? EdgesImageBase64);
    private sealed record UpscaleIn(string? ImageBase64, int? Scale, string? ImageSize);
    private sealed record RegionIn(string? ColorHex, string? Prompt);
    private sealed record InpaintIn(string? Model, string? ImageSize, string? ImageBase64, string? MaskBase64, List<RegionIn>? Regions);
    private sealed record TranslateIn(string? Text, int ReferenceImageCount, int GeometryControlImageCount);
    private sealed record AnalyzeIn(List<string>? ReferenceImageBase64s);

    // Starts listening (127.0.0.1:8000 unless --urls says otherwise) and returns the running app;
    // its BackendStore service is the in-process handle tests use.
    public static WebApplication Start(string[] args)
    {
        var options = BackendOptions.Parse(args, out var rest);
        var builder = WebApplication.CreateBuilder(rest);
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
            builder.WebHost.UseUrls("http://127.0.0.1:8000");
        builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = 256L * 1024 * 1024);
        builder.Logging.SetMinimumLevel(LogLevel.Warning).AddFilter("Microsoft.Hosting.Lifetime", LogLevel.Information);
        builder.Services.AddSingleton(new BackendStore(options));
        var app = builder.Build();
        var store = app.Services.GetRequiredService<BackendStore>();
        if (!store.HasAccounts)
            app.Logger.LogWarning("No accounts: start with --account email:password or --accounts-file <file>");

        app.Use(async (context, next) =>
        {
            try
            {
                var anonymous = context.GetEndpoint()?.Metadata.GetMetadata<IAllowAnonymous>() is not null;
                var header = context.Request.Headers.Authorization.ToString();
                var email = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? store.Authenticate(header[7..].Trim()) : null;
                if (!anonymous && email is null)
                    throw new ApiError(401, header.Length == 0 ? "Not authenticated" : "Access token is invalid or expired");
                context.Items["email"] = email;
                await next(context);
            }
            catch (Exception ex) when (!context.Response.HasStarted)
            {
                var (status, detail) = ex switch
                {
                    ApiError e => (e.Status, e.Message),
                    JsonException e => (422, "Invalid JSON body: " + e.Message),
                    BadHttpRequestException e => (e.StatusCode, e.Message),
                    _ => (500, "Internal server error: " + ex.Message),
                };
                if (status == 401)
                    context.Response.Headers.WWWAuthenticate = "Bearer";
                await Results.Json(new { Detail = detail }, Json, statusCode: status).ExecuteAsync(context);
            }
        });

        MapAuth(app, store);
        MapRender(app, store);
        MapPresets(app, store);
        app.MapFallback(() => Results.Json(new { Detail = "Not found" }, Json, statusCode: 404)).AllowAnonymous();
        app.Start();
        return app;
    }

    private static void MapAuth(WebApplication app, BackendStore store)
    {
        app.MapPost("/auth/login", async (HttpRequest r) =>
        {
            var body = await Body<LoginIn>(r);
            return Ok(store.Login(body.Email, body.Password));
        }).AllowAnonymous();
        app.MapPost("/auth/refresh", async (HttpRequest r) => Ok(store.Refresh((await Body<RefreshIn>(r)).RefreshToken))).AllowAnonymous();
        app.MapPost("/auth/logout", async (HttpRequest r) =>
        {
            var header = r.Headers.Authorization.ToString();
            store.Logout(r.HasJsonContentType() ? (await Body<RefreshIn>(r)).RefreshToken : null, header.Length > 7 ? header[7..].Trim() : null);
            return Results.NoContent();
        }).AllowAnonymous();
        app.MapGet("/auth/me", (HttpContext c) => Ok(store.Me(User(c))));
        app.MapGet("/credits/balance", (HttpContext c) => Ok(new { Balance = store.Balance(User(c)) }));
    }

    private static void MapRender(WebApplication app, BackendStore store)
    {
        app.MapGet("/render/models", () => Ok(store.Models));
        app.MapPost("/render/generate", async (HttpContext c) =>
        {
            var body = await Body<GenerateIn>(c.Request);
            if (string.IsNullOrWhiteSpace(body.Prompt))
                throw new ApiError(422, "Prompt is required");
            var model = store.GeminiModel(body.Model);
            var (imageSize, aspect) = (body.ImageSize ?? "1K", body.AspectRatio ?? "1:1");
            if (!model.OutputDimensions!.ByImageSize.TryGetValue(imageSize, out var byAspect) || !byAspect.TryGetValue(aspect, out var size))
                throw new ApiError(422, $"{model.DisplayName} does not render {imageSize} at {aspect}");
            return Submitted(store.Submit(User(c), "generate", model.ModelId, model.ImageSizePricing![imageSize],
                () => ResultImages.Render(body.SourceImageBase64, body.UseEdges ? body.EdgesImageBase64 : null, body.Prompt, size)));
        });
        app.MapPost("/render/upscale", async (HttpContext c) =>
        {
            var body = await Body<UpscaleIn>(c.Request);
            var scale = body.Scale ?? 4;
            var pricing = store.Models.Select(m => m.UpscaleScalePricing?.GetValueOrDefault(scale.ToString())).FirstOrDefault(p => p is not null);
            if (pricing is null || body.ImageSize is null || !pricing.TryGetValue(body.ImageSize, out var credits))
                throw new ApiError(422, $"Upscale x{scale} is not offered for image size {body.ImageSize}");
            return Submitted(store.Submit(User(c), "upscale", "fal-ai/esrgan", credits, () => ResultImages.Upscale(body.ImageBase64!, scale)));
        });
        app.MapPost("/render/inpaint", async (HttpContext c) =>
        {
            var body = await Body<InpaintIn>(c.Request);
            var regions = (body.Regions ?? new()).Where(r => !string.IsNullOrWhiteSpace(r.ColorHex)).Select(r => (r.ColorHex!, r.Prompt ?? "")).ToList();
            if (regions.Count == 0)
                throw new ApiError(422, "At least one region is required");
            var model = store.GeminiModel(body.Model);
            return Submitted(store.Submit(User(c), "inpaint", model.ModelId, model.ImageSizePricing!.GetValueOrDefault(body.ImageSize ?? "1K"),
                () => ResultImages.Inpaint(body.ImageBase64!, body.MaskBase64!, regions)));
        });
        app.MapGet("/render/jobs/{id:guid}", (HttpContext c, Guid id) => Ok(store.Poll(User(c), id)));
        app.MapGet("/files/results/{id:guid}.png", (Guid id) => store.ResultPng(id) is { } png
            ? Results.File(png, "image/png")
            : Results.Json(new { Detail = "Result not found" }, Json, statusCode: 404)).AllowAnonymous();

        // "Translation" is deterministic: the trimmed text marked "[en] " (once), priced like the server would.
        app.MapPost("/render/translate", async (HttpRequest r) =>
        {
            var body = await Body<TranslateIn>(r);
            if (string.IsNullOrWhiteSpace(body.Text))
                throw new ApiError(422, "Text is required");
            var text = body.Text.Trim();
            var p = store.Models.First(m => m.TranslationPricing is not null).TranslationPricing!;
            var credits = Math.Max(0, body.ReferenceImageCount) * p["reference_image"]
                + Math.Max(0, body.GeometryControlImageCount) * p["geometry_control"]
                + Math.Ceiling(text.Length / 100m) * p["prompt_100_chars"];
            return Ok(new { TranslatedText = text.StartsWith("[en] ") ? text : "[en] " + text, CreditsUsed = credits });
        });
        app.MapPost("/render/analyze-style", async (HttpRequest r) =>
        {
            var references = (await Body<AnalyzeIn>(r)).ReferenceImageBase64s ?? new();
            if (references.Count == 0)
                throw new ApiError(422, "At least one reference image is required");
            return Ok(new { StyleDescription = ResultImages.DescribeStyle(references), CreditsUsed = 0.1m * references.Count });
        });
    }

    private static void MapPresets(WebApplication app, BackendStore store)
    {
        app.MapGet("/prompt-presets", (HttpContext c) => Ok(new { Items = store.ListPrompts(User(c)) }));
        app.MapPost("/prompt-presets", async (HttpContext c) =>
        {
            var body = await Body<PromptIn>(c.Request);
            return Results.Json(store.CreatePrompt(User(c), body.Name, body.Content), Json, statusCode: 201);
        });
        app.MapPatch("/prompt-presets/{id:guid}", async (HttpContext c, Guid id) =>
        {
            var body = await Body<PromptIn>(c.Request);
            return Ok(store.UpdatePrompt(User(c), id, body.Name, body.Content));
        });
        app.MapDelete("/prompt-presets/{id:guid}", (HttpContext c, Guid id) =>
        {
            store.DeletePrompt(User(c), id);
            return Results.NoContent();
        });
        // Each uploaded .txt file becomes a preset named after the file (suffixed " (2)", ... if the name is taken).
        app.MapPost("/prompt-presets/import", async (HttpContext c) =>
        {
            var files = c.Request.HasFormContentType ? (await c.Request.ReadFormAsync()).Files.GetFiles("files") : [];
            if (files.Count == 0)
                throw new ApiError(422, "No files uploaded");
            var created = new List<PromptPreset>();
            foreach (var file in files)
            {
                using var reader = new StreamReader(file.OpenReadStream());
                var content = (await reader.ReadToEndAsync()).Trim();
                if (content.Length > 0)
                    created.Add(store.CreatePrompt(User(c), Path.GetFileNameWithoutExtension(file.FileName), content, renameOnConflict: true));
            }
            return Ok(new { Items = created });
        });

        app.MapGet("/style-presets", (HttpContext c, string? kind) => Ok(new { Items = store.ListStyles(User(c), kind) }));
        app.MapPost("/style-presets", async (HttpContext c) =>
        {
            var body = await Body<StyleIn>(c.Request);
            return Results.Json(store.CreateStyle(User(c), body.Kind, body.Label, body.PromptText), Json, statusCode: 201);
        });
        app.MapPatch("/style-presets/{id:guid}", async (HttpContext c, Guid id) =>
        {
            var body = await Body<StyleIn>(c.Request);
            return Ok(store.UpdateStyle(User(c), id, body.Label, body.PromptText));
        });
        app.MapDelete("/style-presets/{id:guid}", (HttpContext c, Guid id) =>
        {
            store.DeleteStyle(User(c), id);
            return Results.NoContent();
        });
        app.MapPost("/style-presets/reset", (HttpContext c) =>
        {
            store.ResetStyles(User(c));
            return Results.NoContent();
        });
    }

    private static string User(HttpContext context) => (string)context.Items["email"]!;

    private static IResult Ok(object value) => Results.Json(value, Json);

    private static IResult Submitted(RenderJob job) =>
        Results.Json(new { job.JobId, job.Operation, job.Status }, Json, statusCode: 202);

    // Reads a JSON body written in snake_case or camelCase (keys are turned to snake_case first).
    private static async Task<T> Body<T>(HttpRequest request)
    {
        var node = await JsonNode.ParseAsync(request.Body) ?? throw new ApiError(422, "A JSON body is required");
        return Snake(node).Deserialize<T>(Json)!;
    }

    private static JsonNode Snake(JsonNode node)
    {
        if (node is JsonObject obj)
        {
            foreach (var key in obj.Select(p => p.Key).ToList())
            {
                var value = obj[key];
                if (value is not null)
                    Snake(value);
                var name = JsonNamingPolicy.SnakeCaseLower.ConvertName(key);
                if (name != key)
                {
                    obj.Remove(key);
                    obj[name] = value;
                }
            }
        }
        else if (node is JsonArray array)
        {
            foreach (var item in array.Where(i => i is not null))
                Snake(item!);
        }
        return node;
    }
}
