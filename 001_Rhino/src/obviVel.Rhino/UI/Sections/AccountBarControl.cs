/*
 * Builds a horizontal account row whose controls mirror the view model's login state, user e-mail
 * and credit balance. A ViewBinder reruns UpdateAccountUi whenever any of those three properties
 * changes, and ApplyTheme recolors the pills before rerunning it with the given mode. Clicks lead
 * to logout, the login or settings dialogs, or browser pages. The view model can also request a
 * login dialog, which is marshalled onto the UI thread. Dispose detaches that event and the
 * binder.
 */
using System;
using System.Diagnostics;
using obviVel.Core.Services;
using obviVel.Core.ViewModels;
using obviVel.Rhino.UI.Bindings;
using obviVel.Rhino.UI.Controls;
using Eto.Drawing;
using Eto.Forms;
using Microsoft.Extensions.DependencyInjection;

namespace obviVel.Rhino.UI.Sections;

/// <summary>Account chrome row: login pill, credit balance, settings, and login/logout.</summary>
internal sealed class AccountBarControl : Panel
{
    /// <summary>
    /// Kept for click time: it supplies the dialog view models through ActivatorUtilities and the
    /// IApiSettings used to build web URLs.
    /// </summary>
    private readonly IServiceProvider _services;
    private readonly MainPanelViewModel _viewModel;
    private readonly ViewBinder _binder;
    private readonly RoundedButton _accountPill;
    private readonly RoundedButton _creditPill;
    private readonly RoundedButton _settingsBtn;
    private readonly RoundedButton _accountBtn;

    public AccountBarControl(IServiceProvider services, MainPanelViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(viewModel);

        _services = services;
        _viewModel = viewModel;

        // This pill is the expanding item in the row below, so it takes the width left over by the
        // fixed-size controls; its text and badge are overwritten by UpdateAccountUi.
        _accountPill = new RoundedButton
        {
            Icon = "user",
            Text = "",
            Height = 25,
            Width = 0,
            Radius = 12.5f,
            Bold = false,
            ShowBackground = true,
            ShowBorder = false,
            BackgroundColor = ThemePalette.PillBackground(ThemeHelper.IsDarkMode),
            TextColor = ThemePalette.MutedText(ThemeHelper.IsDarkMode),
            IconSize = 13,
            IconTextGap = 6,
            LeftBadgeColor = AccountBadgeColorLoggedOut(ThemeHelper.IsDarkMode)
        };

        // Starts hidden; UpdateAccountUi shows it only once CreditBalance has a value.
        _creditPill = new RoundedButton
        {
            Icon = "plus",
            Text = "",
            Height = 25,
            Width = 76,
            Radius = 12.5f,
            Bold = true,
            ShowBackground = true,
            ShowBorder = false,
            BackgroundColor = ThemePalette.PillBackground(ThemeHelper.IsDarkMode),
            TextColor = ThemePalette.PrimaryText(ThemeHelper.IsDarkMode),
            IconSize = 11,
            IconTextGap = 5,
            LeftBadgeColor = CreditBadgeColor(ThemeHelper.IsDarkMode),
            ToolTip = Localization.Get("CreditTooltip"),
            Visible = false
        };

        _settingsBtn = RoundedButton.CreateIconButton(
            "gear",
            Localization.Get("SettingsTooltip"),
            diameter: 24
        );
        _accountBtn = RoundedButton.CreateIconButton(
            "login",
            Localization.Get("LoginAction"),
            diameter: 24
        );

        Content = new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Padding = new Padding(2, 2),
            VerticalContentAlignment = VerticalAlignment.Center,
            Items =
            {
                new StackLayoutItem(_accountPill, true),
                _creditPill,
                _settingsBtn,
                _accountBtn
            }
        };

        _accountBtn.Click += (_, _) => OnAccountButtonClicked();
        _settingsBtn.Click += (_, _) => OnSettingsClicked();
        _accountPill.Click += (_, _) => OnAccountPillClicked();
        _creditPill.Click += (_, _) => OpenBillingPage();
        // Lets the view model ask for a login dialog; Dispose removes this subscription.
        _viewModel.LoginRequested += OnLoginRequested;

        // One handler serves all three properties because the label, badge, button icon and credit
        // pill are all recomputed together from the current view-model state.
        _binder = new ViewBinder(_viewModel);
        _binder.BindAny(
            [
                nameof(MainPanelViewModel.IsLoggedIn),
                nameof(MainPanelViewModel.UserEmail),
                nameof(MainPanelViewModel.CreditBalance)
            ],
            UpdateAccountUi
        );

