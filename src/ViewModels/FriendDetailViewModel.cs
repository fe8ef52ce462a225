/*
 * Holds one friend's profile for display, copied once from a user response. Each property raises
 * change notification through SetProperty when it is assigned.
 */
using SecurityChat.Client.Contracts.Http;

namespace SecurityChat.Client.ViewModels;

public sealed class FriendDetailViewModel : ViewModelBase
{
    private string _userId = string.Empty;
    private string _username = string.Empty;
    private string _nickname = string.Empty;
    private string _gender = string.Empty;
    private string _birthday = string.Empty;
    private string _signature = string.Empty;
    private string _avatarUrl = string.Empty;

    public FriendDetailViewModel(CurrentUserResponseData data)
    {
        UserId = data.UserId;
        Username = data.Username;
        // A blank or whitespace nickname falls back to the username, so Nickname "  " with
        // Username "alice" shows "alice".
        Nickname = string.IsNullOrWhiteSpace(data.Nickname) ? data.Username : data.Nickname;
        // A missing or blank gender becomes the literal "UNKNOWN". The other fields are copied as
        // given, with no fallback.
        Gender = string.IsNullOrWhiteSpace(data.Gender) ? "UNKNOWN" : data.Gender;
        Birthday = data.Birthday;
        Signature = data.Signature;
        AvatarUrl = data.AvatarUrl;
    }

    public string UserId { get => _userId; set => SetProperty(ref _userId, value); }
    public string Username { get => _username; set => SetProperty(ref _username, value); }
    public string Nickname { get => _nickname; set => SetProperty(ref _nickname, value); }
    public string Gender { get => _gender; set => SetProperty(ref _gender, value); }
    public string Birthday { get => _birthday; set => SetProperty(ref _birthday, value); }
    public string Signature { get => _signature; set => SetProperty(ref _signature, value); }
    public string AvatarUrl { get => _avatarUrl; set => SetProperty(ref _avatarUrl, value); }
}
