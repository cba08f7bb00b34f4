/*
 * Stand-in for the job object API of kernel32.dll, as src/QuameDor/RateController.cs imports it
 * (CreateJobObject, AssignProcessToJobObject, SetInformationJobObject,
 * SetIoRateControlInformationJobObject, GetCurrentProcess, CloseHandle). Built by gcc with the
 * project (non-Windows) as libkernel32.dll.so next to the program. Built for Linux only.
 *
 * One job at a time: it keeps the CPU, network and disk I/O rate settings it is given and prints
 * each one as a line on standard error; it does not throttle. Failures set errno, which .NET reads
 * as the last error.
 */
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>

#define EXPORT __attribute__((visibility("default")))
#define CURRENT_PROCESS ((void *)(intptr_t)-1) /* the pseudo handle Windows gives */

enum { E_INVALID_HANDLE = 6, E_BAD_LENGTH = 24, E_INVALID_PARAMETER = 87 };
enum { CPU_RATE_CONTROL = 15, NET_RATE_CONTROL = 32 }; /* JOBOBJECTINFOCLASS values */

typedef struct { uint32_t flags, rate; } cpu_t;                 /* JOBOBJECT_CPU_RATE_CONTROL_INFORMATION */
typedef struct { uint64_t max_bandwidth; uint32_t flags; uint8_t dscp; } net_t; /* ..._NET_RATE_... */
typedef struct {                                                 /* ..._IO_RATE_CONTROL_INFORMATION */
    int64_t max_iops, max_bandwidth, reservation_iops;
    const uint16_t *volume;
    uint32_t base_io_size, flags;
} io_t;

typedef struct { int open; cpu_t cpu; net_t net; io_t io; } job_t;

static pthread_mutex_t g_mu = PTHREAD_MUTEX_INITIALIZER;
static job_t g_job; /* its handle is its address */

/* Returns the job locked, or NULL with errno set when h is not the open job. */
static job_t *lock_job(void *h)
{
    pthread_mutex_lock(&g_mu);
    if (h == &g_job && g_job.open) return &g_job;
    pthread_mutex_unlock(&g_mu);
    errno = E_INVALID_HANDLE;
    return NULL;
}

EXPORT void *CreateJobObject(void *attributes, const uint16_t *name)
{
    pthread_mutex_lock(&g_mu);
    g_job = (job_t){.open = 1};
    pthread_mutex_unlock(&g_mu);
    return &g_job;
}

EXPORT void *GetCurrentProcess(void)
{
    return CURRENT_PROCESS;
}

EXPORT int AssignProcessToJobObject(void *job, void *process)
{
    if (!lock_job(job)) return 0;
    pthread_mutex_unlock(&g_mu);
    if (process != CURRENT_PROCESS) { errno = E_INVALID_HANDLE; return 0; }
    return 1;
}

EXPORT int SetInformationJobObject(void *job, int info_class, const void *info, uint32_t length)
{
    job_t *j = lock_job(job);
    if (!j) return 0;
    int error = 0;
    if (info_class == CPU_RATE_CONTROL && length == sizeof(cpu_t)) {
        j->cpu = *(const cpu_t *)info;
        fprintf(stderr, "kernel32 stand-in: job %p: information class %d (CPU rate control), flags 0x%x, "
                "CPU rate %u\n", job, info_class, j->cpu.flags, j->cpu.rate);
    } else if (info_class == NET_RATE_CONTROL && length == sizeof(net_t)) {
        j->net = *(const net_t *)info;
        fprintf(stderr, "kernel32 stand-in: job %p: information class %d (network rate control), flags 0x%x, "
                "max bandwidth %llu bytes/s, DSCP tag %u\n", job, info_class, j->net.flags,
                (unsigned long long)j->net.max_bandwidth, j->net.dscp);
    } else {
        error = info_class == CPU_RATE_CONTROL || info_class == NET_RATE_CONTROL ? E_BAD_LENGTH : E_INVALID_PARAMETER;
    }
    pthread_mutex_unlock(&g_mu);
    if (error) errno = error;
    return !error;
}

EXPORT uint32_t SetIoRateControlInformationJobObject(void *job, const io_t *info)
{
    job_t *j = lock_job(job);
    if (!j) return 0;
    j->io = *info;
    fprintf(stderr, "kernel32 stand-in: job %p: I/O rate control, flags 0x%x, max IOPS %lld, "
            "max bandwidth %lld bytes/s, reservation IOPS %lld, base I/O size %u\n", job, info->flags,
            (long long)info->max_iops, (long long)info->max_bandwidth,
            (long long)info->reservation_iops, info->base_io_size);
    pthread_mutex_unlock(&g_mu);
    return 1;
}

/* Only the job handle is closed here; a new job can then be made. */
EXPORT int CloseHandle(void *handle)
{
    job_t *j = lock_job(handle);
    if (!j) return 0;
    j->open = 0;
    pthread_mutex_unlock(&g_mu);
    return 1;
}
