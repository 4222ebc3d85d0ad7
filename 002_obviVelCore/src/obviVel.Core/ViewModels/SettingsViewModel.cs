/*
 * Backs the Settings screen by combining the signed-in account's email and credit balance, three
 * preset-editing sections, version info and a persisted last-checked timestamp. LoadAsync runs the
 * balance fetch and the three section refreshes concurrently, and only then stamps LastCheckedAt.
 * All three sections share the one preset service, so ResetStylePresetsAsync resets through that
 * service first and then has each section re-read its own kind. Auth changes arrive through an
 * event subscribed in the constructor and removed in Dispose, which also disposes the sections.
 */
namespace obviVel.Core.ViewModels;

using System;
using System.Threading;
using System.Threading.Tasks;
using obviVel.Core.Models;
using obviVel.Core.Services;
using obviVel.Core.Services.Api;

/// <summary>
/// ViewModel for the Settings screen: account info + credit balance + style presets +
/// version footer + check-for-updates button.
/// </summary>
public class SettingsViewModel : ViewModelBase
{
    private readonly IAuthApiClient _api;
    private readonly IAuthService _authService;
    private readonly IApiSettings _apiSettings;
    private readonly ISettingsService _settings;
    private readonly IStylePresetService _stylePresetService;
    /// <summary>
    /// Null means no balance is known, either because the user is logged out or because the last
    /// fetch failed.
    /// </summary>
    private decimal? _creditBalance;

    public SettingsViewModel(
        IAuthApiClient api,
        IAuthService authService,
        IApiSettings apiSettings,
        ISettingsService settings,
        IStylePresetService stylePresetService,
        AssemblyVersionInfo versionInfo)
    {
        _api = api;
        _authService = authService;
        _apiSettings = apiSettings;
        _settings = settings;
        _stylePresetService = stylePresetService;
        VersionInfo = versionInfo;
        // One section per preset kind, all built on the same service instance this class resets.
        Categories = new StylePresetSectionViewModel(
            stylePresetService,
            StylePresetKind.Category);
        Scenes = new StylePresetSectionViewModel(
            stylePresetService,
            StylePresetKind.Scene);
        Styles = new StylePresetSectionViewModel(
            stylePresetService,
            StylePresetKind.Style);
        // The service's event holds a delegate to this instance until Dispose removes it.
        _authService.AuthStateChanged += OnAuthStateChanged;
    }

    /// <summary>
    /// Null whenever logged out, even if the service still has an email value.
    /// </summary>
    public string? UserEmail => _authService.IsLoggedIn ? _authService.UserEmail : null;
    public bool IsLoggedIn => _authService.IsLoggedIn;

    public decimal? CreditBalance
    {
        get => _creditBalance;
        private set => SetProperty(ref _creditBalance, value);
    }

    /// <summary>
    /// Rebuilt from the API settings on every read, so it follows any change to those settings.
    /// </summary>
    public string GetMoreCreditUrl => WebRoutes.CreditPurchaseUrl(_apiSettings);

    public StylePresetSectionViewModel Categories { get; }
    public StylePresetSectionViewModel Scenes { get; }
    public StylePresetSectionViewModel Styles { get; }
    public AssemblyVersionInfo VersionInfo { get; }

    private const string LastUpdateCheckedSettingsKey = "LastUpdateChecked";

    /// <summary>Persisted last successful Check-for-Updates timestamp; blank when never checked.</summary>
    public DateTime? LastCheckedAt
    {
        get
        {
            // An empty stored string is the "never checked" marker written by the setter.
            var raw = _settings.GetString(LastUpdateCheckedSettingsKey, "");
            if (string.IsNullOrEmpty(raw))
            {
                return null;
            }

            // Text that fails to parse also reads as null instead of throwing.
            return DateTime.TryParse(raw, out var parsed) ? parsed : null;
        }
        private set
        {
            if (value is null)
            {
                _settings.SetString(LastUpdateCheckedSettingsKey, "");
            }
            else
            {
                // The round-trip "o" format keeps the full precision and Kind, so the getter's
                // TryParse can read it back.
                _settings.SetString(LastUpdateCheckedSettingsKey, value.Value.ToString("o"));
            }

            // Each write is saved at once, and the change notification is raised by hand because
            // this property has no backing field for SetProperty.
            _settings.Save();
            OnPropertyChanged(nameof(LastCheckedAt));
        }
    }

    /// <summary>Fetch account-level info (currently credits) and refresh each preset section in parallel. Non-fatal on failure.</summary>
    public async Task LoadAsync(CancellationToken ct = default)
    {
        // None of these four tasks lets an exception out, since each one catches its own, so the
        // timestamp below is normally reached even after partial failures.
        await Task.WhenAll(
            RefreshBalanceAsync(ct),
            Categories.RefreshAsync(ct),
            Scenes.RefreshAsync(ct),
            Styles.RefreshAsync(ct)).ConfigureAwait(true);
        // Written only after every task above has finished. ConfigureAwait(true) brings the code
        // back to the captured context for this write.
        LastCheckedAt = DateTime.Now;
    }

    /// <summary>Reset every preset store back to the bundled defaults, then refresh.</summary>
    public async Task ResetStylePresetsAsync(CancellationToken ct = default)
    {
        // The reset must finish before the refreshes start, otherwise the sections could re-read
        // the old presets.
        await _stylePresetService.ResetAsync(ct).ConfigureAwait(true);
        await Task.WhenAll(
            Categories.RefreshAsync(ct),
            Scenes.RefreshAsync(ct),
            Styles.RefreshAsync(ct)).ConfigureAwait(true);
    }

    public async Task RefreshBalanceAsync(CancellationToken ct = default)
    {
        // When logged out, the balance is cleared without calling the API.
        if (!_authService.IsLoggedIn)
        {
            CreditBalance = null;
            return;
        }
        try
        {
            // Any exception is caught below, including cancellation from ct, and each one leaves
            // the balance null.
            CreditBalance = await _api.GetBalanceAsync(ct).ConfigureAwait(true);
        }
        catch (Exception)
        {
            // Non-fatal — the account section just shows blank.
            CreditBalance = null;
        }
    }

    /// <summary>
    /// Only the two auth-derived properties are re-announced; CreditBalance is left unchanged here.
    /// </summary>
    private void OnAuthStateChanged()
    {
        OnPropertyChanged(nameof(UserEmail));
        OnPropertyChanged(nameof(IsLoggedIn));
    }

    public override void Dispose()
    {
        // Unsubscribes before disposing the sections so that an auth event cannot reach a
        // half-disposed object.
        _authService.AuthStateChanged -= OnAuthStateChanged;
        Categories.Dispose();
        Scenes.Dispose();
        Styles.Dispose();
        base.Dispose();
    }
}
