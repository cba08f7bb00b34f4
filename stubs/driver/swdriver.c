/*
 * Stand-in for the kernel file-system filter driver ("swagent") and its user-mode libraries:
 * SWLib.dll (imported by src/QuameDor/DriverLibrary.cs) and fltlib.dll (FilterLoad/FilterUnload,
 * imported by src/MivoRia/FilterManager.cs; FilterIsLoaded tells stubs/Windows/ServiceController.cs
 * whether the driver service runs). Built for Linux only.
 *
 * A handle from SWOpenDriver watches, with inotify, the folder named by the environment variable
 * QUAMEDOR_DRIVER_WATCH and its subfolders (opening fails with errno ENOENT when it is unset or not
 * a folder). SWRetrieveEvents blocks and hands each file created (FileCreated, SWFileCreatedEvent
 * layout) or closed after a write (FileWritten, SWFileModifiedEvent layout) to the callback as a
 * record laid out as in RealtimeEvent.cs: 24-byte header (Size, SequenceNumber, Time as a
 * FILETIME, Type, 4 bytes padding), PID 0 (inotify does not tell), file identifier = st_dev then
 * st_ino (16 bytes), name = full path in UTF-16LE, length in bytes, NUL-terminated (not counted).
 * The record is valid only during the callback. It returns 0 once SWDisconnectReceiver is called.
 * Records are sent only for synced extensions (list split at ';', ',' or white space, leading dot
 * optional, case-insensitive; every file until a list is synced) and are dropped in sleep mode.
 * It also keeps the tamper state, a trace file, file locks (flock on the locked file) and counters.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <iconv.h>
#include <poll.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/file.h>
#include <sys/inotify.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))
#define WATCH_ENV "QUAMEDOR_DRIVER_WATCH"
#define PROTOCOL_VERSION 3ULL /* both sides of this library ship together */
#define MAX_HANDLES 16
#define WATCH_MASK (IN_CREATE | IN_CLOSE_WRITE | IN_MOVED_TO | IN_ONLYDIR)

enum { OK = 0, E_FILE_NOT_FOUND = 2, E_PATH_NOT_FOUND = 3, E_INVALID_HANDLE = 6,
       E_INVALID_DATA = 13, E_OUTOFMEMORY = 14, E_SHARING_VIOLATION = 32, E_NOT_LOCKED = 158,
       E_NOT_SUPPORTED = 0x13c };
enum { EV_FILE_CREATED = 2, EV_FILE_WRITTEN = 4 };
enum { TR_CONNECTION = 1, TR_EVENTS = 2, TR_LOCKS = 4 }; /* trace flag bits */

typedef struct { int64_t processed, dropped, queue; } stats_t; /* DriverLibrary.DriverStatistics */
typedef struct lock { char *path; int fd; struct lock *next; } lock_t;

typedef struct {
    pthread_mutex_t mu;
    pthread_cond_t idle;
    int ino, wake[2], connected, receiving, disconnected, sleep, tamper, seq;
    char **dirs; int ndirs;              /* watched folder of each inotify watch descriptor */
    char **exts; int nexts, exts_synced;
    FILE *trace; uint64_t trace_level, trace_flags;
    lock_t *locks;
    stats_t stats;
} drv_t;

static pthread_mutex_t g_mu = PTHREAD_MUTEX_INITIALIZER;
static drv_t *g_handles[MAX_HANDLES];
static int g_filter_loaded;

/* Handles are slot numbers, so a closed or -1 handle is refused instead of dereferenced. */
static drv_t *get(void *h)
{
    intptr_t i = (intptr_t)h - 1;
    if (i < 0 || i >= MAX_HANDLES) return NULL;
    pthread_mutex_lock(&g_mu);
    drv_t *d = g_handles[i];
    pthread_mutex_unlock(&g_mu);
    return d;
}

static void trace(drv_t *d, uint64_t level, uint64_t flag, const char *fmt, ...)
{
    if (!d->trace || level > d->trace_level || !(d->trace_flags & flag)) return;
    time_t now = time(NULL);
    char ts[32];
    strftime(ts, sizeof ts, "%Y-%m-%dT%H:%M:%S", gmtime(&now));
    fprintf(d->trace, "%s [%llu] ", ts, (unsigned long long)level);
    va_list ap;
    va_start(ap, fmt);
    vfprintf(d->trace, fmt, ap);
    va_end(ap);
    fputc('\n', d->trace);
    fflush(d->trace);
}

