/*
 * Drives the location-channel lifecycle against the test server host. One user creates a channel
 * at the default coordinates. A second user finds it nearby, views its members, joins and leaves,
 * and then the owner dissolves it. The two private helpers wrap the create and nearby calls, so
 * the fact reads as a plain sequence of API steps. A ChannelStore is filled from the joined list
 * to check the conversation-to-channel lookup. Every user is signed up fresh with NewName, so
 * facts sharing the class fixture do not see each other's channels.
 */
using SecurityChat.Client.Contracts.Http;
using SecurityChat.Client.Models;
using SecurityChat.Client.Stores;
using static SecurityChat.Client.Tests.ChatServerHost;

namespace SecurityChat.Client.Tests;

/// <summary>
/// Jobs 27-30: location channels through ChannelApiClient, as ChannelChatViewModel calls it, at
/// the default location of AppSettings.
/// </summary>
public sealed class ChannelJobTests(ChatServerHost host) : IClassFixture<ChatServerHost>
{
    /// <summary>
    /// Built only to read its default latitude and longitude. Both the channel and every nearby
    /// search use them, so each search point sits exactly at the channel's centre.
    /// </summary>
    private static readonly AppSettings Here = new();

    /// <summary>
    /// Creates the channel with a 3 km radius on behalf of owner. It fails the test unless the
    /// server answers OK, so callers can rely on Data being present.
    /// </summary>
    private async Task<ChannelResponseData> CreateChannelAsync(AuthStore owner)
    {
        var created = await host.Channels.CreateAsync(new ChannelCreateRequest
        {
            ConversationName = "外滩",
            GeoLat = Here.DefaultLatitude,
            GeoLng = Here.DefaultLongitude,
            RadiusKm = 3
        }, Token(owner));
        Assert.Equal("OK", created.Code);
        return created.Data!;
    }

    private async Task<List<ChannelResponseData>> NearbyAsync(AuthStore user, double lat, double lng, int radiusKm)
    {
        // Only the first page of ten is requested. The assertions look for one channel id, which
        // relies on it appearing within that page.
        var request = new ChannelNearbyRequest { GeoLat = lat, GeoLng = lng, RadiusKm = radiusKm, Page = 1, PageSize = 10 };
        return (await host.Channels.NearbyAsync(request, Token(user))).Data!;
    }

    [Fact]
    public async Task CreateChannel_FindNearby_Join_Leave_Dissolve()
    {
        var owner = await host.SignUpAsync(NewName("co"));
        var user = await host.SignUpAsync(NewName("cu"));
        var channel = await CreateChannelAsync(owner);
        // IsOwner is CreatedBy == current user id.
        Assert.Equal(("外滩", Id(owner)), (channel.ConversationName, channel.CreatedBy));

        // A 1 km search from the channel's own centre must find it, even though the channel was
        // created with a 3 km radius.
        Assert.Contains(await NearbyAsync(user, Here.DefaultLatitude, Here.DefaultLongitude, 1), x => x.ChannelId == channel.ChannelId);
        // Picking a nearby channel shows its members before joining.
        var before = (await host.Channels.MembersAsync(channel.ChannelId, Token(user))).Data!;
        Assert.Equal([(Id(owner), "OWNER")], before.Select(m => (m.UserId, m.Role)));
        Assert.Equal("OK", (await host.Channels.JoinAsync(new ChannelJoinRequest { ChannelId = channel.ChannelId }, Token(user))).Code);

        // The joined list is the only source of the conversation -> channel map a channel send uses.
        var store = new ChannelStore();
        // Every item comes from MineAsync, the user's joined list, which is why IsJoined is set to
        // true for each one.
        foreach (var item in (await host.Channels.MineAsync(Token(user))).Data!)
        {
            store.AddOrUpdate(new ChannelListItemModel { ChannelId = item.ChannelId, ConversationId = item.ConversationId, Title = item.ConversationName, IsJoined = true });
        }

        Assert.Equal(channel.ChannelId, store.GetByConversationId(channel.ConversationId)?.ChannelId);
        var members = (await host.Channels.MembersAsync(channel.ChannelId, Token(user))).Data!;
        Assert.Equal([(Id(owner), "OWNER"), (Id(user), "MEMBER")], members.Select(m => (m.UserId, m.Role)));

        Assert.Equal("OK", (await host.Channels.LeaveAsync(new ChannelLeaveRequest { ChannelId = channel.ChannelId }, Token(user))).Code);
        // Empty because this user joined nothing else, so leaving removed the only entry.
        Assert.Empty((await host.Channels.MineAsync(Token(user))).Data!);

        Assert.Equal("OK", (await host.Channels.DissolveAsync(new ChannelDissolveRequest { ChannelId = channel.ChannelId }, Token(owner))).Code);
        // The 5 km search after dissolving is wider than the 1 km search that found the channel.
        // Its absence therefore comes from the dissolve, not from the radius.
        Assert.DoesNotContain(await NearbyAsync(user, Here.DefaultLatitude, Here.DefaultLongitude, 5), x => x.ChannelId == channel.ChannelId);
        // Dissolving also removes the channel from the owner's own joined list.
        Assert.Empty((await host.Channels.MineAsync(Token(owner))).Data!);
    }
}
