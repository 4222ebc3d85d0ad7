/*
 * Holds the name and text of one prompt being edited. SaveCommand is enabled only when the text is
 * not blank and, when the name is editable, the name is not blank either. Each setter re-raises
 * CanExecuteChanged only when its value actually changes.
 */
namespace obviVel.Core.ViewModels;

// Backs EditPromptDialogView: a built-in prompt (name read-only) or a preset
// (name editable). The caller reads Name/Content after the dialog returns true.
public class EditPromptViewModel : ViewModelBase
{
    private string _name = "";
    private string _content = "";
    private bool _isNameEditable;

    public EditPromptViewModel()
    {
        SaveCommand = new RelayCommand(Save, CanSave);
    }

    public string Name
    {
        get => _name;
        set
        {
            // Null is stored as an empty string, so CanSave and Save never see null.
            if (SetProperty(ref _name, value ?? ""))
            {
                SaveCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string Content
    {
        get => _content;
        set
        {
            if (SetProperty(ref _content, value ?? ""))
            {
                SaveCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsNameEditable
    {
        get => _isNameEditable;
        private set
        {
            if (SetProperty(ref _isNameEditable, value))
            {
                SaveCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public RelayCommand SaveCommand { get; }

    public void Initialize(string name, string content, bool isPreset)
    {
        Name = name;
        Content = content;
        // Set last, but each setter re-raises the command, so the final enabled state is the same
        // in any order.
        IsNameEditable = isPreset;
    }

    /// <summary>
    /// With a built-in prompt the name is not checked, so ("", "text", false) can save while ("",
    /// "text", true) cannot; whitespace-only content never saves.
    /// </summary>
    private bool CanSave() =>
        !string.IsNullOrWhiteSpace(_content) && (!_isNameEditable || !string.IsNullOrWhiteSpace(_name));

    /// <summary>
    /// Saving only trims both values through the setters, so bindings and the command update. For
    /// example, "  a  " becomes "a". Closing the dialog is left to the view.
    /// </summary>
    private void Save()
    {
        Name = _name.Trim();
        Content = _content.Trim();
    }
}
