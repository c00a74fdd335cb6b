/* Stand-in for Windows' kernel32.dll: the two performance-counter calls that
 * TelveTix.CorePrimitives.StopWatch makes, over the POSIX monotonic clock.
 * Mapped for the CorePrimitives assembly by TelveTix.CorePrimitives.dll.config. */
#include <stdint.h>
#include <time.h>

int QueryPerformanceCounter(int64_t *count)
{
	struct timespec ts;
	if (count == 0 || clock_gettime(CLOCK_MONOTONIC, &ts) != 0)
		return 0;
	*count = (int64_t)ts.tv_sec * 1000000000 + ts.tv_nsec;
	return 1;
}

int QueryPerformanceFrequency(int64_t *frequency)
{
	if (frequency == 0)
		return 0;
	*frequency = 1000000000;
	return 1;
}
