namespace Heirloom.Core.Jobs;

public enum JobState
{
    Waiting,
    Running,
    Paused,
    Done,
    Failed,
    Cancelled
}

/// <summary>
/// A long piece of background work that reports its progress and can be paused, resumed or
/// cancelled. The work itself checks in at <see cref="CheckpointAsync"/>, where a pause holds it.
/// </summary>
public abstract class Job
{
    private readonly object _gate = new();
    private readonly CancellationTokenSource _cancel = new();
    private TaskCompletionSource? _resume;

    public abstract string Kind { get; }
    public abstract string Title { get; }

    protected internal abstract string Serialize();
    protected internal abstract Task RunAsync(CancellationToken ct);

    public int Done { get; private set; }
    public int Total { get; private set; }
    public string Message { get; private set; } = "";
    public int EtaSeconds { get; private set; }
    public JobState State { get; private set; } = JobState.Waiting;
    public string? Error { get; private set; }

    /// <summary>True between <see cref="Pause"/> and <see cref="Resume"/>.</summary>
    public bool PauseRequested
    {
        get { lock (_gate) return _resume is not null; }
    }

    public event Action? Changed;

    protected void Report(int done, int total, string message, int etaSeconds = 0)
    {
        (Done, Total, Message, EtaSeconds) = (done, total, message, etaSeconds);
        Changed?.Invoke();
    }

    public void Pause()
    {
        lock (_gate) _resume ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Changed?.Invoke();
    }

    public void Resume()
    {
        TaskCompletionSource? resume;
        lock (_gate) (resume, _resume) = (_resume, null);
        resume?.TrySetResult();
        Changed?.Invoke();
    }

    public void Cancel() => _cancel.Cancel();

    /// <summary>Holds the work here while it is paused; throws once it is cancelled.</summary>
    protected async Task CheckpointAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        Task? resumed;
        lock (_gate) resumed = _resume?.Task;
        if (resumed is null) return;
        SetState(JobState.Paused);
        await resumed.WaitAsync(ct).ConfigureAwait(false);
        SetState(JobState.Running);
    }

    /// <summary>Runs the work once, ending Done, Failed (with <see cref="Error"/>) or Cancelled.</summary>
    public async Task StartAsync(CancellationToken ct = default)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _cancel.Token);
        Error = null;
        SetState(JobState.Running);
        try
        {
            await RunAsync(linked.Token).ConfigureAwait(false);
            SetState(JobState.Done);
        }
        catch (OperationCanceledException) when (linked.IsCancellationRequested)
        {
            SetState(JobState.Cancelled);
        }
        catch (Exception ex)
        {
            Error = ex.Message;
            SetState(JobState.Failed);
        }
    }

    private void SetState(JobState state)
    {
        State = state;
        Changed?.Invoke();
    }
}
