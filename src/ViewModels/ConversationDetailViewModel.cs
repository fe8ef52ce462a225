/*
 * Backs an editor for a conversation's title, avatar and announcement, keeping a last-saved copy
 * of each so a failed save can roll the fields back. Choosing an avatar only records a local file
 * path and shows it as a preview; the upload happens at save time through FileApiClient using the
 * stored access token. Saving validates the input, uploads any pending avatar, then passes the
 * trimmed values to the caller-supplied delegate and adopts the values its result returns.
 * IsSaving disables both commands while a save runs, and Status with IsStatusError reports
 * progress and failures.
 */
using System.IO;
using Microsoft.Win32;
using SecurityChat.Client.Contracts.Http;
using SecurityChat.Client.Helpers;
using SecurityChat.Client.Models;
using SecurityChat.Client.Services.Http;

namespace SecurityChat.Client.ViewModels;

public sealed class ConversationDetailViewModel : ViewModelBase
{
    private readonly FileApiClient _fileApiClient;
    private readonly string _accessToken;
    /// <summary>
    /// Fixed at construction; both command guards check it together with IsSaving.
    /// </summary>
    private readonly bool _canEdit;
    /// <summary>
    /// Called with title, avatar URL and announcement, in that order; its result decides success
    /// and supplies the values kept afterwards.
    /// </summary>
    private readonly Func<string, string, string, Task<ConversationDetailSaveResult>> _saveAsync;

    private string _title = string.Empty;
    private string _avatarUrl = string.Empty;
    private string _announcement = string.Empty;
    /// <summary>
    /// The _saved fields hold the last persisted values, and every failure after validation
    /// restores the visible properties from them.
    /// </summary>
    private string _savedTitle = string.Empty;
    private string _savedAvatarUrl = string.Empty;
    private string _savedAnnouncement = string.Empty;
    private string _status = string.Empty;
    /// <summary>
    /// Cleared after each upload or save outcome, but not when validation rejects the input, so a
    /// rejected save keeps the chosen file.
    /// </summary>
    private string? _pendingAvatarFilePath;
    private bool _isStatusError;
    private bool _isSaving;

    public ConversationDetailViewModel(
        ConversationListItemModel conversation,
        string detailType,
        string currentRole,
        int memberCount,
        FileApiClient fileApiClient,
        string accessToken,
        bool canEdit,
        Func<string, string, string, Task<ConversationDetailSaveResult>> saveAsync)
    {
        _fileApiClient = fileApiClient;
        _accessToken = accessToken;
        _canEdit = canEdit;
        _saveAsync = saveAsync;
        DetailType = detailType;
        Title = conversation.Title;
        AvatarUrl = conversation.AvatarUrl;
        Announcement = conversation.Announcement;
        _savedTitle = Title;
        _savedAvatarUrl = AvatarUrl;
        _savedAnnouncement = Announcement;
        ConversationId = conversation.ConversationId;
        // A blank or whitespace role is shown as "-".
        CurrentRole = string.IsNullOrWhiteSpace(currentRole) ? "-" : currentRole;
        MemberCount = memberCount;

        ChooseAvatarCommand = new AsyncRelayCommand(ChooseAvatarAsync, () => CanEdit && !IsSaving);
        SaveCommand = new AsyncRelayCommand(SaveAsync, () => CanEdit && !IsSaving);
    }

    public string DetailType { get; }
    public bool CanEdit => _canEdit;

    public string Title
    {
        get => _title;
        set => SetProperty(ref _title, value);
    }

    public string AvatarUrl
    {
        get => _avatarUrl;
        set => SetProperty(ref _avatarUrl, value);
    }

    public string Announcement
    {
        get => _announcement;
        set => SetProperty(ref _announcement, value);
    }

    public string ConversationId { get; }

    public string CurrentRole { get; }
    public int MemberCount { get; }

    public string Status
    {
        get => _status;
        private set
        {
            // HasStatus is re-raised only when the message text actually changes.
            if (SetProperty(ref _status, value))
            {
                OnPropertyChanged(nameof(HasStatus));
            }
        }
    }

    public bool HasStatus => !string.IsNullOrWhiteSpace(Status);

    public bool IsStatusError
    {
        get => _isStatusError;
        private set => SetProperty(ref _isStatusError, value);
    }

