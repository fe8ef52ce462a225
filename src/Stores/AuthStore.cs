using SecurityChat.Client.Models;
using System;

namespace SecurityChat.Client.Stores;

public sealed class AuthStore
{
    public SessionInfo? CurrentSession { get; private set; }

    public bool IsLoggedIn => !string.IsNullOrWhiteSpace(CurrentSession?.AccessToken);

    public void SetSession(SessionInfo session)
    {
        CurrentSession = session;
    }

    public bool ShouldRefreshAccessToken()
    {
        // Refresh once the token is within 15 minutes of expiry or already expired; with no expiry
        // time set, this never asks for a refresh.
        return CurrentSession?.AccessTokenExpireAt != null &&
               CurrentSession.AccessTokenExpireAt.Value <= DateTime.UtcNow.AddMinutes(15);
    }

    public void Clear()
    {
        CurrentSession = null;
    }
}
