/*
 * Starts a task without awaiting it at the call site, passing any exception to an optional
 * callback.
 */
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System;

namespace PelveRa
{
    public static partial class TaskExtensions
    {
        public static async void SafeFireAndForget( this Task task, bool returnToCallingContext = false, Action<Exception> onException = null )
        {
            try
            {
                // With the default false, the continuation and the callback do not return to the
                // caller's context.
                await task.ConfigureAwait( returnToCallingContext );
            }
            catch ( Exception ex ) when ( onException != null )
            {
                // Without a callback the filter fails, so the exception is not caught and leaves
                // the async void method.
                onException.Invoke( ex );
            }
        }
    }
}
