/*
 * Lists message status values; Unknown comes first, so it is the enum's default value.
 */
namespace SecurityChat.Client.Models;

public enum MessageStatusKind
{
    Unknown,
    Sending,
    Sent,
    Delivered,
    Read,
    Failed,
    Revoked
}
