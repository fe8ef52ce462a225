/*
 * Walks the friend workflow between fresh users on the test server: search by name, send a
 * request, approve it on the other side, then delete. It also covers paging of both request tabs
 * and the refusal of a repeated request. Each user has a separate FriendStore, which changes only
 * through calls made on it, so the other side must refresh or load before its lists reflect a
 * change. SendRequestAsync returns a success flag with the server's message, and the tests compare
 * that pair directly.
 */
using SecurityChat.Client.Stores;
using static SecurityChat.Client.Tests.ChatServerHost;

namespace SecurityChat.Client.Tests;

/// <summary>
/// Jobs 17-19: find a user, send a request, approve it, delete the friend; through the calls
/// FriendListViewModel makes (UserApiClient search, FriendStore for the rest).
/// </summary>
public sealed class FriendJobTests(ChatServerHost host) : IClassFixture<ChatServerHost>
{
    [Fact]
    public async Task FindUser_SendRequest_Approve_ThenDelete()
    {
        var a = await host.SignUpAsync(NewName("fa"));
        var bName = NewName("fb");
        var b = await host.SignUpAsync(bName);
        var aFriends = new FriendStore();
        var bFriends = new FriendStore();

        var found = await host.Users.SearchUsersAsync(bName, Token(a));
        // Single fails if the search returns more than one user. The test relies on NewName making
        // b's name unique.
        var target = Assert.Single(found.Data!);
        Assert.Equal(Id(b), target.UserId);

        Assert.Equal((true, "好友请求已发出"), await aFriends.SendRequestAsync(host.Friends, Token(a), target.UserId, string.Empty));
        // A successful send adds the pending row locally, without any reload.
        Assert.Single(aFriends.OutgoingRequests);

        // The request tab of b, then approve on its row.
        await bFriends.RefreshRequestsAsync(host.Friends, Token(b));
        var incoming = Assert.Single(bFriends.IncomingRequests);
        Assert.Equal(a.CurrentSession!.Username, incoming.DisplayName);
        Assert.True(await bFriends.HandleIncomingRequestAsync(host.Friends, Token(b), incoming.RequestId, "APPROVED"));
        Assert.Empty(bFriends.IncomingRequests);
        // Approving both removes the request from b's list and adds a as b's friend, with no
        // reload by b.
        Assert.Equal(Id(a), Assert.Single(bFriends.Friends).UserId);

        // a's store changes only after LoadAsync, which must refresh both the friends list and the
        // outgoing requests.
        await aFriends.LoadAsync(host.Friends, Token(a));
        Assert.Equal(Id(b), Assert.Single(aFriends.Friends).UserId);
        Assert.Empty(aFriends.OutgoingRequests);

        // Deleting ends the friendship on both sides.
        Assert.True(await aFriends.DeleteFriendAsync(host.Friends, Token(a), Id(b)));
        Assert.Empty(aFriends.Friends);
        // b's store still lists a until its friends are reloaded.
        await bFriends.LoadFriendsAsync(host.Friends, Token(b));
        Assert.Empty(bFriends.Friends);
    }

    [Fact]
    public async Task RequestTabs_LoadMore_BringsTheNextPageOfEach()
    {
        var me = await host.SignUpAsync(NewName("fp"));
        var myFriends = new FriendStore();
        for (var i = 0; i < 11; i++)
        {
            await new FriendStore().SendRequestAsync(host.Friends, Token(await host.SignUpAsync(NewName("fi"))), Id(me), string.Empty);
            await myFriends.SendRequestAsync(host.Friends, Token(me), Id(await host.SignUpAsync(NewName("fo"))), string.Empty);
        }

        await myFriends.RefreshRequestsAsync(host.Friends, Token(me));
        // Each next-page call must append only the eleventh request, without repeating rows from
        // the first page.
        await myFriends.LoadNextIncomingPageAsync(host.Friends, Token(me));
        await myFriends.LoadNextOutgoingPageAsync(host.Friends, Token(me));

        // Ten on the first page and the eleventh on the second, each once.
        Assert.Equal((11, 11), (myFriends.IncomingRequests.Count, myFriends.OutgoingRequests.Count));
        // Both flags are false once the eleventh request is loaded, so no further pages remain.
        Assert.Equal((false, false), (myFriends.HasMoreIncoming, myFriends.HasMoreOutgoing));
    }

    [Fact]
    public async Task SecondRequestToSameUser_IsRefusedWithServerMessage()
    {
        var a = await host.SignUpAsync(NewName("fa"));
        var b = await host.SignUpAsync(NewName("fb"));
        var aFriends = new FriendStore();

        Assert.True((await aFriends.SendRequestAsync(host.Friends, Token(a), Id(b), string.Empty)).Item1);
        // The second send returns false together with the server's message, passed through
        // unchanged.
        Assert.Equal((false, "已发送过好友请求，请等待对方处理"), await aFriends.SendRequestAsync(host.Friends, Token(a), Id(b), string.Empty));
        // Only the first send added a pending row.
        Assert.Single(aFriends.OutgoingRequests);
    }
}
