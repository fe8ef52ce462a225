/*
 * Message and visibility for an error banner. Each raises PropertyChanged only when its value
 * actually changes.
 */
using System.ComponentModel;

namespace SecurityChat.Client.Models;

public sealed class ErrorBannerModel : INotifyPropertyChanged
{
    private string _message = string.Empty;
    private bool _isVisible;

    public string Message
    {
        get => _message;
        set
        {
            if (_message == value) return;
            _message = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Message)));
        }
    }

    public bool IsVisible
    {
        get => _isVisible;
        set
        {
            if (_isVisible == value) return;
            _isVisible = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsVisible)));
        }
    }

    /// <summary>
    /// Clears the text first and then hides, so up to two change events fire; an already cleared
    /// banner raises none.
    /// </summary>
    public void Clear()
    {
        Message = string.Empty;
        IsVisible = false;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
