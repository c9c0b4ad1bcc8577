/*
 * Holds one process-wide semaphore that admits a single holder at a time.
 */
namespace AlarmJobs {
    internal static class ConcurrencyGate {
        public static readonly System.Threading.SemaphoreSlim Gate = new System.Threading.SemaphoreSlim(1, 1);
    }
}
