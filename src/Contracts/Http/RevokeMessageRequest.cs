/*
 * Identifies a message by a numeric id, which is zero until it is set.
 */
namespace SecurityChat.Client.Contracts.Http;

public sealed class RevokeMessageRequest
{
    public long MsgId { get; set; }
}
