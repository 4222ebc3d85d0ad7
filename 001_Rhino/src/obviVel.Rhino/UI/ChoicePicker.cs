/*
 * Shows a modal drop-down dialog for choosing one value from a list, and returns that value only
 * when OK is pressed. Pick is a shorthand that uses each key as both label and value, then
 * forwards to PickWithLabels. PickWithLabels builds the dialog, preselects the current value, and
 * returns whatever the button handlers pass to Close.
 */
using Eto.Drawing;
using Eto.Forms;

namespace obviVel.Rhino.UI;

/// <summary>
/// モーダル選択ダイアログ (ChoicePicker) の Eto/Rhino 固有処理を集約する。
/// OK 押下時のみ書き戻す二段構えの UX を提供する。
/// </summary>
internal static class ChoicePicker
{
    /// <summary>
    /// モーダル選択ダイアログを表示する。
    /// 現在値を事前選択し、OK 押下時のみ選択結果を返す。
    /// </summary>
    /// <param name="owner">親ウィンドウ</param>
    /// <param name="title">ウィンドウタイトル</param>
    /// <param name="options">選択肢リスト (i18n key)</param>
    /// <param name="current">現在値 (options に無い場合は先頭を選択)</param>
    /// <returns>OK で選択した値、キャンセル時は null</returns>
    public static string? Pick(Window? owner, string title,
        IReadOnlyList<string> options, string current)
    {
        // Each key becomes a (label, value) pair with identical parts, so the value returned is
        // the key itself.
        var labeled = options.Select(key => (key, key)).ToList();
        return PickWithLabels(owner, title, labeled, current);
    }

    /// <summary>
    /// ラベル + 値ペアのリストでモーダル選択ダイアログを表示する。
    /// </summary>
    public static string? PickWithLabels(Window? owner, string title,
        IReadOnlyList<(string Label, string Value)> options, string currentValue)
    {
        using var dialog = new Dialog<string?>
        {
            Title = title,
            Padding = new Padding(16),
            MinimumSize = new Size(280, 0),
            Resizable = false
        };

        var labels = options.Select(o => o.Label).ToList();
        var dropDown = new DropDown { DataStore = labels };

        // Preselection matches on Value, not Label, with an ordinal comparison, and the first
        // match wins. With no match index 0 is used: current "C" among ["A","B"] selects "A".
        var selectedIndex = -1;
        for (var i = 0; i < options.Count; i++)
        {
            if (string.Equals(options[i].Value, currentValue, StringComparison.Ordinal))
            {
                selectedIndex = i;
                break;
            }
        }
        dropDown.SelectedIndex = selectedIndex >= 0 ? selectedIndex : 0;

        var okButton = new Button { Text = "OK", Height = 28, Width = 80 };
        okButton.Click += (_, _) =>
        {
            var index = dropDown.SelectedIndex;
            // The index maps back into options, so the stored value is returned rather than the
            // displayed label. A negative index yields null, the same result as cancelling.
            dialog.Close(index >= 0 ? options[index].Value : null);
        };

        var cancelButton = new Button { Text = Localization.Get("Close"), Height = 28, Width = 80 };
        cancelButton.Click += (_, _) => dialog.Close(null);

        var layout = new DynamicLayout { Spacing = new Size(5, 8) };
        layout.AddRow(dropDown);
        layout.AddRow(new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Items =
            {
                new StackLayoutItem(null, expand: true),
                okButton,
                cancelButton
            }
        });

        dialog.Content = layout;
        // Enter triggers OK and Escape triggers the close button, so keyboard use follows the same
        // commit-or-discard paths as the mouse.
        dialog.DefaultButton = okButton;
        dialog.AbortButton = cancelButton;

        return dialog.ShowModal(owner);
    }
}
