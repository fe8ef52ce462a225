/*
 * Saves an avatar and then the profile fields for a fresh user, in the order the profile screen
 * uses. It then reloads the current user to check that both changes were kept. TempFile writes the
 * given bytes to a uniquely named file under the test data home, so the avatar upload reads a real
 * file.
 */
using SecurityChat.Client.Contracts.Http;
using static SecurityChat.Client.Tests.ChatServerHost;

namespace SecurityChat.Client.Tests;

/// <summary>
/// Own profile and avatar, as UserProfileViewModel saves them.
/// </summary>
public sealed class ProfileAndFileJobTests(ChatServerHost host) : IClassFixture<ChatServerHost>
{
    private static string TempFile(string extension, byte[] bytes)
    {
        var path = Path.Combine(TestEnvironment.DataHome, Guid.NewGuid().ToString("N") + extension);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    [Fact]
    public async Task UpdateAvatarAndProfile_AreKept()
    {
        var me = await host.SignUpAsync(NewName("pu"));
        byte[] png = [0x89, 0x50, 0x4E, 0x47, 1, 2, 3];

        // Avatar first, then the profile form, as SaveProfileAsync does.
        var avatar = await host.Users.UpdateAvatarAsync(TempFile(".png", png), Token(me));
        Assert.Equal("OK", avatar.Code);
        var saved = await host.Users.UpdateProfileAsync(new UpdateCurrentUserRequest
        {
            Nickname = "新昵称",
            Gender = "FEMALE",
            Birthday = "1990-01-02",
            Signature = "你好"
        }, Token(me));
        // The update's own response already echoes every saved field.
        Assert.Equal(("新昵称", "FEMALE", "1990-01-02", "你好"), (saved.Data!.Nickname, saved.Data.Gender, saved.Data.Birthday, saved.Data.Signature));

        var reloaded = (await host.Users.GetMeAsync(Token(me))).Data!;
        // The reloaded avatar URL must equal the one the upload returned, and the profile text
        // must survive the reload.
        Assert.Equal((avatar.Data!.AvatarUrl, "新昵称", "你好"), (reloaded.AvatarUrl, reloaded.Nickname, reloaded.Signature));
    }
}