        // Fills the controls from the state that exists at construction.
        UpdateAccountUi();
    }

    /// <summary>
    /// Sets only the colors that UpdateAccountUi never touches, then passes the same flag on so the
    /// state-dependent badge and button text match the requested mode rather than the host's
    /// current mode.
    /// </summary>
    public void ApplyTheme(bool dark)
    {
        BackgroundColor = ThemePalette.PanelBackground(dark);
        _accountPill.BackgroundColor = ThemePalette.PillBackground(dark);
        _accountPill.TextColor = ThemePalette.MutedText(dark);
        _creditPill.BackgroundColor = ThemePalette.PillBackground(dark);
        _creditPill.TextColor = ThemePalette.PrimaryText(dark);
        _creditPill.LeftBadgeColor = CreditBadgeColor(dark);
        UpdateAccountUi(dark);
    }

    /// <summary>
    /// Used by the binder and the constructor, which have no explicit theme flag and so read the
    /// host's dark-mode setting.
    /// </summary>
    private void UpdateAccountUi() => UpdateAccountUi(ThemeHelper.IsDarkMode);

    private void UpdateAccountUi(bool dark)
    {
        var loggedIn = _viewModel.IsLoggedIn;
        // Logged in with a null e-mail gives an empty label; logged out gives the localized
        // "LoginRequired" text, which is also used as the tooltip.
        var accountLabel = loggedIn ? _viewModel.UserEmail ?? "" : Localization.Get("LoginRequired");
        _accountPill.Text = accountLabel;
        _accountPill.ToolTip = accountLabel;
        _accountPill.LeftBadgeColor = loggedIn
            ? AccountBadgeColorLoggedIn()
            : AccountBadgeColorLoggedOut(dark);
        _accountBtn.Icon = loggedIn ? "logout" : "login";
        _accountBtn.ToolTip = Localization.Get(loggedIn ? "Logout" : "LoginAction");
        _accountBtn.TextColor = ThemePalette.PrimaryText(dark);

        // A null balance hides the pill and blanks its text; any value shows it formatted by
        // FormatCredits.
        var hasCredit = _viewModel.CreditBalance.HasValue;
        _creditPill.Visible = hasCredit;
        _creditPill.Text = hasCredit ? _viewModel.CreditBalance!.Value.FormatCredits() : "";

        // Repaints the three buttons whose text, badge, icon or tooltip may have changed.
        _accountPill.Invalidate();
        _creditPill.Invalidate();
        _accountBtn.Invalidate();
    }

    /// <summary>
    /// The same button acts as logout or login depending on the current state, matching the icon
    /// that UpdateAccountUi sets.
    /// </summary>
    private void OnAccountButtonClicked()
    {
        if (_viewModel.IsLoggedIn)
            _viewModel.LogoutCommand.Execute(null);
        else
            ShowLoginDialog();
    }

    private void OnSettingsClicked()
    {
        // A fresh SettingsViewModel is resolved from the container for each opening, and the
        // dialog is disposed when the method exits.
        using var dialog = new SettingsDialogView(
            ActivatorUtilities.CreateInstance<SettingsViewModel>(_services)
        );
        dialog.ShowModal(this);
        // Runs after the modal dialog closes, whatever its result, so the balance is re-fetched
        // after every settings visit.
        _viewModel.RefreshBalanceCommand.Execute(null);
    }

    private void OnAccountPillClicked()
    {
        if (!_viewModel.IsLoggedIn)
        {
            ShowLoginDialog();
            return;
        }

        OpenDashboardPage();
    }

    private void OpenBillingPage()
    {
        // Clicks while logged out are ignored.
        if (!_viewModel.IsLoggedIn)
            return;

        var apiSettings = _services.GetRequiredService<IApiSettings>();
        OpenWebPage(WebRoutes.CreditPurchaseUrl(apiSettings));
    }

    private void OpenDashboardPage()
    {
        var apiSettings = _services.GetRequiredService<IApiSettings>();
        // TrimEnd prevents a doubled slash: a base of "site/" or "site" both yield
        // "site/dashboard".
        OpenWebPage(apiSettings.WebBaseUrl.TrimEnd('/') + "/dashboard");
    }

    private void OpenWebPage(string url)
    {
        try
        {
            // UseShellExecute hands the URL to the operating system's default handler instead of
            // treating it as an executable path.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // Any launch failure is reported in a dialog, with the exception message formatted
            // into the localized "OpenWebPageError" template.
            var message = string.Format(Localization.Get("OpenWebPageError"), ex.Message);
            MessageBox.Show(this, message, MessageBoxType.Error);
        }
    }

    private void OnLoginRequested()
    {
        // Invoke runs ShowLoginDialog synchronously on the UI thread, so the view model may raise
        // LoginRequested from any thread.
        Application.Instance.Invoke(ShowLoginDialog);
    }

    private void ShowLoginDialog()
    {
        using var dialog = new LoginDialogView(
            ActivatorUtilities.CreateInstance<LoginViewModel>(_services)
        );
        // A cancelled or failed login leaves the status and balance unchanged.
        if (!dialog.ShowModal(this))
            return;
        // A "please log in" left in the status line is stale once signed in.
        _viewModel.SetReady();
        _viewModel.RefreshBalanceCommand.Execute(null);
    }

    private static Color AccountBadgeColorLoggedIn() =>
        Color.FromRgb(0x78D4);

    private static Color AccountBadgeColorLoggedOut(bool dark) =>
        dark ? new Color(0.5f, 0.5f, 0.5f) : new Color(0.6f, 0.6f, 0.6f);

    private static Color CreditBadgeColor(bool dark) =>
        dark ? new Color(0.4f, 0.4f, 0.4f) : new Color(0.55f, 0.55f, 0.55f);

    /// <summary>
    /// Unhooking the event and disposing the binder stop the view model from calling into this
    /// control after it is gone.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _viewModel.LoginRequested -= OnLoginRequested;
            _binder.Dispose();
        }

        base.Dispose(disposing);
    }
}
