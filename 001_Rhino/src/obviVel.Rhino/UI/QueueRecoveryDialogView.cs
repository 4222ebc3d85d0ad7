/*
 * Dialog that lists recovery candidates from a view model, one row each. Every row has a button
 * that runs that candidate's recover command and a status label that tracks its state. The dialog
 * builds an ItemRow for every item once, at construction, and keeps the rows. Disposal then
 * unhooks each row's PropertyChanged handler before disposing the view model, which the dialog
 * owns. Each row refreshes its button enablement, status text and colour whenever its item reports
 * a change, with the refresh marshalled onto the UI thread.
 */
using obviVel.Core.ViewModels;
using Eto.Drawing;
using Eto.Forms;

namespace obviVel.Rhino.UI;

/// <summary>
/// 外部起動キューの Rhino 移行レーン専用のリカバリーダイアログ View。
/// 候補リストの各行に [結果を移動] ボタンを配置し、クリックで
/// 候補の RecoverCommand を実行する。
/// </summary>
public sealed class QueueRecoveryDialogView : Dialog
{
    /// <summary>
    /// Owned by the dialog: Dispose disposes it after every row has been detached.
    /// </summary>
    private readonly QueueRecoveryViewModel _viewModel;
    /// <summary>
    /// Kept only so Dispose can detach each row's handler; rows are created in the constructor and
    /// nowhere else.
    /// </summary>
    private readonly List<ItemRow> _rows = new();

    public QueueRecoveryDialogView(QueueRecoveryViewModel viewModel)
    {
        _viewModel = viewModel;
        Title = Localization.Get("RecoverDialogTitle");
        Resizable = true;
        Padding = new Padding(16);
        MinimumSize = new Size(420, 0);

        var header = new Label
        {
            Text = Localization.Get("RecoverDialogHeader"),
            Wrap = WrapMode.Word
        };

        var listView = new DynamicLayout { Spacing = new Size(8, 8) };
        // Rows are built from Items once, so items the view model gains after construction get no
        // row.
        foreach (var item in _viewModel.Items)
        {
            var row = new ItemRow(item);
            _rows.Add(row);
            listView.AddRow(row.Control);
        }

        var closeButton = new Button { Text = Localization.Get("Close"), Height = 28, Width = 100 };
        closeButton.Click += (_, _) => Close();

        var layout = new DynamicLayout { Spacing = new Size(8, 12) };
        layout.AddRow(header);
        layout.Add(listView);
        layout.AddRow(new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Items = { new StackLayoutItem(null, expand: true), closeButton }
        });

        Content = layout;
        // The close button is both abort and default, so Escape and Enter each simply close the
        // dialog.
        AbortButton = closeButton;
        DefaultButton = closeButton;
    }

    /// <summary>
    /// Rows are detached first, so no row handler is still attached to an item when the view model
    /// that holds the items is disposed.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            foreach (var row in _rows)
            {
                row.Detach();
            }
            _viewModel.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>1 候補分の UI 行。Detach で VM 購読を解除する。</summary>
    private sealed class ItemRow
    {
        private readonly QueueRecoveryItemViewModel _item;
        private readonly Button _recoverBtn;
        private readonly Label _statusLabel;

        /// <summary>
        /// The row subscribes before building its controls. The Refresh at the end sets the initial
        /// button state and status, so the row is correct before any change arrives.
        /// </summary>
        public ItemRow(QueueRecoveryItemViewModel item)
        {
            _item = item;
            _item.PropertyChanged += OnItemPropertyChanged;

            var labelStack = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 2,
                Width = 180
            };
            labelStack.Items.Add(new Label { Text = item.Name });
            labelStack.Items.Add(new Label
            {
                Text = item.Reason,
                TextColor = Colors.Gray,
                Wrap = WrapMode.Word
            });

            _recoverBtn = new Button { Text = Localization.Get("RecoverResult"), Height = 26, Width = 110 };
            // The command is awaited here. Whether the button can be clicked again is decided by
            // CanExecute, which Refresh re-reads after the item reports a change.
            _recoverBtn.Click += async (_, _) => await item.RecoverCommand.ExecuteAsync(null);

            _statusLabel = new Label
            {
                VerticalAlignment = VerticalAlignment.Center,
                TextColor = Colors.Gray,
                Width = 200,
                Wrap = WrapMode.Word
            };

            Control = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items =
                {
                    labelStack,
                    _recoverBtn,
                    _statusLabel
                }
            };

            Refresh();
        }

        public Control Control { get; }

        public void Detach()
        {
            _item.PropertyChanged -= OnItemPropertyChanged;
        }

        /// <summary>
        /// Any property change triggers a full Refresh, whichever property it was. Invoke runs the
        /// refresh on the UI thread, so the event may be raised from another thread.
        /// </summary>
        private void OnItemPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            Application.Instance.Invoke(Refresh);
        }

        private void Refresh()
        {
            _recoverBtn.Enabled = _item.RecoverCommand.CanExecute(null);
            _statusLabel.Text = StatusText();
            // Only the Error status turns the text red; every other status keeps it gray.
            _statusLabel.TextColor = _item.Status == QueueRecoveryStatus.Error
                ? Colors.Red
                : Colors.Gray;
        }

        /// <summary>
        /// Error shows the item's own message, or an empty string if it is null. Any status not
        /// listed shows no text.
        /// </summary>
        private string StatusText()
        {
            return _item.Status switch
            {
                QueueRecoveryStatus.Recovering => Localization.Get("RecoverStatusRecovering"),
                QueueRecoveryStatus.Recovered => Localization.Get("RecoverStatusRecovered"),
                QueueRecoveryStatus.Expired => Localization.Get("RecoverStatusExpired"),
                QueueRecoveryStatus.Error => _item.ErrorMessage ?? "",
                _ => ""
            };
        }
    }
}
