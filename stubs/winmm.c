/* Stand-in for Windows' multimedia timer library (winmm.dll), built as libwinmm.so.
 * It holds only the calls that NativeMethods declares. */
#include <pthread.h>
#include <stdint.h>
#include <time.h>

typedef void (*timer_callback)(unsigned int id, unsigned int msg, uintptr_t user, uintptr_t dw1, uintptr_t dw2);

struct periodic_timer {
    int running;
    pthread_t thread;
    unsigned int delay;
    timer_callback callback;
    uintptr_t user;
};

#define MAX_TIMERS 16
static struct periodic_timer timers[MAX_TIMERS];
static pthread_mutex_t timers_lock = PTHREAD_MUTEX_INITIALIZER;
static struct timespec loaded;

static void __attribute__((constructor)) on_load(void)
{
    clock_gettime(CLOCK_MONOTONIC, &loaded);
}

unsigned int timeGetTime(void)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    return (unsigned int)((now.tv_sec - loaded.tv_sec) * 1000 + (now.tv_nsec - loaded.tv_nsec) / 1000000);
}

unsigned int timeBeginPeriod(unsigned int period) { (void)period; return 0; }

unsigned int timeEndPeriod(unsigned int period) { (void)period; return 0; }

static void *timer_thread(void *arg)
{
    struct periodic_timer *timer = arg;
    unsigned int id = (unsigned int)(timer - timers) + 1;
    struct timespec deadline;
    clock_gettime(CLOCK_MONOTONIC, &deadline);
    while (__atomic_load_n(&timer->running, __ATOMIC_ACQUIRE)) {
        /* the next deadline is counted from the previous one, so the period does not drift */
        deadline.tv_nsec += (long)timer->delay * 1000000;
        deadline.tv_sec += deadline.tv_nsec / 1000000000;
        deadline.tv_nsec %= 1000000000;
        while (clock_nanosleep(CLOCK_MONOTONIC, TIMER_ABSTIME, &deadline, NULL) != 0)
            ;
        if (__atomic_load_n(&timer->running, __ATOMIC_ACQUIRE))
            timer->callback(id, 0, timer->user, 0, 0);
    }
    return NULL;
}

unsigned int timeSetEvent(unsigned int delay, unsigned int resolution, timer_callback callback, uintptr_t user, unsigned int event)
{
    (void)resolution; (void)event;
    unsigned int id = 0;
    pthread_mutex_lock(&timers_lock);
    for (int i = 0; i < MAX_TIMERS && id == 0; i++) {
        struct periodic_timer *timer = &timers[i];
        if (timer->callback != NULL)
            continue;
        timer->delay = delay;
        timer->callback = callback;
        timer->user = user;
        timer->running = 1;
        if (pthread_create(&timer->thread, NULL, timer_thread, timer) == 0)
            id = (unsigned int)i + 1;
        else
            timer->callback = NULL;
    }
    pthread_mutex_unlock(&timers_lock);
    return id;
}

unsigned int timeKillEvent(unsigned int id)
{
    if (id == 0 || id > MAX_TIMERS || timers[id - 1].callback == NULL)
        return 97; /* MMSYSERR_INVALPARAM */
    struct periodic_timer *timer = &timers[id - 1];
    __atomic_store_n(&timer->running, 0, __ATOMIC_RELEASE);
    pthread_join(timer->thread, NULL);
    pthread_mutex_lock(&timers_lock);
    timer->callback = NULL;
    pthread_mutex_unlock(&timers_lock);
    return 0;
}
