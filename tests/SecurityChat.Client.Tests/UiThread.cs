using System.Collections.Concurrent;

namespace SecurityChat.Client.Tests;

/// <summary>
/// Stands in for the WPF dispatcher: one thread runs the test body, its continuations and every
/// WebSocket event (WsClient raises them through the context captured on connect), one at a time
/// in order, as the app runs them. An exception thrown by any of them fails the run.
/// </summary>
internal sealed class UiThread : SynchronizationContext
{
    private readonly BlockingCollection<(SendOrPostCallback Callback, object? State)> _queue = new();
    private readonly List<Exception> _errors = new();

    public static Task Run(Func<Task> body)
    {
        var ui = new UiThread();
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            SetSynchronizationContext(ui);
            ui.Post(async _ =>
            {
                try
                {
                    await body();
                }
                catch (Exception e)
                {
                    ui._errors.Insert(0, e);
                }

                ui._queue.CompleteAdding();
            }, null);
            foreach (var (callback, state) in ui._queue.GetConsumingEnumerable())
            {
                try
                {
                    callback(state);
                }
                catch (Exception e)
                {
                    ui._errors.Add(e);
                }
            }

            if (ui._errors.Count == 0)
            {
                done.SetResult();
            }
            else
            {
                done.SetException(ui._errors);
            }
        })
        { IsBackground = true };
        thread.Start();
        return done.Task;
    }

    public override void Post(SendOrPostCallback d, object? state)
    {
        // Events of sockets still open after the test body ended are dropped.
        try
        {
            _queue.Add((d, state));
        }
        catch (InvalidOperationException)
        {
        }
    }

    public override SynchronizationContext CreateCopy() => this;
}
