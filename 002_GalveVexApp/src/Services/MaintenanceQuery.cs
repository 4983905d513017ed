/*
 * Runs maintenance queries on the thread pool, bounded by a timeout and the caller's token.
 * Instances share a `_pending` list, guarded by `_sync`, that holds running queries and their
 * background observers, so new queries are refused while two are unfinished. On timeout or
 * cancellation, each query's own token is cancelled while the caller is released at once. An
 * observer then waits for the query to end, logs failures and disposes its token source.
 */
using Serilog;

namespace GalveVex.App.Services;

internal sealed class MaintenanceQuery
{
    internal static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(30);

    private readonly object _sync = new();
    private readonly List<Task> _pending = new();

    /// <summary>
    /// Zero, negative values (including `Timeout.InfiniteTimeSpan`) and anything above
    /// `uint.MaxValue - 1` milliseconds are rejected.
    /// </summary>
    internal static TimeSpan ValidateTimeout(TimeSpan timeout)
    {
        if (timeout <= TimeSpan.Zero ||
            timeout.TotalMilliseconds > uint.MaxValue - 1)
            throw new ArgumentOutOfRangeException(nameof(timeout));

        return timeout;
    }

    internal async Task<T> RunAsync<T>(
        Func<CancellationToken, Task<T>> query,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        CancellationTokenSource backendCancellation;
        Task<T> pending;
        lock (_sync)
        {
            _pending.RemoveAll(task => task.IsCompleted);
            if (_pending.Count >= 2)
                throw new InvalidOperationException(
                    "Consultas anteriores ainda estão encerrando; aguarde antes de tentar novamente.");
            // Checked after the capacity test, so a cancelled caller starts nothing and adds
            // nothing to `_pending`.
            cancellationToken.ThrowIfCancellationRequested();
            backendCancellation = new CancellationTokenSource();
            pending = Task.Run(
                () => query(backendCancellation.Token),
                backendCancellation.Token);
            _pending.Add(pending);
        }

        // Stays completed when the query succeeds or faults, so the observer only waits on a
        // cancellation that was actually requested.
        Task cancellation = Task.CompletedTask;
        try
        {
            var value = await pending.WaitAsync(timeout, cancellationToken)
                .ConfigureAwait(false);
            // If the caller cancelled just as the query finished, cancellation wins over the
            // result.
            cancellationToken.ThrowIfCancellationRequested();
            return value;
        }
        catch (TimeoutException)
        {
            cancellation = backendCancellation.CancelAsync();
            throw new TimeoutException("A consulta excedeu o tempo limite.");
        }
        catch (OperationCanceledException)
        {
            cancellation = backendCancellation.CancelAsync();
            throw;
        }
        finally
        {
            lock (_sync)
            {
                // The query is swapped for its observer, so the slot stays taken until the query
                // really ends and the source is disposed; a query fault reaches the caller and is
                // also logged.
                _pending.Remove(pending);
                _pending.Add(
                    ObserveAndDisposeAsync(pending, cancellation, backendCancellation));
            }
        }
    }

    /// <summary>
    /// Fire-and-forget cancel whose callback failures are logged rather than left unobserved.
    /// </summary>
    internal static void RequestCancellation(CancellationTokenSource? source)
    {
        if (source != null)
            _ = ObserveCancellationAsync(source.CancelAsync());
    }

    private static async Task ObserveCancellationAsync(Task cancellation)
    {
        try
        {
            await cancellation.ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Warning(
                "Falha em callback de cancelamento de consulta: {ExceptionType}",
                ex.GetType().Name);
        }
    }

    private static async Task ObserveAndDisposeAsync(
        Task pending,
        Task cancellation,
        CancellationTokenSource source)
    {
        // The source is disposed only after both the query and its cancellation have finished.
        try
        {
            await Task.WhenAll(
                ObserveBackendAsync(pending), ObserveCancellationAsync(cancellation))
                .ConfigureAwait(false);
        }
        finally
        {
            source.Dispose();
        }
    }

    private static async Task ObserveBackendAsync(Task pending)
    {
        try
        {
            await pending.ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            Log.Warning(
                "Falha em consulta de manutenção: {ExceptionType}",
                ex.GetType().Name);
        }
    }
}
