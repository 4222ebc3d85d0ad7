/*
 * Holds the output choices for a render as change-notifying properties: the save folder, a file
 * name and an aspect ratio. The folder is read from the settings service at construction, with
 * DefaultSaveFolder passed as the fallback value, and is written back and saved whenever it
 * changes. The file name starts empty and the ratio starts at Wide.
 */
using System;
using obviVel.Core.Models;
using obviVel.Core.Services;

namespace obviVel.Core.ViewModels;

public class OutputSectionViewModel : ViewModelBase
{
    private const string SaveFolderSettingsKey = "SaveFolder";
    private static readonly string DefaultSaveFolder =
        System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "Rhino_AIRenders");

    private readonly ISettingsService _settings;
    private string _saveFolder;
    private string _fileName;
    private AspectRatio _selectedAspectRatio;

    public OutputSectionViewModel(ISettingsService settings)
    {
        _settings = settings;
        _saveFolder = settings.GetString(SaveFolderSettingsKey, DefaultSaveFolder);
        _fileName = "";
        _selectedAspectRatio = AspectRatio.Wide;
    }

    public string SaveFolder
    {
        get => _saveFolder;
        set
        {
            // Settings are written and saved only when SetProperty reports a change, so the
            // persisted folder follows the value that was notified.
            if (SetProperty(ref _saveFolder, value))
            {
                _settings.SetString(SaveFolderSettingsKey, value);
                _settings.Save();
            }
        }
    }

    // Not persisted; only the save folder is written to settings.
    public string FileName
    {
        get => _fileName;
        set => SetProperty(ref _fileName, value);
    }

    public AspectRatio SelectedAspectRatio
    {
        get => _selectedAspectRatio;
        set => SetProperty(ref _selectedAspectRatio, value);
    }
}
