/* Stand-in for Windows' critical sections (kernel32.dll), built as libkernel32.so.
 * A section is a recursive mutex, as on Windows; the mutex lives in memory of its own and
 * the caller's CRITICAL_SECTION block holds only its pointer. */
#include <pthread.h>
#include <stdlib.h>

void InitializeCriticalSection(void *section)
{
    pthread_mutexattr_t attr;
    pthread_mutex_t *mutex = malloc(sizeof *mutex);
    pthread_mutexattr_init(&attr);
    pthread_mutexattr_settype(&attr, PTHREAD_MUTEX_RECURSIVE);
    pthread_mutex_init(mutex, &attr);
    pthread_mutexattr_destroy(&attr);
    *(pthread_mutex_t **)section = mutex;
}

void EnterCriticalSection(void *section) { pthread_mutex_lock(*(pthread_mutex_t **)section); }

void LeaveCriticalSection(void *section) { pthread_mutex_unlock(*(pthread_mutex_t **)section); }

void DeleteCriticalSection(void *section)
{
    pthread_mutex_destroy(*(pthread_mutex_t **)section);
    free(*(pthread_mutex_t **)section);
}
