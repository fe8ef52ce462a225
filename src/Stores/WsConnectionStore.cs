namespace SecurityChat.Client.Stores;

/// <summary>
/// Connection state shown in the workspace status bar. Changed fires after every mark, even when
/// the text stays the same.
/// </summary>
public sealed class WsConnectionStore
{
    public event Action? Changed;

    public string ConnectionStateText { get; private set; } = "未连接";

    public void MarkConnected()
    {
        ConnectionStateText = "已连接";
        Changed?.Invoke();
    }

    public void MarkDisconnected(string reason)
    {
        ConnectionStateText = string.IsNullOrWhiteSpace(reason) ? "未连接" : $"未连接：{reason}";
        Changed?.Invoke();
    }
}
