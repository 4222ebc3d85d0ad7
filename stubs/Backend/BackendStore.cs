// Stands in for the obviVel backend's data: accounts, tokens, balances, presets, models and render jobs (in memory).
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace obviVel.Backend;

public sealed class ApiError(int status, string detail) : Exception(detail)
{
    public int Status { get; } = status;
}

public sealed class BackendOptions
{
    public List<(string Email, string Password)> Accounts { get; } = new();
    public int AccessLifetimeSeconds { get; } = 900;
    public int RefreshLifetimeSeconds { get; } = 30 * 24 * 3600;
    public int JobPolls { get; set; } = 4;

    // Takes the stand-in's own options out of args and leaves the rest (e.g. --urls) for ASP.NET Core.
    public static BackendOptions Parse(string[] args, out string[] rest)
    {
        var options = new BackendOptions();
        var left = new List<string>();
        for (var i = 0; i < args.Length; i++)
        {
            var value = i + 1 < args.Length ? args[i + 1] : "";
            switch (args[i])
            {
                case "--account": options.AddAccount(value); i++; break;
                case "--accounts-file":
                    foreach (var line in File.ReadAllLines(value).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith('#')))
                        options.AddAccount(line);
                    i++;
                    break;
                case "--job-polls": options.JobPolls = Math.Max(1, int.Parse(value)); i++; break;
                default: left.Add(args[i]); break;
            }
        }
        rest = left.ToArray();
        return options;
    }

    private void AddAccount(string spec)
    {
        var colon = spec.IndexOf(':');
        if (colon <= 0)
            throw new ArgumentException($"Account '{spec}' must be written email:password");
        Accounts.Add((spec[..colon], spec[(colon + 1)..]));
    }
}

public sealed class PromptPreset
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public string Content { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}

public sealed class StylePreset
{
    public Guid Id { get; set; }
    public string Kind { get; set; } = "";
    public string Label { get; set; } = "";
    public string PromptText { get; set; } = "";
    public int SortOrder { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}

public sealed class RenderJob
{
    public Guid JobId { get; set; }
    public string Operation { get; set; } = "";
    public string Status { get; set; } = "queued";
    public int Progress { get; set; }
    public string? StatusText { get; set; }
    public decimal? CreditsUsed { get; set; }
    public string? ModelUsed { get; set; }
    public string? ErrorCode { get; set; }
    public string? ErrorDetail { get; set; }
    public string? ResultUrl { get; set; }
    public string? ResultStorageKey { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public DateTimeOffset? CompletedAt { get; set; }
    [JsonIgnore] public string Owner { get; set; } = "";
    [JsonIgnore] public int Polls { get; set; }
    [JsonIgnore] public byte[]? Result { get; set; }
    [JsonIgnore] public (string Code, string Detail)? Failure { get; set; }
}

public sealed record Dims(int Width, int Height);
public sealed record OutputDimensions(Dictionary<string, Dictionary<string, Dims>> ByImageSize);
public sealed record ModelInfo(
    string ModelId, string Provider, string DisplayName, bool IsActive,
    string[]? SupportedImageSizes = null, string? DefaultImageSize = null,
    Dictionary<string, decimal>? ImageSizePricing = null,
    Dictionary<string, Dictionary<string, decimal>>? UpscaleScalePricing = null,
    Dictionary<string, decimal>? TranslationPricing = null,
    OutputDimensions? OutputDimensions = null);

public sealed class BackendStore
{
    private sealed class Account
    {
        public Guid Id { get; } = Guid.NewGuid();
        public required string Email { get; init; }
        public required string Password { get; init; }
        public decimal Balance { get; set; }
        public DateTime CreatedAt { get; } = DateTime.UtcNow;
        public List<PromptPreset> Prompts { get; } = new();
        public List<StylePreset> Styles { get; set; } = DefaultStyles();
    }

    private sealed class Session
    {
        public required string Email { get; init; }
        public required string Access { get; init; }
        public required string Refresh { get; init; }
        public DateTime AccessExpiry { get; set; }
        public DateTime RefreshExpiry { get; set; }
    }

    private readonly object _lock = new();
    private readonly BackendOptions _options;
    private readonly Dictionary<string, Account> _accounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<Session> _sessions = new();
    private readonly Dictionary<Guid, RenderJob> _jobs = new();
    private (string Code, string Detail)? _failNext;

    public BackendStore(BackendOptions options)
    {
        _options = options;
        foreach (var (email, password) in options.Accounts)
            AddAccount(email, password);
    }

    public IReadOnlyList<ModelInfo> Models { get; } = SeedModels();

    public bool HasAccounts => _accounts.Count > 0;

    // In-process controls for tests: the billing stand-in stays unpaid unless a test sets a balance.
    public void AddAccount(string email, string password)
    {
        lock (_lock) _accounts[email] = new Account { Email = email, Password = password };
    }

