/*
 * Plain, non-notifying row model for a conversation member, deriving an avatar fallback letter and
 * a role label from its stored fields.
 */
namespace SecurityChat.Client.Models;

public sealed class ChannelMemberItemModel
{
    public string UserId { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    public string AvatarUrl { get; set; } = string.Empty;

    public string Role { get; set; } = string.Empty;

    public bool CanRemove { get; set; }

    public string AvatarFallbackText =>
        !string.IsNullOrWhiteSpace(DisplayName)
            ? DisplayName[..1].ToUpperInvariant()
            : "?";

    public string RoleText =>
        Role switch
        {
            "OWNER" => "群主",
            "ADMIN" => "管理员",
            _ => "成员"
        };
}
