/*
 * Stand-ins for the two Windows DLLs the program calls through P/Invoke, for running it under
 * Mono on Linux. Mono loads DllImport("user32.dll") from libuser32.so and
 * DllImport("winspool.drv") from libwinspool.drv.so beside the executable; src/BraroVo.csproj
 * builds both from this file:
 *   gcc -shared -fPIC -O2 -DUSER32   -o libuser32.so       win32.c -lX11 -lXss
 *   gcc -shared -fPIC -O2 -DWINSPOOL -o libwinspool.drv.so win32.c
 *
 * user32:   GetLastInputInfo (LockService.IdleTime), from the X server's idle time.
 * winspool: the raw printing calls of PrintService.SendRaw. The bytes of each document go
 *           unchanged to the CUPS queue of the same name (lp -o raw) when the document ends.
 *
 * Windows BOOL is a 4-byte int. Mono passes C# strings of CharSet.Unicode as UTF-16 in 16-bit
 * units (not wchar_t, which is 32-bit here).
 */
#include <stdint.h>

#ifdef USER32
#include <pthread.h>
#include <time.h>
#include <X11/Xlib.h>
#include <X11/extensions/scrnsaver.h>

typedef struct { uint32_t cbSize; uint32_t dwTime; } LASTINPUTINFO;

/* One connection kept open: the X server resets its idle time when a client connects. */
static Display *display;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

/* dwTime is the tick (ms) of the last key or mouse input, on the clock of Mono's
   Environment.TickCount: Mono 6.8 reads CLOCK_MONOTONIC_COARSE in milliseconds. The same coarse
   clock is needed: the finer CLOCK_MONOTONIC can be a few ms ahead of a later TickCount, and
   TickCount - dwTime would then wrap to ~49 days right after an input. FALSE when there is no
   display. */
int32_t GetLastInputInfo(LASTINPUTINFO *plii)
{
    if (!plii || plii->cbSize < sizeof(LASTINPUTINFO)) return 0;
    int ok = 0, ev, err;
    XScreenSaverInfo info;
    pthread_mutex_lock(&lock);
    if (!display) display = XOpenDisplay(NULL);
    if (display && XScreenSaverQueryExtension(display, &ev, &err)
        && XScreenSaverQueryInfo(display, DefaultRootWindow(display), &info)) {
        struct timespec ts;
        clock_gettime(CLOCK_MONOTONIC_COARSE, &ts);
        uint64_t now = (uint64_t)ts.tv_sec * 1000 + ts.tv_nsec / 1000000;
        plii->dwTime = (uint32_t)(now - info.idle);   /* wraps like TickCount */
        ok = 1;
    }
    pthread_mutex_unlock(&lock);
    return ok;
}
#endif

#ifdef WINSPOOL
#include <errno.h>
#include <fcntl.h>
#include <spawn.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>
#include <unistd.h>

extern char **environ;

typedef struct {
    char *name;          /* CUPS queue, UTF-8 */
    char *title;         /* document name, UTF-8 */
    unsigned char *data; /* bytes of the open document */
    size_t len, cap;
    int in_doc;
} PRINTER;

/* DOC_INFO_1 as Mono marshals PrintService.DOCINFO: three UTF-16 string pointers. */
typedef struct { const uint16_t *pDocName, *pOutputFile, *pDataType; } DOC_INFO_1;

/* UTF-16 (16-bit units, NUL-terminated) to a malloc'd UTF-8 string. */
static char *utf8(const uint16_t *s)
{
    size_t n = 0;
    while (s && s[n]) n++;
    char *out = malloc(n * 3 + 1), *p = out;
    if (!out) return NULL;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        else if (c >= 0xD800 && c < 0xE000)
            c = 0xFFFD;
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 0x3F); *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    *p = 0;
    return out;
}

/* Runs argv with stdin from fd (or /dev/null when -1) and stdout on /dev/null, so nothing
   reaches the program's own stdout; stderr too when quiet. Returns 1 when it exits with 0. */
static int run(char *const argv[], int fd, int quiet)
{
    posix_spawn_file_actions_t fa;
    posix_spawn_file_actions_init(&fa);
    if (fd >= 0) posix_spawn_file_actions_adddup2(&fa, fd, 0);
    else posix_spawn_file_actions_addopen(&fa, 0, "/dev/null", O_RDONLY, 0);
    posix_spawn_file_actions_addopen(&fa, 1, "/dev/null", O_WRONLY, 0);
    if (quiet) posix_spawn_file_actions_adddup2(&fa, 1, 2);
    pid_t pid;
    int st = 0, ok = posix_spawnp(&pid, argv[0], &fa, NULL, argv, environ) == 0;
    posix_spawn_file_actions_destroy(&fa);
    if (!ok) return 0;
    while (waitpid(pid, &st, 0) < 0)
        if (errno != EINTR) return 0;
    return WIFEXITED(st) && WEXITSTATUS(st) == 0;
}