    public void SetBalance(string email, decimal balance)
    {
        lock (_lock) _accounts[email].Balance = balance;
    }

    public void ExpireAccessTokens()
    {
        lock (_lock) _sessions.ForEach(s => s.AccessExpiry = DateTime.UtcNow.AddSeconds(-1));
    }

    public void ExpireRefreshTokens()
    {
        lock (_lock) _sessions.ForEach(s => s.AccessExpiry = s.RefreshExpiry = DateTime.UtcNow.AddSeconds(-1));
    }

    public void FailNextJob(string errorCode, string detail)
    {
        lock (_lock) _failNext = (errorCode, detail);
    }

    public object Login(string? email, string? password)
    {
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(password))
            throw new ApiError(422, "Email and password are required");
        lock (_lock)
        {
            if (!_accounts.TryGetValue(email.Trim(), out var account) || account.Password != password)
                throw new ApiError(401, "Invalid email or password");
            return NewSession(account.Email);
        }
    }

    public object Refresh(string? refreshToken)
    {
        lock (_lock)
        {
            var session = _sessions.FirstOrDefault(s => s.Refresh == refreshToken && s.RefreshExpiry > DateTime.UtcNow)
                ?? throw new ApiError(401, "Refresh token is invalid or expired");
            _sessions.Remove(session);
            return NewSession(session.Email);
        }
    }

    public void Logout(string? refreshToken, string? accessToken)
    {
        lock (_lock) _sessions.RemoveAll(s => s.Refresh == refreshToken || s.Access == accessToken);
    }

    public string? Authenticate(string? accessToken)
    {
        lock (_lock)
            return _sessions.FirstOrDefault(s => s.Access == accessToken && s.AccessExpiry > DateTime.UtcNow)?.Email;
    }

    public object Me(string email)
    {
        lock (_lock)
        {
            var a = _accounts[email];
            return new { a.Id, a.Email, IsActive = true, a.CreatedAt };
        }
    }

    public decimal Balance(string email)
    {
        lock (_lock) return _accounts[email].Balance;
    }

    private object NewSession(string email)
    {
        var now = DateTime.UtcNow;
        var session = new Session
        {
            Email = email,
            Access = Token(),
            Refresh = Token(),
            AccessExpiry = now.AddSeconds(_options.AccessLifetimeSeconds),
            RefreshExpiry = now.AddSeconds(_options.RefreshLifetimeSeconds),
        };
        _sessions.Add(session);
        return new
        {
            Success = true,
            AccessToken = session.Access,
            RefreshToken = session.Refresh,
            TokenType = "bearer",
            ExpiresIn = _options.AccessLifetimeSeconds,
            RefreshExpiresIn = _options.RefreshLifetimeSeconds,
        };
    }

    private static string Token() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    // ---- prompt presets (unique names per account, newest first)

    public List<PromptPreset> ListPrompts(string email)
    {
        lock (_lock) return _accounts[email].Prompts.OrderByDescending(p => p.CreatedAt).ToList();
    }

    public PromptPreset CreatePrompt(string email, string? name, string? content, bool renameOnConflict = false)
    {
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(content))
            throw new ApiError(422, "Name and content are required");
        lock (_lock)
        {
            var prompts = _accounts[email].Prompts;
            var unique = name.Trim();
            for (var n = 2; prompts.Any(p => SameText(p.Name, unique)); n++)
            {
                if (!renameOnConflict)
                    throw new ApiError(409, $"A prompt preset named '{unique}' already exists");
                unique = $"{name.Trim()} ({n})";
            }
            var now = DateTimeOffset.UtcNow;
            var preset = new PromptPreset { Id = Guid.NewGuid(), Name = unique, Content = content, CreatedAt = now, UpdatedAt = now };
            prompts.Add(preset);
            return preset;
        }
    }

    public PromptPreset UpdatePrompt(string email, Guid id, string? name, string? content)
    {
        lock (_lock)
        {
            var prompts = _accounts[email].Prompts;
            var preset = prompts.FirstOrDefault(p => p.Id == id) ?? throw new ApiError(404, "Prompt preset not found");
            if (name is not null && prompts.Any(p => p.Id != id && SameText(p.Name, name)))
                throw new ApiError(409, $"A prompt preset named '{name.Trim()}' already exists");
            if (!string.IsNullOrWhiteSpace(name))
                preset.Name = name.Trim();
            if (!string.IsNullOrWhiteSpace(content))
                preset.Content = content;
            preset.UpdatedAt = DateTimeOffset.UtcNow;
            return preset;
        }
    }

    public void DeletePrompt(string email, Guid id)
    {
        lock (_lock)
        {
            if (_accounts[email].Prompts.RemoveAll(p => p.Id == id) == 0)
                throw new ApiError(404, "Prompt preset not found");
        }
    }

