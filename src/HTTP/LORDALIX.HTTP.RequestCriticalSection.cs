/*
 * Exposes one process-wide semaphore that admits a single holder at a time.
 */
using System.Threading;

namespace LORDALIX.HTTP
{
	public static class RequestCriticalSection
	{
		public static SemaphoreSlim Semaphore = new SemaphoreSlim(1, 1);
	}
}
