/*
 * One reader in a read-receipt list. ReadDetailText shows the reader's last read sequence when it
 * is above zero and a plain read label otherwise, and the LastReadSeq setter announces it again.
 */
using SecurityChat.Client.ViewModels;

namespace SecurityChat.Client.Models;

public sealed class ChatReadReceiptItemModel : ViewModelBase
{
    private string _userId = string.Empty;
    private string _displayName = string.Empty;
    private long _lastReadSeq;

    public string UserId
    {
        get => _userId;
        set => SetProperty(ref _userId, value);
    }

    public string DisplayName
    {
        get => _displayName;
        set => SetProperty(ref _displayName, value);
    }

    public long LastReadSeq
    {
        get => _lastReadSeq;
        set
        {
            if (SetProperty(ref _lastReadSeq, value))
            {
                OnPropertyChanged(nameof(ReadDetailText));
            }
        }
    }

    public string ReadDetailText => LastReadSeq > 0 ? $"已读到 {LastReadSeq}" : "已读";
}
