/*
 * Builds a settings dialog that shows account details, three editable prompt preset lists
 * (category, scene and style) and version information, all read from a SettingsViewModel. The
 * constructor creates the labels and row containers, builds the first set of rows from the current
 * section items and subscribes to view model and collection events. The data itself is loaded once
 * the dialog's Shown event fires. A collection change rebuilds every row of that section on the UI
 * thread. Before a row is dropped, the Action stored in its Tag detaches that row's item handler.
 * Edits, creation and deletion go through the section view model's async methods, and Dispose
 * removes the subscriptions and disposes the view model.
 */
using System;
using System.ComponentModel;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using obviVel.Core.DI;
using obviVel.Core.Services;
using obviVel.Core.ViewModels;
using obviVel.Rhino.UI.Controls;
using Eto.Drawing;
using Eto.Forms;
using Microsoft.Extensions.DependencyInjection;

namespace obviVel.Rhino.UI
{
    /// <summary>
    /// obviVel 설정 창을 구성하고 settings 뷰 모델 상태를 표시한다.
    /// </summary>
    public class SettingsDialogView : Dialog
    {
        /// <summary>
        /// Marks an uncommitted draft row panel. AddDraftRow looks for this tag so that a section
        /// holds at most one draft at a time. Because it is a string and not an Action,
        /// RebuildItems skips it when invoking row tags.
        /// </summary>
        private const string DraftTag = "draft";
        /// <summary>
        /// Colour of the delete icon while the pointer is over it. On leave the icon goes back to
        /// white or black, depending on the theme.
        /// </summary>
        private static readonly Color DeleteHoverColor = Color.FromRgb(0x0078D4);

        /// <summary>
        /// Owned by this dialog. Dispose unsubscribes from it and then disposes it.
        /// </summary>
        private readonly SettingsViewModel _viewModel;
        /// <summary>
        /// Taken from the global service container. It is used only to construct
        /// EditPromptViewModel instances in OpenEditDialog.
        /// </summary>
        private readonly IServiceProvider _services;
        /// <summary>
        /// The email label, credit label and billing button are refreshed together by
        /// UpdateAccountLabels.
        /// </summary>
        private readonly Label _emailLabel;
        private readonly Label _creditLabel;
        private readonly RoundedButton _getMoreCreditBtn;
        /// <summary>
        /// One row container per preset section. BuildPresetSection places it in the layout, while
        /// RebuildItems and AddDraftRow replace or add its rows.
        /// </summary>
        private readonly StackLayout _categoryItems;
        private readonly StackLayout _sceneItems;
        private readonly StackLayout _styleItems;
        /// <summary>
        /// Filled by UpdateVersionLabels, both at construction and again after loading.
        /// </summary>
        private readonly Label _installedVersionLabel;
        private readonly Label _lastCheckedLabel;

