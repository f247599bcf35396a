/*
 * Marshals work onto the window's SynchronizationContext and reports the outcome as a task. The
 * Action overload wraps the work in a function that returns true and shares the generic path. That
 * path runs the work inline when the caller is already on the context; otherwise it posts the
 * work, and a TaskCompletionSource completes the task once the work has run.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Nucleus.Coop.Services.Startup
{
    /// <summary>Runs work on the window's thread, where the game state lives.</summary>
    public sealed class UiDispatcher
    {
        private readonly SynchronizationContext ui;

        public UiDispatcher(SynchronizationContext ui)
        {
            this.ui = ui;
        }

        public Task InvokeAsync(Action action) => InvokeAsync(() =>
        {
            action();
            return true;
        });

        /// <summary>Runs inline when already on the window's thread; exceptions reach the returned task.</summary>
        public Task<T> InvokeAsync<T>(Func<T> func)
        {
            // When already on the window's thread, running inline avoids posting to that same
            // thread, where the work would wait until the caller yields.
            if (SynchronizationContext.Current == ui)
            {
                try
                {
                    return Task.FromResult(func());
                }
                catch (Exception ex)
                {
                    return Task.FromException<T>(ex);
                }
            }
            // RunContinuationsAsynchronously keeps code that awaits the task from running inside
            // SetResult, in the middle of this posted callback on the window's thread.
            var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            ui.Post(_ =>
            {
                try
                {
                    done.SetResult(func());
                }
                catch (Exception ex)
                {
                    // The exception is stored in the task rather than thrown on the window's
                    // thread.
                    done.SetException(ex);
                }
            }, null);
            return done.Task;
        }
    }
}