    public bool IsSaving
    {
        get => _isSaving;
        private set
        {
            // Raising both guards here keeps the buttons disabled for the whole save.
            if (SetProperty(ref _isSaving, value))
            {
                ChooseAvatarCommand.RaiseCanExecuteChanged();
                SaveCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public AsyncRelayCommand ChooseAvatarCommand { get; }
    public AsyncRelayCommand SaveCommand { get; }

    /// <summary>
    /// Runs synchronously despite returning a Task: it shows the dialog and returns an already
    /// completed task.
    /// </summary>
    private Task ChooseAvatarAsync()
    {
        var dialog = new OpenFileDialog
        {
            Title = "选择头像",
            Filter = "图片|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp|所有文件|*.*",
            Multiselect = false
        };

        if (dialog.ShowDialog() != true)
        {
            return Task.CompletedTask;
        }

        _pendingAvatarFilePath = dialog.FileName;
        // Until a save succeeds, AvatarUrl holds a local file path as a preview, not a server URL.
        AvatarUrl = dialog.FileName;
        SetStatus("已选择新头像，保存后生效", false);
        return Task.CompletedTask;
    }

    private async Task SaveAsync()
    {
        var trimmedTitle = Title.Trim();
        if (string.IsNullOrWhiteSpace(trimmedTitle))
        {
            SetStatus("请输入名称", true);
            return;
        }

        var trimmedAnnouncement = Announcement.Trim();
        // The limit applies after trimming, so 510 characters wrapped in extra spaces still
        // passes.
        if (trimmedAnnouncement.Length > 512)
        {
            SetStatus("公告不能超过 512 个字符", true);
            return;
        }

        IsSaving = true;
        try
        {
            // Without a pending file, the last saved avatar URL is sent unchanged.
            var avatarUrlToPersist = _savedAvatarUrl;
            if (!string.IsNullOrWhiteSpace(_pendingAvatarFilePath))
            {
                // The file may have been moved or deleted since it was picked; the preview reverts
                // and the user must choose again.
                if (!File.Exists(_pendingAvatarFilePath))
                {
                    AvatarUrl = _savedAvatarUrl;
                    _pendingAvatarFilePath = null;
                    SetStatus("头像文件不存在，请重新选择", true);
                    return;
                }

                SetStatus("正在上传头像...", false);
                var uploadResponse = await _fileApiClient.UploadAsync(_pendingAvatarFilePath, _accessToken);
                // The upload counts as successful only with an ordinal match on "OK" and non-null
                // Data; otherwise the server's message, or a default, is shown.
                if (!string.Equals(uploadResponse?.Code, "OK", StringComparison.Ordinal) || uploadResponse.Data == null)
                {
                    AvatarUrl = _savedAvatarUrl;
                    _pendingAvatarFilePath = null;
                    SetStatus(uploadResponse?.Message ?? "头像上传失败", true);
                    return;
                }

                avatarUrlToPersist = uploadResponse.Data.Url;
            }

            var saveResult = await _saveAsync(trimmedTitle, avatarUrlToPersist, trimmedAnnouncement);
            if (!saveResult.Success)
            {
                Title = _savedTitle;
                AvatarUrl = _savedAvatarUrl;
                Announcement = _savedAnnouncement;
                _pendingAvatarFilePath = null;
                SetStatus(saveResult.Message ?? "保存失败", true);
                return;
            }

            // The result's values, not the submitted ones, become the new baseline, so any change
            // the delegate makes to them appears in the fields.
            _savedTitle = saveResult.Title;
            _savedAvatarUrl = saveResult.AvatarUrl;
            _savedAnnouncement = saveResult.Announcement;
            Title = _savedTitle;
            AvatarUrl = _savedAvatarUrl;
            Announcement = _savedAnnouncement;
            _pendingAvatarFilePath = null;
            SetStatus("已保存", false);
        }
        finally
        {
            // Runs on every exit, including the early returns above and any exception, so the
            // commands are re-enabled.
            IsSaving = false;
        }
    }

    private void SetStatus(string message, bool isError)
    {
        // The error flag is set before the message, so listeners reacting to the Status change
        // read the matching IsStatusError.
        IsStatusError = isError;
        Status = message;
    }
}

/// <summary>
/// Returned by the save delegate: on success its Title, AvatarUrl and Announcement become the saved
/// values, and on failure its Message is shown, with a default when null.
/// </summary>
public sealed class ConversationDetailSaveResult
{
    public bool Success { get; init; }
    public string Message { get; init; }
    public string Title { get; init; } = string.Empty;
    public string AvatarUrl { get; init; } = string.Empty;
    public string Announcement { get; init; } = string.Empty;
}