static char *convert(const char *to, const char *from, const char *in, size_t inlen, size_t *outlen)
{
    size_t cap = inlen * 2 + 4, left = cap;
    char *out = calloc(1, cap), *o = out, *i = (char *)in;
    iconv_t cd = iconv_open(to, from);
    if (cd == (iconv_t)-1 || !out) { free(out); return NULL; }
    iconv(cd, &i, &inlen, &o, &left);
    iconv_close(cd);
    *outlen = cap - left;
    return out;
}

static void add_tree(drv_t *d, const char *path)
{
    int wd = inotify_add_watch(d->ino, path, WATCH_MASK);
    if (wd < 0) return;
    if (wd >= d->ndirs) {
        d->dirs = realloc(d->dirs, (wd + 16) * sizeof(char *));
        memset(d->dirs + d->ndirs, 0, (wd + 16 - d->ndirs) * sizeof(char *));
        d->ndirs = wd + 16;
    }
    free(d->dirs[wd]);
    d->dirs[wd] = strdup(path);
    DIR *dir = opendir(path);
    struct dirent *e;
    while (dir && (e = readdir(dir))) {
        if (e->d_type != DT_DIR || !strcmp(e->d_name, ".") || !strcmp(e->d_name, "..")) continue;
        char *sub;
        if (asprintf(&sub, "%s/%s", path, e->d_name) < 0) continue;
        add_tree(d, sub);
        free(sub);
    }
    if (dir) closedir(dir);
}

EXPORT void *SWOpenDriver(void)
{
    const char *root = getenv(WATCH_ENV);
    struct stat st;
    if (!root || stat(root, &st) || !S_ISDIR(st.st_mode)) { errno = ENOENT; return (void *)-1; }
    drv_t *d = calloc(1, sizeof *d);
    if (!d) { errno = ENOMEM; return (void *)-1; }
    pthread_mutex_init(&d->mu, NULL);
    pthread_cond_init(&d->idle, NULL);
    d->ino = inotify_init1(IN_CLOEXEC | IN_NONBLOCK);
    if (d->ino < 0 || pipe2(d->wake, O_CLOEXEC)) {
        int e = errno;
        if (d->ino >= 0) close(d->ino);
        free(d);
        errno = e;
        return (void *)-1;
    }
    add_tree(d, root);
    pthread_mutex_lock(&g_mu);
    intptr_t i = 0;
    while (i < MAX_HANDLES && g_handles[i]) i++;
    if (i < MAX_HANDLES) g_handles[i] = d;
    pthread_mutex_unlock(&g_mu);
    if (i == MAX_HANDLES) { close(d->ino); free(d); errno = EMFILE; return (void *)-1; }
    return (void *)(i + 1);
}

EXPORT uint32_t SWDisconnectReceiver(void *h)
{
    drv_t *d = get(h);
    if (!d) return E_INVALID_HANDLE;
    pthread_mutex_lock(&d->mu);
    d->disconnected = 1;
    pthread_mutex_unlock(&d->mu);
    if (write(d->wake[1], "x", 1) < 0) return E_INVALID_DATA;
    return OK;
}

EXPORT uint32_t SWCloseDriver(void *h)
{
    drv_t *d = get(h);
    if (!d) return E_INVALID_HANDLE;
    SWDisconnectReceiver(h);
    pthread_mutex_lock(&g_mu);
    g_handles[(intptr_t)h - 1] = NULL;
    pthread_mutex_unlock(&g_mu);
    pthread_mutex_lock(&d->mu);
    while (d->receiving) pthread_cond_wait(&d->idle, &d->mu);
    pthread_mutex_unlock(&d->mu);
    trace(d, 4, TR_CONNECTION, "connection closed");
    close(d->ino); close(d->wake[0]); close(d->wake[1]);
    for (int i = 0; i < d->ndirs; i++) free(d->dirs[i]);
    for (int i = 0; i < d->nexts; i++) free(d->exts[i]);
    for (lock_t *l = d->locks, *n; l; l = n) { n = l->next; close(l->fd); free(l->path); free(l); }
    if (d->trace) fclose(d->trace);
    free(d->dirs); free(d->exts); free(d);
    return OK;
}

EXPORT uint32_t SWInitializeDriverComm(void *h, uint64_t *serviceVersion, uint64_t *driverVersion)
{
    drv_t *d = get(h);
    if (!d) return E_INVALID_HANDLE;
    *serviceVersion = PROTOCOL_VERSION;
    *driverVersion = PROTOCOL_VERSION;
    d->connected = 1;
    trace(d, 4, TR_CONNECTION, "communication port connected, protocol %llu", PROTOCOL_VERSION);
    return OK;
}

