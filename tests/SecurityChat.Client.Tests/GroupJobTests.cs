/*
 * Creates groups on the test server and manages their membership through the conversation API
 * client. The flows cover inviting, granting and revoking admin, removal by an admin, transferring
 * ownership, leaving and dissolving. After each change, RolesAsync reads the roles back as a map
 * from user id to role string, so the assertions compare whole role maps. A dissolved group is
 * also checked through a ConversationStore load, to see it vanish from a remaining member's list.
 */
using SecurityChat.Client.Contracts.Http;
using SecurityChat.Client.Services.Local;
using SecurityChat.Client.Stores;
using static SecurityChat.Client.Tests.ChatServerHost;

namespace SecurityChat.Client.Tests;

/// <summary>
/// Jobs 21-25: create a group and manage its members through ConversationApiClient, as
/// GroupChatViewModel calls it; roles are read back from the members list it reloads.
/// </summary>
public sealed class GroupJobTests(ChatServerHost host) : IClassFixture<ChatServerHost>
{
    private async Task<Dictionary<string, string>> RolesAsync(string conversationId, AuthStore viewer)
    {
        var members = await host.Conversations.GetConversationMembersAsync(conversationId, Token(viewer));
        // ToDictionary throws on a duplicate user id, so a member listed twice fails the test
        // here.
        return members.Data!.ToDictionary(m => m.UserId, m => m.Role);
    }

    /// <summary>
    /// The owner is not in the members list passed to the server, yet the role checks expect the
    /// owner as OWNER.
    /// </summary>
    private async Task<string> CreateGroupAsync(AuthStore owner, params AuthStore[] members)
    {
        var created = await host.Conversations.CreateGroupConversationAsync(new CreateGroupConversationRequest
        {
            Name = "项目组",
            MemberUserIds = members.Select(Id).ToList()
        }, Token(owner));
        Assert.Equal("OK", created.Code);
        return created.Data!.ConversationId;
    }

    [Fact]
    public async Task CreateGroup_Invite_SetAdmin_Remove()
    {
        var owner = await host.SignUpAsync(NewName("go"));
        var m1 = await host.SignUpAsync(NewName("gm"));
        var m2 = await host.SignUpAsync(NewName("gm"));
        var id = await CreateGroupAsync(owner, m1);
        // Single throws unless the new group appears exactly once in m1's groups.
        Assert.Equal("项目组", (await host.Conversations.GetMyGroupsAsync(Token(m1))).Data!.Single(g => g.ConversationId == id).Title);

        Assert.Equal("OK", (await host.Conversations.InviteGroupMemberAsync(new GroupInviteRequest { ConversationId = id, InviteeUserIds = [Id(m2)] }, Token(owner))).Code);
        Assert.Equal("OK", (await host.Conversations.SetGroupAdminAsync(new GroupSetAdminRequest { ConversationId = id, TargetUserId = Id(m1), Admin = true }, Token(owner))).Code);
        // Dictionary equality compares entries, so the map must hold exactly these three members
        // with these roles.
        Assert.Equal(
            new Dictionary<string, string> { [Id(owner)] = "OWNER", [Id(m1)] = "ADMIN", [Id(m2)] = "MEMBER" },
            await RolesAsync(id, owner));

        // The admin removes a plain member; the owner takes the admin role back.
        Assert.Equal("OK", (await host.Conversations.RemoveGroupMemberAsync(new GroupRemoveMemberRequest { ConversationId = id, TargetUserId = Id(m2) }, Token(m1))).Code);
        Assert.Equal("OK", (await host.Conversations.SetGroupAdminAsync(new GroupSetAdminRequest { ConversationId = id, TargetUserId = Id(m1), Admin = false }, Token(owner))).Code);
        Assert.Equal(
            new Dictionary<string, string> { [Id(owner)] = "OWNER", [Id(m1)] = "MEMBER" },
            await RolesAsync(id, owner));
        // m2 no longer sees the group after being removed.
        Assert.DoesNotContain((await host.Conversations.GetMyGroupsAsync(Token(m2))).Data!, g => g.ConversationId == id);
    }

    [Fact]
    public async Task TransferOwner_ThenOldOwnerLeaves_ThenNewOwnerDissolves()
    {
        var owner = await host.SignUpAsync(NewName("go"));
        var m1 = await host.SignUpAsync(NewName("gm"));
        var m2 = await host.SignUpAsync(NewName("gm"));
        var id = await CreateGroupAsync(owner, m1, m2);

        Assert.Equal("OK", (await host.Conversations.TransferGroupOwnerAsync(new GroupTransferOwnerRequest { ConversationId = id, TargetUserId = Id(m1) }, Token(owner))).Code);
        // Read as m1, the new owner. The old owner drops to MEMBER, not to ADMIN.
        var roles = await RolesAsync(id, m1);
        Assert.Equal(("MEMBER", "OWNER"), (roles[Id(owner)], roles[Id(m1)]));

        // The leave is made by the former owner, who is now a plain member.
        Assert.Equal("OK", (await host.Conversations.LeaveGroupAsync(new GroupLeaveRequest { ConversationId = id }, Token(owner))).Code);
        Assert.DoesNotContain(Id(owner), (await RolesAsync(id, m1)).Keys);
        Assert.DoesNotContain((await host.Conversations.GetMyGroupsAsync(Token(owner))).Data!, g => g.ConversationId == id);

        // Dissolved: gone from every member's groups and conversation list.
        Assert.Equal("OK", (await host.Conversations.DissolveGroupAsync(new GroupDissolveRequest { ConversationId = id }, Token(m1))).Code);
        // m2 was never removed, so an empty list shows the dissolve took the group away from
        // ordinary members too.
        Assert.Empty((await host.Conversations.GetMyGroupsAsync(Token(m2))).Data!);
        var m2Conversations = new ConversationStore(new LogService());
        await m2Conversations.LoadAsync(host.Conversations, Token(m2), Id(m2));
        // This group was m2's only conversation, so an empty store shows it also dropped out of
        // the conversation list.
        Assert.Empty(m2Conversations.Items);
    }
}