        /// <summary>
        /// 새 설정 대화상자를 초기화한다.
        /// </summary>
        /// <param name="viewModel">설정 화면이 표시할 뷰 모델.</param>
        public SettingsDialogView(SettingsViewModel viewModel)
        {
            _viewModel = viewModel;
            // Resolved once at construction, so the global container must already be built before
            // this dialog is created.
            _services = ServiceContainer.Instance.Provider;

            Title = Localization.Get("Settings");
            Resizable = true;
            Padding = new Padding(16);
            ClientSize = new Size(720, 720);
            MinimumSize = new Size(720, 720);

            // Shows the email the view model holds right now, or the localized login-required text
            // while UserEmail is null.
            _emailLabel = new Label
            {
                Text = _viewModel.UserEmail ?? Localization.Get("LoginRequired"),
                VerticalAlignment = VerticalAlignment.Center,
                Font = new Font(FontFamilies.Sans, 9, FontStyle.Bold)
            };
            // Left empty until UpdateAccountLabels runs with a CreditBalance value.
            _creditLabel = new Label
            {
                Text = "",
                VerticalAlignment = VerticalAlignment.Center,
                Font = new Font(FontFamilies.Sans, 9, FontStyle.None)
            };
            _getMoreCreditBtn = new RoundedButton
            {
                Text = Localization.Get("GetMoreCredit"),
                BackgroundColor = Color.FromRgb(0x0078D4),
                TextColor = Colors.White,
                Height = 26,
                Width = 140,
                MinimumSize = new Size(140, 26),
                Radius = 4
            };
            // Opens the view model's billing URL in the system's default handler.
            _getMoreCreditBtn.Click += (_, _) => OpenBillingPage();

            // These containers must exist before BuildBody places them and before RebuildItems
            // fills them.
            _categoryItems = CreateItemsLayout();
            _sceneItems = CreateItemsLayout();
            _styleItems = CreateItemsLayout();

            _installedVersionLabel = new Label
            {
                Text = "",
                Font = new Font(FontFamilies.Sans, 9, FontStyle.None)
            };
            _lastCheckedLabel = new Label
            {
                Text = "",
                Font = new Font(FontFamilies.Sans, 9, FontStyle.None)
            };
            // Fills the version labels from whatever VersionInfo holds now. LoadAsync refreshes
            // them after the settings have been loaded.
            UpdateVersionLabels();

            // The content is stretched to the dialog's width but keeps its natural height, so tall
            // preset lists scroll vertically.
            Content = new Scrollable
            {
                Border = BorderType.Line,
                ExpandContentWidth = true,
                ExpandContentHeight = false,
                Content = BuildBody()
            };

            // Every subscription made here is undone in Dispose in the same order. Adding one here
            // means removing it there as well.
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;
            _viewModel.Categories.AlreadyExistsRequested += OnAlreadyExistsRequested;
            _viewModel.Scenes.AlreadyExistsRequested += OnAlreadyExistsRequested;
            _viewModel.Styles.AlreadyExistsRequested += OnAlreadyExistsRequested;
            // Builds the first rows synchronously from the current items. Later additions and
            // removals arrive through the CollectionChanged handlers below.
            RebuildItems(_viewModel.Categories, _categoryItems);
            RebuildItems(_viewModel.Scenes, _sceneItems);
            RebuildItems(_viewModel.Styles, _styleItems);
            _viewModel.Categories.Items.CollectionChanged += OnCategoriesCollectionChanged;
            _viewModel.Scenes.Items.CollectionChanged += OnScenesCollectionChanged;
            _viewModel.Styles.Items.CollectionChanged += OnStylesCollectionChanged;
            // LoadAsync is started without awaiting it. It catches its own exceptions and reports
            // them in a message box.
            Shown += (_, _) => _ = LoadAsync();
        }

        /// <summary>
        /// 설정 대화상자의 세로 방향 본문을 구성한다.
        /// </summary>
        /// <returns>설정 대화상자 컨트롤.</returns>
        private Control BuildBody()
        {
            // Picks the first available family from the list, so the section titles render on both
            // macOS and Windows.
            var sectionFont = ThemeHelper.GetSafeFont(11, FontStyle.Bold, "Aptos", "Apple SD Gothic Neo", "Malgun Gothic");

            // Light grey on a dark theme and dark grey on a light theme, so the user icon stays
            // readable.
            var userIconColor = ThemeHelper.IsDarkMode
                ? System.Drawing.Color.FromArgb(0xCC, 0xCC, 0xCC)
                : System.Drawing.Color.FromArgb(0x51, 0x51, 0x51);
            var userIcon = new ImageView
            {
                Image = SvgHelper.GetUserIcon(20, userIconColor),
                Size = new Size(20, 20)
            };

            // The expanding empty item between the email and the credit label pushes the credit
            // text and billing button to the right edge.
            var accountPanel = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items =
                {
                    userIcon,
                    _emailLabel,
                    new StackLayoutItem(null, expand: true),
                    _creditLabel,
                    _getMoreCreditBtn
                }
            };

            var promptPanel = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 8,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Items =
                {
                    BuildPresetSection(_viewModel.Categories, _categoryItems, Localization.Get("Category")),
                    BuildPresetSection(_viewModel.Scenes, _sceneItems, Localization.Get("Scene")),
                    BuildPresetSection(_viewModel.Styles, _styleItems, Localization.Get("Style"))
                }
            };