EXPORT uint32_t SWSetTamperProtectState(void *h, int protect)
{
    drv_t *d = get(h);
    if (!d) return E_INVALID_HANDLE;
    pthread_mutex_lock(&d->mu);
    d->tamper = protect != 0;
    trace(d, 4, TR_CONNECTION, "tamper protection %s", protect ? "on" : "off");
    pthread_mutex_unlock(&d->mu);
    return OK;
}

EXPORT uint32_t SWEnableSleepMode(void *h, int enable)
{
    drv_t *d = get(h);
    if (!d) return E_INVALID_HANDLE;
    pthread_mutex_lock(&d->mu);
    d->sleep = enable != 0;
    trace(d, 4, TR_CONNECTION, "sleep mode %s", enable ? "on" : "off");
    pthread_mutex_unlock(&d->mu);
    return OK;
}

EXPORT uint32_t SWSyncExtensions(void *h, const uint16_t *list)
{
    drv_t *d = get(h);
    if (!d) return E_INVALID_HANDLE;
    size_t n = 0, len;
    while (list && list[n]) n++;
    char *utf8 = convert("UTF-8", "UTF-16LE", (const char *)list, n * 2, &len), *save = NULL;
    if (!utf8) return E_OUTOFMEMORY;
    pthread_mutex_lock(&d->mu);
    for (int i = 0; i < d->nexts; i++) free(d->exts[i]);
    d->nexts = 0;
    for (char *t = strtok_r(utf8, ";, \t\r\n", &save); t; t = strtok_r(NULL, ";, \t\r\n", &save)) {
        d->exts = realloc(d->exts, (d->nexts + 1) * sizeof(char *));
        d->exts[d->nexts++] = strdup(t[0] == '.' ? t + 1 : t);
    }
    d->exts_synced = 1;
    trace(d, 4, TR_CONNECTION, "%d extensions synced", d->nexts);
    pthread_mutex_unlock(&d->mu);
    free(utf8);
    return OK;
}

EXPORT uint32_t SWTraceControl(void *h, const char *file, uint64_t level, uint64_t flags)
{
    drv_t *d = get(h);
    if (!d) return E_INVALID_HANDLE;
    pthread_mutex_lock(&d->mu);
    if (d->trace) fclose(d->trace);
    d->trace = NULL;
    d->trace_level = level;
    d->trace_flags = flags;
    if (level && file && !(d->trace = fopen(file, "a"))) {
        pthread_mutex_unlock(&d->mu);
        return E_PATH_NOT_FOUND;
    }
    trace(d, 4, TR_CONNECTION, "tracing at level %llu, flags %llx", (unsigned long long)level,
          (unsigned long long)flags);
    pthread_mutex_unlock(&d->mu);
    return OK;
}

EXPORT uint32_t SWPrintDiagnostics(void *h, uint64_t flags)
{
    drv_t *d = get(h);
    if (!d) return E_INVALID_HANDLE;
    pthread_mutex_lock(&d->mu);
    int locks = 0;
    for (lock_t *l = d->locks; l; l = l->next) locks++;
    trace(d, 1, ~0ULL, "diagnostics: processed %lld, dropped %lld, queued %lld, sleep %d, tamper %d, "
          "extensions %d, locked files %d", (long long)d->stats.processed, (long long)d->stats.dropped,
          (long long)d->stats.queue, d->sleep, d->tamper, d->nexts, locks);
    if (flags & 1) d->stats.processed = d->stats.dropped = 0;
    pthread_mutex_unlock(&d->mu);
    return OK;
}

EXPORT uint32_t SWGetDriverStatistics(void *h, int32_t len, stats_t *out)
{
    drv_t *d = get(h);
    if (!d) return E_INVALID_HANDLE;
    if (len != (int32_t)sizeof(stats_t)) return E_INVALID_DATA;
    pthread_mutex_lock(&d->mu);
    *out = d->stats;
    pthread_mutex_unlock(&d->mu);
    return OK;
}

/* Locking takes flock(LOCK_EX) on the file; allowing concurrent readers turns it into LOCK_SH.
   Unlocking a file that is not locked succeeds. */
