/* Stand-in for the kernel32.dll calls of DiskSurfaceTest and NvmeHealth (a disk is a device), built as
   stubs/lib/libkernel32.so and loaded by Mono from LD_LIBRARY_PATH once MONO_CONFIG names a copy of its config
   without the kernel32 map (stubs/env.sh does both).
   \\.\PhysicalDriveN is the disk image diskN.img in $MIRORIA_DISKS (default: this library's folder), a sparse file
   that stubs/powershell.exe makes from the machine description, with diskN.txt beside it: "bad FIRST END" byte
   ranges where reads fail with ERROR_CRC, and "health ..." values for the NVMe SMART / Health log. Any other name
   is that name in the working folder. A handle keeps the name, access and position; each read or write opens
   the file for that call, because Mono closes a SafeFileHandle by itself and never calls CloseHandle (so it is
   not here). SetFilePointerEx moves from the start or the current position.
   Errors are set in errno, which Mono hands to Marshal.GetLastWin32Error. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define GENERIC_READ 0x80000000u
#define GENERIC_WRITE 0x40000000u
#define INVALID ((void *)(intptr_t)-1)

typedef struct { char *path; uint32_t access; int64_t pos; int disk, nbad, health; int64_t bad[16][2]; uint64_t h[10]; } File;
static File **files;
static int nfiles;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static int fail(int code) { errno = code; return 0; }

static int werr(int e) { return e == ENOENT ? 2 : e == ENOTDIR ? 3 : e == EEXIST ? 80 : e == ENOSPC ? 112 : 5; }

/* Handles are -2, -3, ...: never 0 or -1 (invalid), and never a file descriptor that Mono's own close could take. */
static File *get(void *h)
{
    intptr_t i = -(intptr_t)h - 2;
    File *f = NULL;
    pthread_mutex_lock(&lock);
    if (i >= 0 && i < nfiles) f = files[i];
    pthread_mutex_unlock(&lock);
    return f;
}

static const char *folder(void)
{
    static char self[4096];
    const char *d = getenv("MIRORIA_DISKS");
    Dl_info info;
    if (d && *d) return d;
    if (!self[0] && dladdr((void *)folder, &info) && info.dli_fname) {
        strncpy(self, info.dli_fname, sizeof self - 1);
        char *s = strrchr(self, '/');
        if (s) *s = 0; else strcpy(self, ".");
    }
    return self;
}

static char *utf8(const uint16_t *w)
{
    size_t n = 0;
    while (w[n]) n++;
    char *s = malloc(n * 3 + 1), *o = s;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80) *o++ = c;
        else if (c < 0x800) { *o++ = 0xC0 | c >> 6; *o++ = 0x80 | (c & 63); }
        else if (c < 0x10000) { *o++ = 0xE0 | c >> 12; *o++ = 0x80 | (c >> 6 & 63); *o++ = 0x80 | (c & 63); }
        else { *o++ = 0xF0 | c >> 18; *o++ = 0x80 | (c >> 12 & 63); *o++ = 0x80 | (c >> 6 & 63); *o++ = 0x80 | (c & 63); }
    }
    *o = 0;
    return s;
}

void *CreateFileW(const uint16_t *name, uint32_t access, uint32_t share, void *sa, uint32_t disposition, uint32_t flags, void *tmpl)
{
    static const int how[] = { 0, O_CREAT | O_EXCL, O_CREAT | O_TRUNC, 0, O_CREAT, O_TRUNC };
    char *n = utf8(name), tail;
    File *f = calloc(1, sizeof *f);
    f->access = access;
    f->disk = -1;
    if (sscanf(n, "\\\\.\\PhysicalDrive%d%c", &f->disk, &tail) == 1) {
        char line[512];
        f->path = malloc(strlen(folder()) + 32);
        sprintf(f->path, "%s/disk%d.txt", folder(), f->disk);
        FILE *d = fopen(f->path, "r");
        while (d && fgets(line, sizeof line, d)) {
            if (f->nbad < 16 && sscanf(line, "bad %ld %ld", &f->bad[f->nbad][0], &f->bad[f->nbad][1]) == 2) f->nbad++;
            f->health |= sscanf(line, "health %lu %lu %lu %lu %lu %lu %lu %lu %lu %lu", &f->h[0], &f->h[1], &f->h[2], &f->h[3],
                &f->h[4], &f->h[5], &f->h[6], &f->h[7], &f->h[8], &f->h[9]) == 10;
        }
        if (d) fclose(d);
        sprintf(f->path, "%s/disk%d.img", folder(), f->disk);
        free(n);
    } else f->path = n;
    int mode = (access & GENERIC_READ) && (access & GENERIC_WRITE) ? O_RDWR : access & GENERIC_WRITE ? O_WRONLY : O_RDONLY;
    int fd = disposition >= 1 && disposition <= 5 ? open(f->path, mode | how[disposition], 0644) : (errno = EINVAL, -1);
    if (fd < 0) {
        int code = errno == EINVAL ? 87 : werr(errno);
        free(f->path);
        free(f);
        errno = code;
        return INVALID;
    }
    close(fd);
    pthread_mutex_lock(&lock);
    files = realloc(files, (nfiles + 1) * sizeof *files);
    files[nfiles++] = f;
    void *h = (void *)(intptr_t)(-nfiles - 1);
    pthread_mutex_unlock(&lock);
    return h;
}

