/*
 * Holds the viewport picker's state: viewport names, display modes, the selection in each, and the
 * safe-frame toggle. Display mode and safe frame are saved to settings on each real change. The
 * safe frame is also pushed to the render settings, except when the change came from their own
 * event. The lists stay empty until RefreshViewportsCommand runs, and the saved mode is kept until
 * then.
 */
using obviVel.Core.Models;
using obviVel.Core.Services;

namespace obviVel.Core.ViewModels;

public class ViewportSectionViewModel : ViewModelBase
{
    private const string DisplayModeSettingsKey = "DisplayMode";
    private const string DefaultDisplayModeName = "Rendered";

    // 내부 정렬/왜곡 보정 패스의 DisplayMode — 사용자 UI 에는 노출하지 않음.
    private static readonly string[] InternalPassDisplayModeNames =
    [
        "obviVel_IDPass",
        "obviVel_EdgePass",
    ];
    private const string UseSafeFrameSettingsKey = "UseSafeFrame";

    private readonly IViewportService _viewportService;
    private readonly IRhinoRenderSettingsService _renderSettings;
    private readonly ISettingsService _settings;
    /// <summary>
    /// True only while a render-settings event is being applied, so the UseSafeFrame setter saves
    /// the value without sending it back.
    /// </summary>
    private bool _isUpdatingSafeFrameFromService;
    /// <summary>
    /// Snapshot from the last refresh; SelectedDescriptor looks names up here.
    /// </summary>
    private IReadOnlyList<ViewportDescriptor> _viewportDescriptors = Array.Empty<ViewportDescriptor>();
    private IReadOnlyList<string> _viewports = Array.Empty<string>();
    private string _selectedViewport = "";
    private IReadOnlyList<string> _displayModes = Array.Empty<string>();
    private string _selectedDisplayMode;
    private bool _useSafeFrame;

    public ViewportSectionViewModel(
        IViewportService viewportService,
        IRhinoRenderSettingsService renderSettings,
        ISettingsService settings)
    {
        _viewportService = viewportService;
        _renderSettings = renderSettings;
        _settings = settings;

        // The saved mode may be absent from the live list; the first refresh replaces it then.
        _selectedDisplayMode = settings.GetString(DisplayModeSettingsKey, DefaultDisplayModeName);
        // On if either side has it on. When only the saved setting is on, it is pushed to the
        // render settings so both agree. This never turns the render settings off at start.
        _useSafeFrame = renderSettings.GetSafeFrameEnabled() ||
                        settings.GetBool(UseSafeFrameSettingsKey, false);
        if (_useSafeFrame)
            _renderSettings.SetSafeFrameEnabled(true);

        RefreshViewportsCommand = new RelayCommand(OnRefreshViewports);

        // Dispose removes this handler.
        _renderSettings.SafeFrameEnabledChanged += OnRhinoSafeFrameEnabledChanged;
    }

    public override void Dispose()
    {
        _renderSettings.SafeFrameEnabledChanged -= OnRhinoSafeFrameEnabledChanged;
        base.Dispose();
    }

    public RelayCommand RefreshViewportsCommand { get; }

    public IReadOnlyList<string> Viewports
    {
        get => _viewports;
        private set => SetProperty(ref _viewports, value);
    }

    public string SelectedViewport
    {
        get => _selectedViewport;
        set => SetProperty(ref _selectedViewport, value);
    }

    public IReadOnlyList<string> DisplayModes
    {
        get => _displayModes;
        private set => SetProperty(ref _displayModes, value);
    }

    public string SelectedDisplayMode
    {
        get => _selectedDisplayMode;
        set
        {
            // SetProperty returns false on an equal value, so reassigning the same mode writes
            // nothing.
            if (!SetProperty(ref _selectedDisplayMode, value)) return;
            _settings.SetString(DisplayModeSettingsKey, value);
            _settings.Save();
        }
    }

    public bool UseSafeFrame
    {
        get => _useSafeFrame;
        set
        {
            if (!SetProperty(ref _useSafeFrame, value)) return;
            _settings.SetBool(UseSafeFrameSettingsKey, value);
            _settings.Save();
            // Skipped while echoing a render-settings event, which avoids sending the same value
            // straight back.
            if (!_isUpdatingSafeFrameFromService)
                _renderSettings.SetSafeFrameEnabled(value);
        }
    }

    /// <summary>
    /// 뷰포트 탭/복원 시 이미지비율 치수를 반영한다 (SafeFrame 오버레이·캡처 해상도).
    /// </summary>
    public void SyncSafeFrameSize(int width, int height) =>
        _renderSettings.SetImageSize(width, height);

    public ViewportDescriptor? SelectedDescriptor
    {
        get
        {
            // Null when nothing is selected or the name is missing from the last refreshed
            // descriptors.
            if (string.IsNullOrEmpty(_selectedViewport)) return null;
            return _viewportDescriptors.FirstOrDefault(d => d.Name == _selectedViewport);
        }
    }

    private void OnRefreshViewports()
    {
        _viewportDescriptors = _viewportService.GetViewports();
        Viewports = _viewportDescriptors.Select(d => d.Name).ToList();
        // Internal pass modes are removed ignoring case.
        DisplayModes = _viewportService.GetDisplayModeNames().Where(n => !IsInternalPassDisplayMode(n)).ToList();

        // A selection still in the list is kept. Otherwise it falls back to the active viewport,
        // then the first name, then "".
        if (string.IsNullOrEmpty(SelectedViewport) || !Viewports.Contains(SelectedViewport))
            SelectedViewport = _viewportService.GetActiveViewport()?.Name ?? (Viewports.Count > 0 ? Viewports[0] : "");

        // Going through the setter saves the fallback, overwriting a saved mode that is no longer
        // listed.
        if (string.IsNullOrEmpty(SelectedDisplayMode) || !DisplayModes.Contains(SelectedDisplayMode))
            SelectedDisplayMode = ResolveDefaultDisplayMode();
    }

    private string ResolveDefaultDisplayMode()
    {
        // 1) RenderXL 기본값 "Rendered" 가 레지스트리에 있으면 우선 — SKU 에 따라 표시/경로명이 다를 수 있어
        //    대소문자 무시하여 존재 여부를 확인하고, 실제 캐노니컬 이름으로 선택.
        if (DisplayModes.Contains(DefaultDisplayModeName, StringComparer.OrdinalIgnoreCase))
            return DisplayModes.First(m => string.Equals(m, DefaultDisplayModeName, StringComparison.OrdinalIgnoreCase));

        // 2) Rhino 활성 뷰포트의 현재 모드 (사용자가 Rhino 에서 명시적으로 고른 것).
        var active = _viewportService.GetActiveDisplayModeName();
        // Unlike step 1, this match is case-sensitive.
        if (!string.IsNullOrEmpty(active) && DisplayModes.Contains(active))
            return active;

        // 3) 마지막 폴백 — 목록 첫 항목.
        return DisplayModes.Count > 0 ? DisplayModes[0] : "";
    }

    private static bool IsInternalPassDisplayMode(string name) =>
        InternalPassDisplayModeNames.Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));

    private void OnRhinoSafeFrameEnabledChanged(object? sender, bool enabled)
    {
        // Events that match the current value are ignored, so nothing is re-saved.
        if (_useSafeFrame == enabled) return;
        // The flag spans the setter call, and finally clears it even if the setter throws.
        _isUpdatingSafeFrameFromService = true;
        try
        {
            UseSafeFrame = enabled;
        }
        finally
        {
            _isUpdatingSafeFrameFromService = false;
        }
    }
}