            // This button is passed to BuildExpander as headerRight, so it sits at the right of
            // the Prompt section title rather than in its body.
            var resetBtn = new RoundedButton { Text = Localization.Get("Reset"), BackgroundColor = Color.FromRgb(0x0078D4), TextColor = Colors.White, Height = 22, Radius = 4, Width = 70};
            resetBtn.Click += async (_, _) => await ConfirmResetStylePresetsAsync();

            var logoImage = new ImageView
            {
                Image = SvgHelper.GetObviVelIcon(32),
                Size = new Size(32, 32)
            };

            var versionInfoPanel = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 4,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Items =
                {
                    _installedVersionLabel,
                    _lastCheckedLabel
                }
            };

            var versionPanel = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 12,
                VerticalContentAlignment = VerticalAlignment.Top,
                Items =
                {
                    logoImage,
                    new StackLayoutItem(versionInfoPanel, expand: true)
                }
            };

            var layout = new DynamicLayout
            {
                Spacing = new Size(8, 12),
                Padding = new Padding(2)
            };

            // Adds the three sections in order: account, prompt presets, version.
            layout.Add(BuildExpander(Localization.Get("Account"), sectionFont, accountPanel), true);
            layout.Add(BuildExpander(Localization.Get("Prompt"), sectionFont, promptPanel, resetBtn), true);
            layout.Add(BuildExpander(Localization.Get("Version"), sectionFont, versionPanel), true);
            // Adds an empty row after the three sections so that the leftover vertical space goes
            // there.
            layout.Add(null);

            return layout;
        }

        /// <summary>
        /// 설정 섹션 헤더와 본문을 가진 확장 컨트롤을 만든다.
        /// </summary>
        /// <param name="text">헤더에 표시할 섹션 제목.</param>
        /// <param name="font">섹션 제목에 적용할 글꼴.</param>
        /// <param name="content">확장 영역 안에 표시할 본문.</param>
        /// <param name="headerRight">제목 오른쪽에 배치할 부가 컨트롤.</param>
        /// <returns>확장 가능한 섹션 컨트롤.</returns>
        private static Expander BuildExpander(string text, Font font, Control content, Control? headerRight = null)
        {
            var header = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Padding = new Padding(2),
                VerticalContentAlignment = VerticalAlignment.Center,
                Items =
                {
                    new Label { Text = text, Font = font, VerticalAlignment = VerticalAlignment.Center }
                }
            };
            // When an extra header control is given, an expanding spacer is added first so the
            // control lines up at the right edge of the header.
            if (headerRight is not null)
            {
                // 제목과 오른쪽 액션 버튼 사이에 여유 공간 배치
                header.Items.Add(new StackLayoutItem(null, expand: true));
                header.Items.Add(headerRight);
            }
            // Each section starts expanded. The 16-pixel right padding keeps the content clear of
            // the scrollbar edge.
            return new Expander
            {
                Header = header,
                Expanded = true,
                Content = new Panel { Padding = new Padding(4, 6, 16, 0), Content = content }
            };
        }

        /// <summary>
        /// 프롬프트 프리셋 행을 담을 세로 스택 레이아웃을 생성한다.
        /// </summary>
        private static StackLayout CreateItemsLayout() => new StackLayout
        {
            Orientation = Orientation.Vertical,
            Spacing = 2,
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };

        /// <summary>
        /// 프리셋 섹션(헤더 + 항목 목록)을 구성한다.
        /// </summary>
        /// <param name="section">뷰 모델 섹션.</param>
        /// <param name="itemsLayout">항목 행들이 들어갈 Items 컨테이너.</param>
        /// <param name="subHeader">섹션 이름 라벨에 표시할 텍스트.</param>
        private Panel BuildPresetSection(StylePresetSectionViewModel section, StackLayout itemsLayout, string subHeader)
        {
            // Uses the same fallback family list as the section titles, one point smaller.
            var font = ThemeHelper.GetSafeFont(10, FontStyle.Bold, "Aptos", "Apple SD Gothic Neo", "Malgun Gothic");

            var addBtn = new RoundedButton
            {
                Text = Localization.Get("Add"),
                BackgroundColor = Color.FromRgb(0x0078D4),
                TextColor = Colors.White,
                Height = 22,
                Radius = 4,
                Width = 60
            };
            // Only opens an input row. Nothing is saved until both fields are filled in and one of
            // them loses focus.
            addBtn.Click += (_, _) => AddDraftRow(section, itemsLayout);

            var headerRow = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items =
                {
                    new StackLayoutItem(new Label { Text = subHeader, Font = font }, expand: true),
                    addBtn
                }
            };

            var contentLayout = new DynamicLayout
            {
                Spacing = new Size(4, 4)
            };
            // The header row with the title and Add button comes first, then the item rows.
            contentLayout.Rows.Add(new DynamicRow(headerRow));
            contentLayout.Rows.Add(new DynamicRow(itemsLayout));

            return new Panel
            {
                Padding = new Padding(0, 4, 0, 8),
                Content = contentLayout
            };
        }

        /// <summary>
        /// 섹션의 프리셋 항목 행들을 다시 구성한다.
        /// </summary>
        private void RebuildItems(StylePresetSectionViewModel section, StackLayout layout)
        {
            // Each old row's Tag Action detaches its showSaved handler, so items that outlive the
            // rebuild stop updating discarded text boxes. A draft row's Tag is a string, so the
            // cast gives null and the row is simply dropped by Clear below.
            foreach (var old in layout.Items)
                (old.Control?.Tag as Action)?.Invoke(); // the old row stops following its item
            layout.Items.Clear();
            // Rows follow the order of section.Items, so the displayed order matches the view
            // model collection.
            foreach (var item in section.Items)
            {
                layout.Items.Add(BuildItemRow(section, item));
            }
        }

        /// <summary>
        /// Builds one saved-item row: an editable name box, a read-only prompt preview that opens
        /// the editor on double-click, and a delete button. The row Panel's Tag holds the action
        /// that undoes the item subscription.
        /// </summary>
        private Control BuildItemRow(StylePresetSectionViewModel section, StylePresetItemViewModel item)
        {
            var labelBox = new TextBox
            {
                Text = item.Label,
                Height = 22,
                Width = 130
            };
            // A rename is committed when the name box loses focus.
            labelBox.LostFocus += async (_, _) =>
            {
                // The text is trimmed before it is compared with the current label. For example, "
                // Sky " against the label "Sky" trims to "Sky", which matches, so the box is reset
                // to "Sky" and no update is sent.
                var newLabel = labelBox.Text.Trim();
                if (string.IsNullOrEmpty(newLabel) || newLabel == item.Label)
                {
                    labelBox.Text = item.Label;
                    return;
                }

                // Passes null for the prompt, the same way OpenEditDialog passes null for an
                // unchanged name. On success nothing is written here, because the box already
                // holds the new text.
                var success = await section.UpdateAsync(item, newLabel, null);
                if (!success)
                {
                    // 실패하면 원래 값으로 되돌린다.
                    labelBox.Text = item.Label;
                }
            };

            // Width 0 combined with the expanding StackLayoutItem below lets the preview take
            // whatever width the name box and delete button leave free.
            var promptBox = new TextBox
            {
                Text = item.PromptText,
                Height = 22,
                Width = 0,
                ReadOnly = true,
                TextColor = Colors.DimGray,
            };
            // The preview is read-only, so a double-click is the only way to change the prompt
            // text from a row.
            promptBox.MouseDoubleClick += (_, _) => OpenEditDialog(section, item);
            // The row shows what a rename or the Edit Prompt dialog saved, until a rebuild replaces it.
            PropertyChangedEventHandler showSaved = (_, _) =>
            {
                labelBox.Text = item.Label;
                promptBox.Text = item.PromptText;
            };
            // Stays attached until RebuildItems invokes the Tag action on this row.
            item.PropertyChanged += showSaved;

            // A 22-by-22 icon button that uses the "trash" icon.
            var deleteBtn = RoundedButton.CreateIconButton("trash", Localization.Get("Delete"), 22, 22, 6);
            deleteBtn.Click += async (_, _) =>
            {
                // Asks for confirmation before deleting. The row itself is not removed here; a
                // collection change rebuilds the section's rows.
                if (MessageBox.Show(this, Localization.Get("DeletePromptConfirm"), Localization.Get("Delete"),
                        MessageBoxButtons.YesNo, MessageBoxType.Question, MessageBoxDefaultButton.Default) == DialogResult.Yes)
                {
                    await section.DeleteAsync(item);
                }
            };
            deleteBtn.MouseEnter += (_, _) => deleteBtn.TextColor = DeleteHoverColor;
            // Restores the theme's default icon colour after the hover colour.
            deleteBtn.MouseLeave += (_, _) => deleteBtn.TextColor = ThemeHelper.IsDarkMode ? Colors.White : Colors.Black;

            // The Tag Action removes the showSaved handler from the item and is called by
            // RebuildItems. It must stay an Action for that cast to find it.
            return new Panel
            {
                Tag = (Action)(() => item.PropertyChanged -= showSaved),
                Padding = new Padding(2, 1, 2, 1),
                Content = new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Items =
                    {
                        new StackLayoutItem(labelBox, expand: false),
                        new StackLayoutItem(promptBox, expand: true) { Expand = true },
                        new StackLayoutItem(deleteBtn, expand: false)
                    }
                }
            };
        }

        /// <summary>
        /// 아직 저장되지 않은 새 프리셋 항목을 입력받는 임시 행을 섹션 목록에 추가한다.
        /// </summary>
        private void AddDraftRow(StylePresetSectionViewModel section, StackLayout itemsLayout)
        {
            // 이미 입력 중인 draft 행이 있으면 새로 열지 않고 그대로 둔다.
            if (itemsLayout.Items.OfType<StackLayoutItem>().Any(i => i.Control is Panel p && p.Tag as string == DraftTag))
            {
                return;
            }

            // Width 0 works with the expanding item, as in BuildItemRow. The placeholder text
            // stands in for the missing values.
            var labelBox = new TextBox { PlaceholderText = Localization.Get("ChangeName"), Height = 22, Width = 130 };
            var promptBox = new TextBox { PlaceholderText = Localization.Get("ChangePrompt"), Height = 22, Width = 0 };
            var deleteBtn = RoundedButton.CreateIconButton("trash", Localization.Get("Delete"), 22, 22, 6);
            // Assigned only at the end of this method. RemoveDraftRow returns early if it runs
            // while this is still null.
            Panel? draftPanel = null;
            // Set before CreateAsync is awaited. Both boxes commit on LostFocus, so this flag
            // stops a second create while the first is pending or after it has succeeded.
            var committing = false;

            void RemoveDraftRow()
            {
                if (draftPanel is null)
                {
                    return;
                }
                // Finds the StackLayoutItem that wraps the draft panel. If a rebuild has already
                // cleared the layout, nothing is found and nothing is removed.
                var item = itemsLayout.Items.OfType<StackLayoutItem>().FirstOrDefault(i => i.Control == draftPanel);
                if (item is not null)
                {
                    itemsLayout.Items.Remove(item);
                }
            }

            async Task CommitDraftAsync()
            {
                if (committing)
                {
                    return;
                }

                // Both values are trimmed, so input made only of spaces counts as empty.
                var newLabel = labelBox.Text.Trim();
                var newPrompt = promptBox.Text.Trim();

                // 둘 다 비워져 있으면 draft 행을 validation 전에 제거
                if (string.IsNullOrEmpty(newLabel) && string.IsNullOrEmpty(newPrompt))
                {
                    RemoveDraftRow();
                    return;
                }

                // 하나만 입력되면 그대로 유지 (입력 대기 중)
                if (string.IsNullOrEmpty(newLabel) || string.IsNullOrEmpty(newPrompt))
                {
                    return;
                }

                committing = true;
                // On success the flag stays set, so further focus changes cannot create the item
                // again. The draft row is not removed here.
                var item = await section.CreateAsync(newLabel, newPrompt);
                // 실패하면 committing을 풀어 재시도 가능하게 한다
                if (item is null)
                {
                    committing = false;
                }
            }

            // Moving focus from the filled name box to the still-empty prompt box fires a commit
            // that returns early while it waits for input.
            labelBox.LostFocus += async (_, _) => await CommitDraftAsync();
            promptBox.LostFocus += async (_, _) => await CommitDraftAsync();
            // Discards the draft without asking for confirmation and without calling the section
            // view model.
            deleteBtn.Click += (_, _) => RemoveDraftRow();

            // DraftTag is what AddDraftRow looks for to block a second draft row in the same
            // section.
            draftPanel = new Panel
            {
                Tag = DraftTag,
                Padding = new Padding(2, 1, 2, 1),
                Content = new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Items =
                    {
                        new StackLayoutItem(labelBox, expand: false),
                        new StackLayoutItem(promptBox, expand: true) { Expand = true },
                        new StackLayoutItem(deleteBtn, expand: false)
                    }
                }
            };

            itemsLayout.Items.Add(draftPanel);
            // Focus goes to the name box so the user can start typing right away.
            labelBox.Focus();
        }

        /// <summary>
        /// 지정한 프롬프트 항목을 편집하는 모달 대화상자를 연다.
        /// </summary>
        /// <param name="item">편집할 프리셋 항목.</param>
        private void OpenEditDialog(StylePresetSectionViewModel section, StylePresetItemViewModel item)
        {
            // ActivatorUtilities fills EditPromptViewModel's constructor dependencies from the
            // service provider.
            var editVm = ActivatorUtilities.CreateInstance<EditPromptViewModel>(_services);
            editVm.Initialize(item.Label, item.PromptText, isPreset: true);

            // The using declaration disposes the edit dialog when this method returns.
            using var dialog = new EditPromptDialogView(editVm);
            if (dialog.ShowModal(this))
            {
                // The name is passed only when it changed: an editor name "Sky" against the label
                // "Sky" sends null. The content is always sent. The update is not awaited and its
                // result is discarded.
                _ = section.UpdateAsync(item, editVm.Name == item.Label ? null : editVm.Name, editVm.Content);
            }
        }

        /// <summary>
        /// 기본 스타일 프롬프트 재설정 여부를 확인한 뒤 서버에 요청한다.
        /// </summary>
        private async Task ConfirmResetStylePresetsAsync()
        {
            var answer = MessageBox.Show(
                this,
                Localization.Get("ResetPromptConfirm"),
                Localization.Get("Reset"),
                MessageBoxButtons.YesNo,
                MessageBoxType.Question,
                MessageBoxDefaultButton.Default);

            // Any answer other than Yes leaves the presets untouched.
            if (answer != DialogResult.Yes) { return; }

            try
            {
                // Errors from the reset are caught here and shown to the user instead of escaping
                // the async click handler.
                await _viewModel.ResetStylePresetsAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, MessageBoxType.Error);
            }
        }

        /// <summary>
        /// 설정 값을 불러온 뒤 계정 및 버전 정보 표시를 갱신한다.
        /// </summary>
        /// <returns>비동기 작업을 나타내는 태스크.</returns>
        private async Task LoadAsync()
        {
            try
            {
                // The await may resume off the UI thread, so the label updates below are posted to
                // the UI thread and skipped once the dialog is disposed.
                await _viewModel.LoadAsync();
                UiDispatch.AsyncInvokeIfAlive(() => IsDisposed, UpdateAccountLabels);
                UiDispatch.AsyncInvokeIfAlive(() => IsDisposed, UpdateVersionLabels);
            }
            catch (Exception ex)
            {
                // Load failures are reported only if the dialog still exists.
                UiDispatch.AsyncInvokeIfAlive(() => IsDisposed, () => MessageBox.Show(this, ex.Message, MessageBoxType.Error));
            }
        }

        private void OpenBillingPage()
        {
            // Opened with UseShellExecute so the system's default handler for the URL is used.
            // Launch failures are shown in a message box.
            var url = _viewModel.GetMoreCreditUrl;
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, MessageBoxType.Error);
            }
        }

        private void UpdateAccountLabels()
        {
            _emailLabel.Text = _viewModel.UserEmail ?? Localization.Get("LoginRequired");
            // The credit label stays empty while CreditBalance has no value. Otherwise the
            // formatted amount fills the localized pattern.
            _creditLabel.Text = _viewModel.CreditBalance.HasValue
                ? string.Format(Localization.Get("CreditBalance"), _viewModel.CreditBalance.Value.FormatCredits())
                : "";
            // The billing button is hidden while no user is logged in.
            _getMoreCreditBtn.Visible = _viewModel.IsLoggedIn;
        }

        private void UpdateVersionLabels()
        {
            var info = _viewModel.VersionInfo;
            // The localized pattern receives the plugin version, the Rhino version and the build
            // date (yyyy-MM-dd), in that order.
            _installedVersionLabel.Text = string.Format(
                Localization.Get("InstalledVersion"),
                info.PluginVersion, info.RhinoVersion, info.BuildDate.ToString("yyyy-MM-dd"));
            _lastCheckedLabel.Text = string.Format(
                Localization.Get("LastChecked"),
                _viewModel.LastCheckedAt?.ToString("yyyy-MM-dd HH:mm:ss") ?? "—");
        }

        private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Property changes may be raised from any thread, so the work is posted to the UI
            // thread. Only the property names listed here update a label; all others are ignored.
            UiDispatch.AsyncInvokeIfAlive(() => IsDisposed, () =>
            {
                switch (e.PropertyName)
                {
                    case nameof(SettingsViewModel.CreditBalance):
                    case nameof(SettingsViewModel.UserEmail):
                    case nameof(SettingsViewModel.IsLoggedIn):
                        UpdateAccountLabels();
                        break;
                    case nameof(SettingsViewModel.LastCheckedAt):
                        UpdateVersionLabels();
                        break;
                }
            });
        }

        /// <summary>
        /// Shared by all three sections. It shows a warning, on the UI thread, that the prompt
        /// already exists.
        /// </summary>
        private void OnAlreadyExistsRequested()
        {
            UiDispatch.AsyncInvokeIfAlive(() => IsDisposed, () =>
            {
                MessageBox.Show(this, Localization.Get("PromptAlreadyExists"), MessageBoxType.Warning);
            });
        }

        /// <summary>
        /// Each section has its own handler so the right container is rebuilt. Every change action
        /// rebuilds all rows of that section.
        /// </summary>
        private void OnCategoriesCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
            => RebuildItemsOnUiThread(_viewModel.Categories, _categoryItems);

        private void OnScenesCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
            => RebuildItemsOnUiThread(_viewModel.Scenes, _sceneItems);

        private void OnStylesCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
            => RebuildItemsOnUiThread(_viewModel.Styles, _styleItems);

        /// <summary>
        /// Skipped once the dialog is disposed, because the layouts it would fill no longer exist.
        /// </summary>
        private void RebuildItemsOnUiThread(StylePresetSectionViewModel section, StackLayout layout)
        {
            UiDispatch.AsyncInvokeIfAlive(() => IsDisposed, () => RebuildItems(section, layout));
        }

        protected override void Dispose(bool disposing)
        {
            // Reverses each subscription made in the constructor before the view model is
            // disposed.
            if (disposing)
            {
                _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
                _viewModel.Categories.AlreadyExistsRequested -= OnAlreadyExistsRequested;
                _viewModel.Scenes.AlreadyExistsRequested -= OnAlreadyExistsRequested;
                _viewModel.Styles.AlreadyExistsRequested -= OnAlreadyExistsRequested;
                _viewModel.Categories.Items.CollectionChanged -= OnCategoriesCollectionChanged;
                _viewModel.Scenes.Items.CollectionChanged -= OnScenesCollectionChanged;
                _viewModel.Styles.Items.CollectionChanged -= OnStylesCollectionChanged;
                // Disposes the view model owned by this dialog, after its events are unhooked.
                _viewModel.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
