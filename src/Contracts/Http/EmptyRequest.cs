namespace SecurityChat.Client.Contracts.Http;

/// <summary>
/// Serializes to {} for POST endpoints that take no arguments.
/// </summary>
public sealed class EmptyRequest
{
}