static int transfer(void *h, void *buf, uint32_t n, uint32_t *done, int write)
{
    File *f = get(h);
    if (done) *done = 0;
    if (!f) return fail(6);
    if (!(f->access & (write ? GENERIC_WRITE : GENERIC_READ))) return fail(5);
    for (int i = 0; !write && i < f->nbad; i++)
        if (f->pos < f->bad[i][1] && f->pos + n > f->bad[i][0]) return fail(23);
    int fd = open(f->path, write ? O_WRONLY : O_RDONLY);
    if (fd < 0) return fail(werr(errno));
    ssize_t r = write ? pwrite(fd, buf, n, f->pos) : pread(fd, buf, n, f->pos);
    int e = errno;
    close(fd);
    if (r < 0) return fail(e == ENOSPC ? 112 : write ? 29 : 30);
    f->pos += r;
    if (done) *done = (uint32_t)r;
    return 1;
}

int ReadFile(void *h, void *buf, uint32_t n, uint32_t *done, void *overlapped) { return transfer(h, buf, n, done, 0); }

int WriteFile(void *h, void *buf, uint32_t n, uint32_t *done, void *overlapped) { return transfer(h, buf, n, done, 1); }

int SetFilePointerEx(void *h, int64_t distance, int64_t *newPos, uint32_t method)
{
    File *f = get(h);
    if (!f) return fail(6);
    if (method > 1) return fail(87);
    int64_t base = method == 0 ? 0 : f->pos;
    if (base + distance < 0) return fail(131);
    f->pos = base + distance;
    if (newPos) *newPos = f->pos;
    return 1;
}

void *VirtualAlloc(void *address, size_t size, uint32_t type, uint32_t protect)
{
    void *p = NULL;
    if (posix_memalign(&p, 4096, size ? size : 1)) { errno = 8; return NULL; }
    memset(p, 0, size);
    return p;
}

int VirtualFree(void *address, size_t size, uint32_t type) { free(address); return 1; }

static void put(unsigned char *p, uint64_t v, int n) { while (n--) { *p++ = (unsigned char)v; v >>= 8; } }

/* IOCTL_STORAGE_QUERY_PROPERTY for the NVMe log page 02h: STORAGE_PROPERTY_QUERY in (PropertyId 50, then the
   protocol data at byte 8: NVMe, log page, page 2), STORAGE_PROTOCOL_DATA_DESCRIPTOR out, with the log at byte 48. */
int DeviceIoControl(void *h, uint32_t code, unsigned char *in, int inLen, unsigned char *out, int outLen, int *ret, void *overlapped)
{
    static const int at[] = { 0, 1, 3, 5, 32, 48, 112, 128, 144, 160 }, size[] = { 1, 2, 1, 1, 8, 8, 8, 8, 8, 8 };
    File *f = get(h);
    uint32_t q[5];
    if (ret) *ret = 0;
    if (!f) return fail(6);
    if (code != 0x2D1400) return fail(1);
    if (!f->health) return fail(50);
    if (inLen < 48 || outLen < 560) return fail(122);
    memcpy(q, in, sizeof q);
    if (q[0] != 50 || q[1] != 0 || q[2] != 3 || q[3] != 2 || q[4] != 2) return fail(87);
    memmove(out + 8, in + 8, 40);
    put(out, 48, 4);
    put(out + 4, 48, 4);
    put(out + 24, 40, 4);
    put(out + 28, 512, 4);
    memset(out + 48, 0, 512);
    for (int i = 0; i < 10; i++) put(out + 48 + at[i], f->h[i], size[i]);
    if (ret) *ret = 560;
    return 1;
}
