using Windows.Foundation;

namespace SystemMigration.Data.Extensions
{
    public static class AsyncOperationExtensions
    {
        /// <summary>
        /// Blocks until the operation completes and gives its result; a failure is rethrown as it
        /// was raised, not wrapped.
        /// </summary>
        public static T ExecuteSynchronously<T>(this IAsyncOperation<T> operation, CancellationToken cancellationToken)
            => operation.AsTask(cancellationToken).GetAwaiter().GetResult();
    }
}