EXPORT uint32_t SWLockFile(void *h, const char *file, int lock)
{
    drv_t *d = get(h);
    if (!d || !file) return E_INVALID_HANDLE;
    uint32_t rc = OK;
    pthread_mutex_lock(&d->mu);
    lock_t **p = &d->locks;
    while (*p && strcmp((*p)->path, file)) p = &(*p)->next;
    if (!lock && *p) {
        lock_t *l = *p;
        *p = l->next;
        close(l->fd); free(l->path); free(l);
    } else if (lock && *p) {
        rc = E_SHARING_VIOLATION;
    } else if (lock) {
        int fd = open(file, O_RDONLY | O_CLOEXEC);
        lock_t *l = malloc(sizeof *l);
        if (fd < 0) rc = errno == ENOENT ? E_FILE_NOT_FOUND : E_PATH_NOT_FOUND;
        else if (flock(fd, LOCK_EX | LOCK_NB)) rc = E_SHARING_VIOLATION;
        if (rc != OK || !l) { if (fd >= 0) close(fd); free(l); }
        else { l->path = strdup(file); l->fd = fd; l->next = d->locks; d->locks = l; }
    }
    trace(d, 4, TR_LOCKS, "%s %s: %u", lock ? "lock" : "unlock", file, rc);
    pthread_mutex_unlock(&d->mu);
    return rc;
}

EXPORT uint32_t SWOpenFileAllowConcurrentReaders(void *h, const char *file)
{
    drv_t *d = get(h);
    if (!d || !file) return E_INVALID_HANDLE;
    uint32_t rc = E_NOT_LOCKED;
    pthread_mutex_lock(&d->mu);
    for (lock_t *l = d->locks; l; l = l->next)
        if (!strcmp(l->path, file)) rc = flock(l->fd, LOCK_SH) ? E_SHARING_VIOLATION : OK;
    trace(d, 4, TR_LOCKS, "allow readers %s: %u", file, rc);
    pthread_mutex_unlock(&d->mu);
    return rc;
}

static int extension_wanted(drv_t *d, const char *name)
{
    if (!d->exts_synced) return 1;
    const char *dot = strrchr(name, '.');
    for (int i = 0; dot && i < d->nexts; i++)
        if (!strcasecmp(dot + 1, d->exts[i])) return 1;
    return 0;
}

/* Builds the record for one file event; the caller frees it. */
static uint8_t *make_record(drv_t *d, int type, const char *path, int32_t *size)
{
    size_t namelen;
    char *name = convert("UTF-16LE", "UTF-8", path, strlen(path), &namelen);
    if (!name) return NULL;
    int fixed = type == EV_FILE_CREATED ? 64 : 68; /* offset of the name in each layout */
    *size = fixed + (int32_t)namelen + 2;
    uint8_t *r = calloc(1, *size);
    if (!r) { free(name); return NULL; }
    struct timespec ts;
    clock_gettime(CLOCK_REALTIME, &ts);
    int64_t filetime = ((int64_t)ts.tv_sec + 11644473600LL) * 10000000LL + ts.tv_nsec / 100;
    int32_t seq = ++d->seq, cb = 0, len = (int32_t)namelen, i32;
    memcpy(r, size, 4); memcpy(r + 4, &seq, 4); memcpy(r + 8, &filetime, 8); memcpy(r + 16, &type, 4);
    uint8_t id[16] = {0};
    struct stat st;
    if (!lstat(path, &st)) {
        uint64_t dev = st.st_dev, ino = st.st_ino;
        memcpy(id, &dev, 8); memcpy(id + 8, &ino, 8);
        cb = 16;
    }
    /* PID (24..31) stays 0. */
    if (type == EV_FILE_CREATED) {
        i32 = 0; memcpy(r + 32, &i32, 4);      /* CreateType: CreateTypeCreated */
        i32 = 7; memcpy(r + 36, &i32, 4);      /* Sharing: read|write|delete, Linux denies none */
        memcpy(r + 40, &cb, 4); memcpy(r + 44, id, 16); memcpy(r + 60, &len, 4);
    } else {
        i32 = 0x12; memcpy(r + 32, &i32, 4);   /* Operation: cleanup, last handle closed */
        i32 = 3; memcpy(r + 36, &i32, 4);      /* CreateType: CreateTypeUnknown */
        i32 = 1; memcpy(r + 40, &i32, 4);      /* Written: the file was written */
        memcpy(r + 44, &cb, 4); memcpy(r + 48, id, 16); memcpy(r + 64, &len, 4);
    }
    memcpy(r + fixed, name, namelen);
    free(name);
    return r;
}

typedef void (*event_callback)(void *record);

