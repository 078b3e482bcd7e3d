/*
 * Runs a delegate on a single-threaded-apartment thread and returns its result or rethrows its
 * exception. Run executes inline when the caller is already STA; otherwise it starts a background
 * STA thread and blocks on Join until the work finishes. The Action overload wraps the work as a
 * function that returns 0. RunAsync always starts a new thread and completes a task instead of
 * blocking.
 */
using System.Runtime.ExceptionServices;

namespace QuavaRix.Printing.Render;

/// <summary>
/// Runs WPF work on an STA thread: inline when the caller already is one, otherwise on a
/// dedicated background thread set to the STA apartment.
/// </summary>
public static class Sta
{
    public static T Run<T>(Func<T> work)
    {
        ArgumentNullException.ThrowIfNull(work);
        if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
        {
            return work();
        }

        var result = default(T)!;
        Exception? error = null;
        var thread = new Thread(() =>
        {
            try
            {
                result = work();
            }
            catch (Exception ex)
            {
                error = ex;
            }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();
        // Join makes the write to result or error visible here before either is read.
        thread.Join();
        if (error is not null)
        {
            // Capture keeps the worker's original stack trace when the exception is rethrown on
            // the calling thread.
            ExceptionDispatchInfo.Capture(error).Throw();
        }
        return result;
    }

    public static void Run(Action work) => Run(() =>
    {
        work();
        return 0;
    });

    /// <summary>Awaitable STA dispatch for async callers.</summary>
    public static Task<T> RunAsync<T>(Func<T> work)
    {
        ArgumentNullException.ThrowIfNull(work);
        // RunContinuationsAsynchronously keeps awaiting code from running inside SetResult on the
        // STA worker thread.
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try
            {
                completion.SetResult(work());
            }
            catch (Exception ex)
            {
                completion.SetException(ex);
            }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();
        return completion.Task;
    }
}
