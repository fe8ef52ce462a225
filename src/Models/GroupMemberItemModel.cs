/*
 * Plain member row for group management. Its labels are computed on every read, and it raises no
 * change notifications.
 */
namespace SecurityChat.Client.Models;

public sealed class GroupMemberItemModel
{
    public string UserId { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    public string AvatarUrl { get; set; } = string.Empty;

    public string Role { get; set; } = string.Empty;

    /// <summary>
    /// First character uppercased, or "?" for a blank name.
    /// </summary>
    public string AvatarFallbackText =>
        string.IsNullOrWhiteSpace(DisplayName) ? "?" : DisplayName[..1].ToUpperInvariant();

    /// <summary>
    /// Role matches case-insensitively; any value other than OWNER or ADMIN shows the member label.
    /// </summary>
    public string RoleText =>
        Role.ToUpperInvariant() switch
        {
            "OWNER" => "群主",
            "ADMIN" => "管理员",
            _ => "成员"
        };

    public string AdminActionText =>
        string.Equals(Role, "ADMIN", StringComparison.OrdinalIgnoreCase)
            ? "取消管理员"
            : "设为管理员";

    public bool CanRemove { get; set; }

    public bool CanToggleAdmin { get; set; }
}