/* Handles one inotify event; returns a record to deliver or NULL. Runs with d->mu held. */
static uint8_t *handle_event(drv_t *d, struct inotify_event *e)
{
    if (e->mask & IN_Q_OVERFLOW) { d->stats.dropped++; return NULL; }
    if (e->wd < 0 || e->wd >= d->ndirs || !d->dirs[e->wd] || !e->len) return NULL;
    char *path;
    if (asprintf(&path, "%s/%s", d->dirs[e->wd], e->name) < 0) return NULL;
    uint8_t *r = NULL;
    int32_t size;
    if (e->mask & IN_ISDIR) {
        if (e->mask & (IN_CREATE | IN_MOVED_TO)) add_tree(d, path);
    } else if ((e->mask & (IN_CREATE | IN_CLOSE_WRITE)) && extension_wanted(d, e->name)) {
        if (d->sleep) {
            d->stats.dropped++;
            trace(d, 5, TR_EVENTS, "sleeping, dropped %s", path);
        } else if ((r = make_record(d, e->mask & IN_CREATE ? EV_FILE_CREATED : EV_FILE_WRITTEN,
                                    path, &size))) {
            d->stats.processed++;
            trace(d, 5, TR_EVENTS, "event %d type %d %s", d->seq, e->mask & IN_CREATE ? EV_FILE_CREATED : EV_FILE_WRITTEN, path);
        }
    }
    free(path);
    return r;
}

EXPORT uint32_t SWRetrieveEvents(void *h, event_callback callback)
{
    drv_t *d = get(h);
    if (!d) return E_INVALID_HANDLE;
    if (!d->connected) return E_NOT_SUPPORTED;
    pthread_mutex_lock(&d->mu);
    d->receiving = 1;
    pthread_mutex_unlock(&d->mu);
    char buf[64 * 1024] __attribute__((aligned(__alignof__(struct inotify_event))));
    struct pollfd fds[2] = {{d->ino, POLLIN, 0}, {d->wake[0], POLLIN, 0}};
    uint32_t rc = OK;
    while (!d->disconnected) {
        if (poll(fds, 2, -1) < 0 && errno != EINTR) { rc = E_INVALID_DATA; break; }
        ssize_t n = read(d->ino, buf, sizeof buf);
        if (n <= 0) continue;
        pthread_mutex_lock(&d->mu);
        for (ssize_t off = 0; off < n; off += sizeof(struct inotify_event) + ((struct inotify_event *)(buf + off))->len)
            d->stats.queue++;
        for (ssize_t off = 0; off < n;) {
            struct inotify_event *e = (struct inotify_event *)(buf + off);
            off += sizeof *e + e->len;
            d->stats.queue--;
            uint8_t *r = d->disconnected ? NULL : handle_event(d, e);
            if (!r) continue;
            pthread_mutex_unlock(&d->mu); /* the callback may call back into the driver */
            callback(r);
            free(r);
            pthread_mutex_lock(&d->mu);
        }
        d->stats.queue = 0;
        pthread_mutex_unlock(&d->mu);
    }
    pthread_mutex_lock(&d->mu);
    d->receiving = 0;
    pthread_cond_broadcast(&d->idle);
    pthread_mutex_unlock(&d->mu);
    return rc;
}

/* fltlib.dll: loads and unloads the filter by name; only "swagent" exists. Returns HRESULTs. */
static int is_swagent(const uint16_t *name)
{
    static const uint16_t swagent[] = {'s', 'w', 'a', 'g', 'e', 'n', 't', 0};
    return name && !memcmp(name, swagent, sizeof swagent);
}

EXPORT uint32_t FilterLoad(const uint16_t *name)
{
    if (!is_swagent(name)) return 0x80070002u; /* file not found */
    pthread_mutex_lock(&g_mu);
    uint32_t hr = g_filter_loaded ? 0x800700B7u : 0; /* already exists */
    g_filter_loaded = 1;
    pthread_mutex_unlock(&g_mu);
    return hr;
}

EXPORT uint32_t FilterUnload(const uint16_t *name)
{
    pthread_mutex_lock(&g_mu);
    uint32_t hr = g_filter_loaded && is_swagent(name) ? 0 : 0x801F0013u; /* filter not found */
    if (!hr) g_filter_loaded = 0;
    pthread_mutex_unlock(&g_mu);
    return hr;
}

/* Not part of fltlib: the service control manager stand-in reads the driver service's state here. */
EXPORT int FilterIsLoaded(const uint16_t *name)
{
    pthread_mutex_lock(&g_mu);
    int loaded = g_filter_loaded && is_swagent(name);
    pthread_mutex_unlock(&g_mu);
    return loaded;
}
