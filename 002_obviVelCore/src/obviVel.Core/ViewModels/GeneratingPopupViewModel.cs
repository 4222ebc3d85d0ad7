using obviVel.Core.Services;

namespace obviVel.Core.ViewModels;

// Texts of the popup shown while a queue batch is generating.
public class GeneratingPopupViewModel : ViewModelBase
{
    public GeneratingPopupViewModel(ILocalizer localizer)
    {
        Title = localizer.Get("GenerateImage");
        Message = localizer.Get("StatusGeneratingQueue");
    }

    public string Title { get; }

    public string Message { get; }
}
