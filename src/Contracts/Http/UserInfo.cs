namespace SecurityChat.Client.Contracts.Http;

/// <summary>
/// Editable profile fields; UpdateCurrentUserRequest adds Nickname. Birthday is "yyyy-MM-dd" or
/// empty.
/// </summary>
public class UserInfo
{
    public string Gender { get; set; } = string.Empty;

    public string Birthday { get; set; } = string.Empty;

    public string Signature { get; set; } = string.Empty;
}