/* Fails unless CUPS has a queue of that name (lpstat -pNAME). */
static int32_t open_printer(const uint16_t *pPrinterName, void **phPrinter, void *pDefault)
{
    (void)pDefault;
    if (!phPrinter) return 0;
    *phPrinter = NULL;
    char *name = utf8(pPrinterName);
    /* A comma would make lpstat and lp read a list of queues. */
    if (!name || !*name || strchr(name, ',')) { free(name); return 0; }
    char *opt = malloc(strlen(name) + 3);
    sprintf(opt, "-p%s", name);
    char *argv[] = { "lpstat", opt, NULL };
    int ok = run(argv, -1, 1);
    free(opt);
    PRINTER *p = ok ? calloc(1, sizeof *p) : NULL;
    if (!p) { free(name); return 0; }
    p->name = name;
    *phPrinter = p;
    return 1;
}

/* For CharSet.Unicode Mono looks for the W name first, then the plain one: export both. */
int32_t OpenPrinterW(const uint16_t *n, void **h, void *d) { return open_printer(n, h, d); }
int32_t OpenPrinter(const uint16_t *n, void **h, void *d) { return open_printer(n, h, d); }

/* Level 1 only. The data type is not checked (everything is sent raw) and pOutputFile is
   ignored. Returns a nonzero job number. */
static int32_t start_doc(void *h, int32_t level, const DOC_INFO_1 *di)
{
    static int32_t jobs;
    PRINTER *p = h;
    if (!p || p->in_doc || level != 1 || !di) return 0;
    free(p->title);
    p->title = di->pDocName ? utf8(di->pDocName) : NULL;
    p->len = 0;
    p->in_doc = 1;
    return __atomic_add_fetch(&jobs, 1, __ATOMIC_RELAXED);
}

int32_t StartDocPrinterW(void *h, int32_t l, const DOC_INFO_1 *di) { return start_doc(h, l, di); }
int32_t StartDocPrinter(void *h, int32_t l, const DOC_INFO_1 *di) { return start_doc(h, l, di); }

int32_t StartPagePrinter(void *h) { return h && ((PRINTER *)h)->in_doc; }
int32_t EndPagePrinter(void *h) { return h && ((PRINTER *)h)->in_doc; }

/* Collects the bytes; they are sent when the document ends. */
int32_t WritePrinter(void *h, const void *pBuf, int32_t cbBuf, int32_t *pcWritten)
{
    PRINTER *p = h;
    if (pcWritten) *pcWritten = 0;
    if (!p || !p->in_doc || cbBuf < 0 || (cbBuf && !pBuf)) return 0;
    if (p->len + cbBuf > p->cap) {
        size_t cap = (p->len + cbBuf) * 2;
        unsigned char *d = realloc(p->data, cap);
        if (!d) return 0;
        p->data = d;
        p->cap = cap;
    }
    memcpy(p->data + p->len, pBuf, cbBuf);
    p->len += cbBuf;
    if (pcWritten) *pcWritten = cbBuf;
    return 1;
}

/* Hands the whole document to lp -dNAME -o raw through an unlinked temp file on its stdin.
   FALSE when lp fails. */
int32_t EndDocPrinter(void *h)
{
    PRINTER *p = h;
    if (!p || !p->in_doc) return 0;
    p->in_doc = 0;
    const char *tmp = getenv("TMPDIR");
    char path[4096];
    snprintf(path, sizeof path, "%s/winspool-XXXXXX", tmp && *tmp ? tmp : "/tmp");
    int fd = mkstemp(path), ok = fd >= 0;
    if (!ok) return 0;
    unlink(path);
    for (size_t off = 0; ok && off < p->len; ) {
        ssize_t n = write(fd, p->data + off, p->len - off);
        if (n < 0 && errno == EINTR) continue;
        if (n <= 0) ok = 0; else off += n;
    }
    if (ok && lseek(fd, 0, SEEK_SET) == 0) {
        char *dest = malloc(strlen(p->name) + 3);
        sprintf(dest, "-d%s", p->name);
        char *argv[] = { "lp", dest, "-o", "raw", "-t", p->title && *p->title ? p->title : "RAW", NULL };
        ok = run(argv, fd, 0);
        free(dest);
    } else ok = 0;
    close(fd);
    p->len = 0;
    return ok;
}

int32_t ClosePrinter(void *h)
{
    PRINTER *p = h;
    if (!p) return 0;
    free(p->name);
    free(p->title);
    free(p->data);
    free(p);
    return 1;
}
#endif