    // ---- style presets (unique prompt text per kind and account)

    public List<StylePreset> ListStyles(string email, string? kind)
    {
        lock (_lock)
        {
            return _accounts[email].Styles
                .Where(s => kind is null || s.Kind == kind)
                .OrderBy(s => KindOrder(s.Kind)).ThenBy(s => s.SortOrder).ThenBy(s => s.CreatedAt)
                .ToList();
        }
    }

    public StylePreset CreateStyle(string email, string? kind, string? label, string? promptText)
    {
        if (KindOrder(kind) < 0)
            throw new ApiError(422, "Kind must be category, scene or style");
        if (string.IsNullOrWhiteSpace(label) || string.IsNullOrWhiteSpace(promptText))
            throw new ApiError(422, "Label and prompt text are required");
        lock (_lock)
        {
            var styles = _accounts[email].Styles;
            if (styles.Any(s => s.Kind == kind && SameText(s.PromptText, promptText)))
                throw new ApiError(409, "A style preset with this prompt already exists");
            var now = DateTimeOffset.UtcNow;
            var preset = new StylePreset
            {
                Id = Guid.NewGuid(),
                Kind = kind!,
                Label = label.Trim(),
                PromptText = promptText.Trim(),
                SortOrder = styles.Where(s => s.Kind == kind).Select(s => s.SortOrder + 1).DefaultIfEmpty(0).Max(),
                CreatedAt = now,
                UpdatedAt = now,
            };
            styles.Add(preset);
            return preset;
        }
    }

    public StylePreset UpdateStyle(string email, Guid id, string? label, string? promptText)
    {
        lock (_lock)
        {
            var styles = _accounts[email].Styles;
            var preset = styles.FirstOrDefault(s => s.Id == id) ?? throw new ApiError(404, "Style preset not found");
            if (promptText is not null && styles.Any(s => s.Id != id && s.Kind == preset.Kind && SameText(s.PromptText, promptText)))
                throw new ApiError(409, "A style preset with this prompt already exists");
            if (!string.IsNullOrWhiteSpace(label))
                preset.Label = label.Trim();
            if (!string.IsNullOrWhiteSpace(promptText))
                preset.PromptText = promptText.Trim();
            preset.UpdatedAt = DateTimeOffset.UtcNow;
            return preset;
        }
    }

    public void DeleteStyle(string email, Guid id)
    {
        lock (_lock)
        {
            if (_accounts[email].Styles.RemoveAll(s => s.Id == id) == 0)
                throw new ApiError(404, "Style preset not found");
        }
    }

    public void ResetStyles(string email)
    {
        lock (_lock) _accounts[email].Styles = DefaultStyles();
    }

    private static int KindOrder(string? kind) => Array.IndexOf(new[] { "category", "scene", "style" }, kind);

    private static bool SameText(string a, string b) => string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    private static List<StylePreset> DefaultStyles()
    {
        var seeded = new DateTimeOffset(2026, 5, 9, 0, 2, 0, TimeSpan.Zero);
        (string Kind, string Label, string Prompt)[] rows =
        [
            ("category", "Architecture", "Architecture"),
            ("category", "Product/Jewelry", "Product/Jewelry"),
            ("category", "Vehicle/Car", "Vehicle/Car"),
            ("scene", "Exterior", "architectural photography, building exterior, daylight, outdoor surroundings"),
            ("scene", "Interior", "interior design photography, indoor lighting, room details, architectural interior"),
            ("scene", "Studio", "studio lighting, clean background, product photography, soft shadows, high-end display"),
            ("style", "Realism", "photorealistic, cinematic lighting, ultra-resolution, masterpiece"),
            ("style", "Watercolor", "watercolor painting, soft edges, artistic, vibrant"),
            ("style", "Sketch", "pencil sketch, hand-drawn, architectural drawing, clean lines"),
            ("style", "Ink", "ink wash painting, traditional, high contrast, artistic"),
            ("style", "Oil", "oil painting, thick brushstrokes, textured, masterpiece"),
            ("style", "Clay", "clay model, matte finish, sculptural, detailed"),
        ];
        return rows.Select((r, i) =>
        {
            var d = "123456789abc"[i];
            return new StylePreset
            {
                Id = Guid.Parse($"{new string(d, 8)}-{new string(d, 4)}-4{new string(d, 3)}-8{new string(d, 3)}-{new string(d, 12)}"),
                Kind = r.Kind,
                Label = r.Label,
                PromptText = r.Prompt,
                SortOrder = rows.Take(i).Count(x => x.Kind == r.Kind),
                CreatedAt = seeded,
                UpdatedAt = seeded,
            };
        }).ToList();
    }

    // ---- models and jobs

