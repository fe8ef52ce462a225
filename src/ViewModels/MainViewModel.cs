/*
 * Holds shell state: the shared AuthStore and the selected section, which starts on a fixed
 * default label and notifies on change.
 */
using SecurityChat.Client.Stores;

namespace SecurityChat.Client.ViewModels;

public sealed class MainViewModel : ViewModelBase
{
    private string _selectedSection = "会话";

    public MainViewModel(AuthStore authStore)
    {
        AuthStore = authStore;
    }

    public AuthStore AuthStore { get; }

    public string SelectedSection
    {
        get => _selectedSection;
        set => SetProperty(ref _selectedSection, value);
    }
}
