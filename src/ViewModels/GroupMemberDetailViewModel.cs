/*
 * Builds the detail view of one group member by merging the member's group entry with that user's
 * profile response. User id and role come from the member entry and the other profile fields from
 * the response. Display name and avatar fall back to the member entry when the profile leaves them
 * blank.
 */
using SecurityChat.Client.Contracts.Http;
using SecurityChat.Client.Models;

namespace SecurityChat.Client.ViewModels;

public sealed class GroupMemberDetailViewModel : ViewModelBase
{
    private string _userId = string.Empty;
    private string _username = string.Empty;
    private string _displayName = string.Empty;
    private string _role = string.Empty;
    private string _nickname = string.Empty;
    private string _gender = string.Empty;
    private string _birthday = string.Empty;
    private string _signature = string.Empty;
    private string _avatarUrl = string.Empty;

    public GroupMemberDetailViewModel(CurrentUserResponseData data, GroupMemberItemModel member)
    {
        UserId = member.UserId;
        Role = member.RoleText;
        Username = data.Username;
        Nickname = string.IsNullOrWhiteSpace(data.Nickname) ? data.Username : data.Nickname;
        // This reads Nickname as resolved on the line above. It is blank only when both the
        // response's nickname and username are blank, and only then is the member's group display
        // name used.
        DisplayName = string.IsNullOrWhiteSpace(Nickname) ? member.DisplayName : Nickname;
        Gender = string.IsNullOrWhiteSpace(data.Gender) ? "UNKNOWN" : data.Gender;
        Birthday = data.Birthday;
        Signature = data.Signature;
        // A profile avatar URL wins. A blank one, such as "", keeps the avatar from the member
        // list.
        AvatarUrl = string.IsNullOrWhiteSpace(data.AvatarUrl) ? member.AvatarUrl : data.AvatarUrl;
    }

    public string UserId { get => _userId; set => SetProperty(ref _userId, value); }
    public string Username { get => _username; set => SetProperty(ref _username, value); }
    public string DisplayName { get => _displayName; set => SetProperty(ref _displayName, value); }
    public string Role { get => _role; set => SetProperty(ref _role, value); }
    public string Nickname { get => _nickname; set => SetProperty(ref _nickname, value); }
    public string Gender { get => _gender; set => SetProperty(ref _gender, value); }
    public string Birthday { get => _birthday; set => SetProperty(ref _birthday, value); }
    public string Signature { get => _signature; set => SetProperty(ref _signature, value); }
    public string AvatarUrl { get => _avatarUrl; set => SetProperty(ref _avatarUrl, value); }
}
