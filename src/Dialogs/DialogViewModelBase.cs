using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ServiceCredentials.Dialogs;

/// <summary>
/// Base of the dialog view models. The Save and Cancel commands take the dialog window as
/// parameter; Save closes it as saved only when SaveData accepts the input.
/// </summary>
public abstract partial class DialogViewModelBase : ObservableObject
{
    protected readonly ILogger<DialogViewModelBase> _log;

    [ObservableProperty]
    private string dialogTitle = string.Empty;

    protected DialogViewModelBase(ILogger<DialogViewModelBase> logger)
    {
        _log = logger;
    }

    /// <summary>
    /// Prepares the dialog before it is shown.
    /// </summary>
    public virtual void Setup()
    {
    }

    public abstract bool SaveData(object window);

    [RelayCommand]
    private void Save(object window)
    {
        if (SaveData(window))
            ((Window)window).DialogResult = true;
    }

    [RelayCommand]
    private void Cancel(object window)
    {
        ((Window)window).DialogResult = false;
    }
}
