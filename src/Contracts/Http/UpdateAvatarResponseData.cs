/*
 * Pairs an avatar URL with a storage key; both are empty strings by default.
 */
namespace SecurityChat.Client.Contracts.Http;

public sealed class UpdateAvatarResponseData
{
    public string AvatarUrl { get; set; } = string.Empty;

    public string StorageKey { get; set; } = string.Empty;
}
