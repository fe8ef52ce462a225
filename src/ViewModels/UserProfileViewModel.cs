/*
 * Shows and edits the signed-in user's profile. The constructor seeds the properties from
 * AuthStore's current session and starts a background load from UserApiClient. Both the load and a
 * save copy the server data into the properties and into the current session, which SessionStore
 * then persists. Choosing an avatar only records a local file and previews it. Saving uploads that
 * file first, then sends the profile update, and on failure restores the last confirmed avatar
 * URL. Read-only mode and a missing access token turn loading and saving into no-ops.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Win32;
using SecurityChat.Client.Contracts.Http;
using SecurityChat.Client.Helpers;
using SecurityChat.Client.Services.Http;
using SecurityChat.Client.Services.Local;
using SecurityChat.Client.Stores;

namespace SecurityChat.Client.ViewModels
{
    public sealed class UserProfileViewModel : ViewModelBase
    {
        /// <summary>
        /// Last avatar URL confirmed by the session or the server; AvatarUrl is reset to it
        /// whenever a save fails or is abandoned.
        /// </summary>
        private string _savedAvatarUrl = string.Empty;
        public UserProfileViewModel(
            AuthStore authStore,
            UserApiClient userApiClient,
            SessionStore sessionStore,
            bool isReadOnly = false)
        {
            _authStore = authStore;
            _userApiClient = userApiClient;
            _sessionStore = sessionStore;
            _isReadOnly = isReadOnly;
            // The token is read once, so the load and save calls in this instance all use the
            // token present at construction; an empty token makes both of them return early.
            _accessToken = authStore.CurrentSession?.AccessToken ?? string.Empty;
            var currentSession = authStore.CurrentSession;
            Username = currentSession?.Username ?? string.Empty;
            // Until the load completes, the nickname shows the username.
            Nickname = currentSession?.Username ?? string.Empty;
            Gender = "UNKNOWN";
            Birthday = string.Empty;
            Signature = string.Empty;
            AvatarUrl = currentSession?.AvatarUrl ?? string.Empty;
            _savedAvatarUrl = AvatarUrl;

            ChooseAvatarCommand = new AsyncRelayCommand(ChooseAvatarAsync);
            SaveProfileCommand = new AsyncRelayCommand(SaveProfileAsync);
            // The constructor cannot await, so the load runs in the background. Failures are
            // caught inside the method. Values the user edits before the load finishes are
            // overwritten by the server values, except for a pending avatar choice.
            _ = LoadCurrentUserAsync();
        }

        private readonly AuthStore _authStore;
        private readonly UserApiClient _userApiClient;
        private readonly SessionStore _sessionStore;
        private readonly LogService _logService = new();
        private readonly string _accessToken;
        /// <summary>
        /// Non-null means a chosen local file has not been uploaded yet; only a successful save
        /// clears it.
        /// </summary>
        private string? _pendingAvatarFilePath;
        private bool _isBusy;
        private bool _isReadOnly;
        private string _username = string.Empty;
        private string _nickname = string.Empty;
        private string _gender = string.Empty;
        private string _birthday = string.Empty;
        private string _signature = string.Empty;
        private string _avatarUrl = string.Empty;
        private string _statusMessage = string.Empty;

        public string[] GenderOptions { get; } = ["UNKNOWN", "MALE", "FEMALE", "OTHER"];

        public string Username { get => _username; set => SetProperty(ref _username, value); }
        public string Nickname { get => _nickname; set => SetProperty(ref _nickname, value); }
        public string AvatarUrl { get => _avatarUrl; set => SetProperty(ref _avatarUrl, value); }

        public string Gender
        {
            get => _gender;
            set
            {
                // The radio-style booleans are derived from Gender, so each change re-notifies
                // them.
                if (SetProperty(ref _gender, value))
                {
                    OnPropertyChanged(nameof(IsGenderUnknown));
                    OnPropertyChanged(nameof(IsGenderMale));
                    OnPropertyChanged(nameof(IsGenderFemale));
                }
            }
        }

        public string Birthday
        {
            get => _birthday;
            set
            {
                if (SetProperty(ref _birthday, value))
                {
                    // BirthdayDate is parsed from _birthday on every read, so it must be
                    // re-notified when the string changes.
                    OnPropertyChanged(nameof(BirthdayDate));
                }
            }
        }

        public string Signature { get => _signature; set => SetProperty(ref _signature, value); }

        public bool IsGenderUnknown
        {
            // A blank gender also counts as unknown, so an empty value from the server selects the
            // unknown option.
            get => string.Equals(Gender, "UNKNOWN", StringComparison.OrdinalIgnoreCase) ||
                   string.IsNullOrWhiteSpace(Gender);
            // Only a true write changes Gender; false writes are ignored so clearing one option
            // cannot overwrite the value set by another.
            set { if (value) Gender = "UNKNOWN"; }
        }

        public bool IsGenderMale
        {
            get => string.Equals(Gender, "MALE", StringComparison.OrdinalIgnoreCase);
            set { if (value) Gender = "MALE"; }
        }

        public bool IsGenderFemale
        {
            get => string.Equals(Gender, "FEMALE", StringComparison.OrdinalIgnoreCase);
            set { if (value) Gender = "FEMALE"; }
        }

        public DateTime? BirthdayDate
        {
            // A string that is not exactly yyyy-MM-dd yields null here, while Birthday keeps the
            // raw string.
            get => TryParseBirthday(_birthday);
            // Stores the date as invariant yyyy-MM-dd; a null date clears Birthday to empty.
            set => Birthday = value?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? string.Empty;
        }

        public bool IsBusy { get => _isBusy; set => SetProperty(ref _isBusy, value); }
        public string StatusMessage { get => _statusMessage; set => SetProperty(ref _statusMessage, value); }

        public bool IsReadOnly
        {
            get => _isReadOnly;
            set
            {
                if (SetProperty(ref _isReadOnly, value))
                {
                    OnPropertyChanged(nameof(CanEditProfile));
                    OnPropertyChanged(nameof(CanChangeAvatar));
                }
            }
        }

        /// <summary>
        /// Both are derived from IsReadOnly, and its setter notifies them together.
        /// </summary>
        public bool CanEditProfile => !IsReadOnly;
        public bool CanChangeAvatar => !IsReadOnly;

        public AsyncRelayCommand ChooseAvatarCommand { get; }
        public AsyncRelayCommand SaveProfileCommand { get; }

        private async Task LoadCurrentUserAsync()
        {
            if (IsReadOnly)
            {
                return;
            }
            if (string.IsNullOrWhiteSpace(_accessToken))
            {
                return;
            }

            try
            {
                var response = await _userApiClient.GetMeAsync(_accessToken);
                // A null response, a non-OK code or missing data leaves the current values in
                // place.
                if (response?.Code == "OK" && response.Data is not null)
                {
                    Username = response.Data.Username;
                    Nickname = string.IsNullOrWhiteSpace(response.Data.Nickname)
                        ? response.Data.Username
                        : response.Data.Nickname;
                    Gender = string.IsNullOrWhiteSpace(response.Data.Gender) ? "UNKNOWN" : response.Data.Gender;
                    Birthday = response.Data.Birthday;
                    Signature = response.Data.Signature;
                    // If a file was chosen before the load finished, the preview path stays in
                    // AvatarUrl and only the rollback baseline is updated.
                    if (string.IsNullOrWhiteSpace(_pendingAvatarFilePath))
                    {
                        AvatarUrl = response.Data.AvatarUrl;
                        _savedAvatarUrl = AvatarUrl;
                    }
                    else
                    {
                        _savedAvatarUrl = response.Data.AvatarUrl;
                    }

                    // The session mirrors the username and avatar URL, and SessionStore persists
                    // the updated session.
                    if (_authStore.CurrentSession is not null)
                    {
                        _authStore.CurrentSession.Username = response.Data.Username;
                        _authStore.CurrentSession.AvatarUrl = response.Data.AvatarUrl;
                        await _sessionStore.SaveAsync(_authStore.CurrentSession);
                    }
                }
            }
            catch
            {
                // 资料加载失败时保留已有信息，避免影响页面交互。
            }
        }

        private Task ChooseAvatarAsync()
        {
            if (IsReadOnly)
            {
                return Task.CompletedTask;
            }
            // While a save is running, the pending file cannot be replaced mid-upload.
            if (IsBusy)
            {
                return Task.CompletedTask;
            }

            var dialog = new OpenFileDialog
            {
                Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp|All files|*.*",
                Title = "选择头像"
            };
            // ShowDialog returns bool?; a cancelled or closed dialog leaves all state unchanged.
            if (dialog.ShowDialog() != true)
            {
                return Task.CompletedTask;
            }

            _pendingAvatarFilePath = dialog.FileName;
            // AvatarUrl temporarily holds a local path as a preview until a save replaces it with
            // a server URL or rolls it back.
            AvatarUrl = dialog.FileName;
            StatusMessage = "已选择新头像，保存后生效";
            return Task.CompletedTask;
        }

        private async Task SaveProfileAsync()
        {
            // The command is created without a can-execute delegate, so these guards are what
            // block repeated or disallowed saves.
            if (IsReadOnly || IsBusy || string.IsNullOrWhiteSpace(_accessToken))
            {
                return;
            }

            IsBusy = true;
            StatusMessage = string.Empty;

            try
            {
                // Starts from the confirmed URL and switches to the uploaded one only after the
                // upload succeeds.
                var avatarUrlToPersist = _savedAvatarUrl;
                if (!string.IsNullOrWhiteSpace(_pendingAvatarFilePath))
                {
                    // The chosen file may have been removed since selection. The preview is
                    // reverted, but the pending path is kept, so later saves fail the same way
                    // until another file is chosen.
                    if (!File.Exists(_pendingAvatarFilePath))
                    {
                        AvatarUrl = _savedAvatarUrl;
                        StatusMessage = "头像文件不存在，请重新选择";
                        return;
                    }

                    StatusMessage = "正在上传头像...";
                    await _logService.WriteAsync("INFO", "USER_PROFILE", $"Uploading avatar from {_pendingAvatarFilePath}");
                    var avatarResponse = await _userApiClient.UpdateAvatarAsync(_pendingAvatarFilePath, _accessToken);
                    await _logService.WriteAsync(
                        "INFO",
                        "USER_PROFILE",
                        $"Avatar upload result code={avatarResponse?.Code}, message={avatarResponse?.Message}, avatarUrl={avatarResponse?.Data?.AvatarUrl}");
                    // A failed upload stops the save before any profile data is sent.
                    if (avatarResponse?.Code != "OK" || avatarResponse.Data is null)
                    {
                        AvatarUrl = _savedAvatarUrl;
                        StatusMessage = avatarResponse?.Message ?? "头像更新失败";
                        return;
                    }

                    avatarUrlToPersist = avatarResponse.Data.AvatarUrl;
                    StatusMessage = "头像已上传，正在保存资料...";
                }

                // This request carries no avatar field. Birthday goes through BirthdayDate, so an
                // unparseable Birthday string is sent as empty.
                var response = await _userApiClient.UpdateProfileAsync(new UpdateCurrentUserRequest
                {
                    Nickname = Nickname,
                    Gender = Gender,
                    Birthday = BirthdayDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? string.Empty,
                    Signature = Signature
                }, _accessToken);
                if (response?.Code == "OK" && response.Data is not null)
                {
                    Username = response.Data.Username;
                    Nickname = response.Data.Nickname;
                    Gender = response.Data.Gender;
                    Birthday = response.Data.Birthday;
                    Signature = response.Data.Signature;
                    // Prefers the uploaded or previously confirmed URL and uses the response's URL
                    // only when that is blank.
                    AvatarUrl = string.IsNullOrWhiteSpace(avatarUrlToPersist) ? response.Data.AvatarUrl : avatarUrlToPersist;
                    _savedAvatarUrl = AvatarUrl;
                    // Clearing the path makes the next save skip the upload.
                    _pendingAvatarFilePath = null;
                    StatusMessage = "资料已保存";
                    if (_authStore.CurrentSession is not null)
                    {
                        _authStore.CurrentSession.Username = response.Data.Username;
                        _authStore.CurrentSession.AvatarUrl = AvatarUrl;
                        await _sessionStore.SaveAsync(_authStore.CurrentSession);
                    }
                }
                else
                {
                    // If an upload succeeded but this update failed, the preview still reverts to
                    // the old URL and the pending path remains, so the next save uploads again.
                    AvatarUrl = _savedAvatarUrl;
                    StatusMessage = response?.Message ?? "保存失败";
                }
            }
            catch (Exception ex)
            {
                AvatarUrl = _savedAvatarUrl;
                StatusMessage = ex.Message;
            }
            finally
            {
                // Runs after the early returns as well, so IsBusy never stays set.
                IsBusy = false;
            }
        }

        private static DateTime? TryParseBirthday(string? birthday)
        {
            // Blank input gives null. Only the exact yyyy-MM-dd form parses; .Date keeps the value
            // at midnight.
            return string.IsNullOrWhiteSpace(birthday)
                ? null
                : DateTime.TryParseExact(birthday, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var value)
                    ? value.Date
                    : null;
        }
    }
}