    private static IReadOnlyList<ModelInfo> SeedModels()
    {
        static Dictionary<string, Dims> Aspects(int square, int wideW, int wideH, int stdW, int stdH, int k = 1) => new()
        {
            ["1:1"] = new(square * k, square * k),
            ["16:9"] = new(wideW * k, wideH * k),
            ["9:16"] = new(wideH * k, wideW * k),
            ["4:3"] = new(stdW * k, stdH * k),
            ["3:4"] = new(stdH * k, stdW * k),
        };
        static ModelInfo Gemini(string id, string name, string[] sizes, decimal[] prices, Dictionary<string, decimal>? translation = null)
        {
            var bySize = new Dictionary<string, Dictionary<string, Dims>>
            {
                ["512"] = Aspects(512, 688, 384, 600, 448),
                ["1K"] = id == "gemini-2.5-flash-image" ? Aspects(1024, 1344, 768, 1184, 864) : Aspects(1024, 1376, 768, 1200, 896),
                ["2K"] = Aspects(1024, 1376, 768, 1200, 896, 2),
                ["4K"] = Aspects(1024, 1376, 768, 1200, 896, 4),
            };
            return new ModelInfo(id, "gemini", name, true, sizes, sizes.Contains("1K") ? "1K" : sizes[0],
                sizes.Zip(prices).ToDictionary(p => p.First, p => p.Second),
                TranslationPricing: translation,
                OutputDimensions: new OutputDimensions(sizes.ToDictionary(s => s, s => bySize[s])));
        }
        return
        [
            Gemini("gemini-2.5-flash-image", "NanoBanana", ["1K"], [1.5m]),
            Gemini("gemini-3.1-flash-lite-image", "NanoBanana 2 Lite", ["1K"], [1m]),
            Gemini("gemini-3.1-flash-image", "NanoBanana 2", ["512", "1K", "2K", "4K"], [1m, 2m, 3m, 5m],
                new() { ["reference_image"] = 0.1m, ["geometry_control"] = 0.1m, ["prompt_100_chars"] = 0.1m }),
            Gemini("gemini-3-pro-image", "NanoBanana Pro", ["1K", "2K", "4K"], [4m, 6m, 10m]),
            new ModelInfo("fal-ai/esrgan", "fal", "ESRGAN", true, UpscaleScalePricing: new()
            {
                ["2"] = new() { ["512"] = 0.5m, ["1K"] = 1m, ["2K"] = 2m, ["4K"] = 4m },
                ["4"] = new() { ["512"] = 1m, ["1K"] = 2m },
            }),
        ];
    }

    public ModelInfo GeminiModel(string? id) =>
        Models.FirstOrDefault(m => m.Provider == "gemini" && m.ModelId == id) ?? throw new ApiError(422, $"Unknown model '{id}'");

    public RenderJob Submit(string email, string operation, string model, decimal credits, Func<byte[]> compute)
    {
        var now = DateTimeOffset.UtcNow;
        var job = new RenderJob
        {
            JobId = Guid.NewGuid(), Operation = operation, Owner = email, ModelUsed = model,
            CreditsUsed = credits, CreatedAt = now, UpdatedAt = now, StatusText = "Queued",
        };
        lock (_lock)
        {
            job.Failure = _failNext;
            _failNext = null;
        }
        if (job.Failure is null)
            job.Result = compute();
        lock (_lock) _jobs[job.JobId] = job;
        return job;
    }

    // Each poll moves the job on: queued, running with rising progress, then succeeded (or failed).
    public RenderJob Poll(string email, Guid id)
    {
        lock (_lock)
        {
            if (!_jobs.TryGetValue(id, out var job) || job.Owner != email)
                throw new ApiError(404, "Job not found");
            if (job.Status is "succeeded" or "failed")
                return job;
            job.Polls++;
            job.UpdatedAt = DateTimeOffset.UtcNow;
            if (job.Polls >= _options.JobPolls && job.Failure is { } failure)
            {
                (job.Status, job.StatusText, job.ErrorCode, job.ErrorDetail, job.CreditsUsed) = ("failed", "Failed", failure.Code, failure.Detail, 0);
            }
            else if (job.Polls >= _options.JobPolls)
            {
                (job.Status, job.Progress, job.StatusText, job.CompletedAt) = ("succeeded", 100, "Done", job.UpdatedAt);
                job.ResultUrl = $"/files/results/{job.JobId:D}.png";
                job.ResultStorageKey = $"results/{job.JobId:D}.png";
            }
            else if (job.Polls > 1)
            {
                (job.Status, job.Progress, job.StatusText) = ("running", (job.Polls - 1) * 100 / _options.JobPolls, "Rendering");
            }
            return job;
        }
    }

    public byte[]? ResultPng(Guid id)
    {
        lock (_lock)
            return _jobs.TryGetValue(id, out var job) && job.Status == "succeeded" ? job.Result : null;
    }
}
