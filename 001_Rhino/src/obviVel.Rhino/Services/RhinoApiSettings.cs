/*
 * Holds the backend URLs and the sign-in session, reading them from an ISettingsService once in
 * Load and writing changes back into the same service. Load can first seed missing URL keys, then
 * decrypts both tokens and parses both expiries into memory. The ApiBaseUrl and UserEmail setters,
 * SetTokens and ClearTokens write into the service but never call Save, so persisting is left to
 * the caller. Tokens go through AesStringCipher with the key from TokenKey, and expiries are
 * stored as round-trip "o" strings in UTC.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using obviVel.Core.Services;
using obviVel.Core.Utilities;

namespace obviVel.Rhino.Services;

/// <summary>
/// Backend addresses and the signed-in session, kept in the plug-in settings.
/// Tokens are stored AES-encrypted with a random key of the user's, kept in its own file outside
/// the settings, so the settings file alone does not give them.
/// </summary>
public sealed class RhinoApiSettings : IApiSettings
{
    /// <summary>
    /// Used both as the seeded value and as the fallback whenever a URL key reads empty.
    /// </summary>
    private const string DefaultBaseUrl = "http://localhost:8000";
    // Reads tokens stored before the key file; nothing is written with it.
    private static readonly byte[] LegacyTokenKey = SHA256.HashData(
        Encoding.UTF8.GetBytes($"obviVel.Rhino.Tokens|{Environment.UserName}|{Environment.MachineName}"));

    private readonly ISettingsService _settings;
    private string _apiBaseUrl = DefaultBaseUrl;
    private string? _userEmail;

    /// <summary>
    /// Private so instances come only from Load, whose object initializer can set the private-init
    /// and private-set members.
    /// </summary>
    private RhinoApiSettings(ISettingsService settings)
    {
        _settings = settings;
    }

    public static RhinoApiSettings Load(ISettingsService settings, bool seedDefaults)
    {
        // Only empty or missing keys are seeded, so a stored ApiBaseUrl survives while a missing
        // WebBaseUrl gets DefaultBaseUrl; Save runs only when at least one key was written.
        if (seedDefaults)
        {
            var seeded = false;
            foreach (var key in new[] { "ApiBaseUrl", "WebBaseUrl" })
            {
                if (!string.IsNullOrEmpty(settings.GetString(key)))
                    continue;
                settings.SetString(key, DefaultBaseUrl);
                seeded = true;
            }
            if (seeded)
                settings.Save();
        }

        return new RhinoApiSettings(settings)
        {
            _apiBaseUrl = settings.GetString("ApiBaseUrl", DefaultBaseUrl),
            WebBaseUrl = settings.GetString("WebBaseUrl", DefaultBaseUrl),
            AccessToken = ReadToken(settings, "AccessToken"),
            RefreshToken = ReadToken(settings, "RefreshToken"),
            AccessTokenExpiry = ReadDate(settings, "AccessTokenExpiry"),
            RefreshTokenExpiry = ReadDate(settings, "RefreshTokenExpiry"),
            _userEmail = NullIfEmpty(settings.GetString("UserEmail"))
        };
    }

    public string ApiBaseUrl
    {
        get => _apiBaseUrl;
        set
        {
            // Updates the cached value and the settings together; nothing is persisted until Save
            // is called.
            _apiBaseUrl = value;
            _settings.SetString("ApiBaseUrl", value);
        }
    }

    /// <summary>
    /// Fixed after Load: no member writes it back to the settings.
    /// </summary>
    public string WebBaseUrl { get; private init; } = DefaultBaseUrl;

    public string? AccessToken { get; private set; }
    public string? RefreshToken { get; private set; }
    /// <summary>
    /// DateTime.MinValue when absent or unreadable, which makes IsLoggedIn and CanRefresh false.
    /// </summary>
    public DateTime AccessTokenExpiry { get; private set; }
    public DateTime RefreshTokenExpiry { get; private set; }

    public string? UserEmail
    {
        get => _userEmail;
        set
        {
            _userEmail = NullIfEmpty(value);
            _settings.SetString("UserEmail", _userEmail ?? "");
        }
    }

    /// <summary>
    /// A stored token whose expiry has passed counts as logged out, so callers can check CanRefresh
    /// next.
    /// </summary>
    public bool IsLoggedIn => !string.IsNullOrEmpty(AccessToken) && DateTime.UtcNow < AccessTokenExpiry;
    public bool CanRefresh => !string.IsNullOrEmpty(RefreshToken) && DateTime.UtcNow < RefreshTokenExpiry;

    public event Action? TokensCleared;

    public void SetTokens(string accessToken, string refreshToken, int expiresInSeconds, int refreshExpiresInSeconds)
    {
        // Both expiries share one "now"; for example, 3600 and 86400 seconds give one hour and one
        // day from the same instant, and zero or negative values give tokens that are already
        // expired.
        var now = DateTime.UtcNow;
        AccessToken = accessToken;
        RefreshToken = refreshToken;
        AccessTokenExpiry = now.AddSeconds(expiresInSeconds);
        RefreshTokenExpiry = now.AddSeconds(refreshExpiresInSeconds);
        WriteSession();
    }

    public void ClearTokens()
    {
        AccessToken = null;
        RefreshToken = null;
        AccessTokenExpiry = DateTime.MinValue;
        RefreshTokenExpiry = DateTime.MinValue;
        // Goes through the UserEmail setter, so "" is written to the settings as well.
        UserEmail = null;
        WriteSession();
        // Raised after the cleared session has been written, so handlers see the signed-out state.
        TokensCleared?.Invoke();
    }

    public void Save() => _settings.Save();

    private void WriteSession()
    {
        // A null token is written as "", which ReadToken turns back into null; TokenKey runs once
        // for each token.
        _settings.SetString("AccessToken", AccessToken == null ? "" : AesStringCipher.Encrypt(AccessToken, TokenKey()));
        _settings.SetString("RefreshToken", RefreshToken == null ? "" : AesStringCipher.Encrypt(RefreshToken, TokenKey()));
        _settings.SetString("AccessTokenExpiry", AccessTokenExpiry.ToString("o", CultureInfo.InvariantCulture));
        _settings.SetString("RefreshTokenExpiry", RefreshTokenExpiry.ToString("o", CultureInfo.InvariantCulture));
    }

    private static string? ReadToken(ISettingsService settings, string key)
    {
        var stored = settings.GetString(key);
        if (string.IsNullOrEmpty(stored))
            return null;
        try
        {
            // The prefix picks the key: prefixed values use the key file, and anything else is
            // read with LegacyTokenKey.
            return AesStringCipher.Decrypt(stored,
                stored.StartsWith(AesStringCipher.AuthenticatedPrefix, StringComparison.Ordinal) ? TokenKey() : LegacyTokenKey);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            // Written on another machine or account, or with a key file since lost: the session has to start over.
            return null;
        }
    }

    // Made once per user in the local application data folder, readable by the owner only where the system has file modes.
    private static byte[] TokenKey()
    {
        // SpecialFolderOption.Create makes the base folder if needed, and the "obviVel" subfolder
        // is created below before writing.
        var path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "obviVel", "token.key");
        // An existing file is returned as it is, so every later encrypt and decrypt uses the same
        // bytes.
        if (File.Exists(path))
            return File.ReadAllBytes(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // 32 random bytes, the size of an AES-256 key.
        var key = RandomNumberGenerator.GetBytes(32);
        // CreateNew throws if another process creates the file between the existence check and
        // this open.
        using var file = new FileStream(path, new FileStreamOptions
        {
            Mode = FileMode.CreateNew,
            Access = FileAccess.Write,
            UnixCreateMode = OperatingSystem.IsWindows() ? null : UnixFileMode.UserRead | UnixFileMode.UserWrite,
        });
        file.Write(key);
        return key;
    }

    private static DateTime ReadDate(ISettingsService settings, string key)
    {
        // RoundtripKind keeps the UTC kind that the "o" format records, so comparisons with UtcNow
        // hold after a reload.
        return DateTime.TryParse(settings.GetString(key), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var value)
            ? value
            : DateTime.MinValue;
    }

    /// <summary>
    /// Maps the "" stored for a cleared email back to null.
    /// </summary>
    private static string? NullIfEmpty(string? value) => string.IsNullOrEmpty(value) ? null : value;
}
