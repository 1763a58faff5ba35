/* Stand-in for Windows' path rules, preloaded into Mono (LD_PRELOAD, with MONO_IOMAP=all).
 * Mono on Linux takes '\' as part of a file name, while every path in this project is a Windows
 * path (C:\Docs\a.txt). In every path handed to the C library, '\' becomes '/', so C:\Docs is the
 * folder C:/Docs under the working folder; mkdir creates the missing parents of such a path,
 * since Mono's Directory.CreateDirectory splits a path at '/' only. */
#define _GNU_SOURCE
#include <dirent.h>
#include <dlfcn.h>
#include <fcntl.h>
#include <limits.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/statvfs.h>
#include <sys/time.h>
#include <sys/vfs.h>
#include <unistd.h>
#include <utime.h>

/* Returns path itself when it holds no '\', else its copy in buf with each '\' turned into '/'. */
static const char *fix(const char *path, char *buf)
{
    if (path == NULL || strchr(path, '\\') == NULL || strlen(path) >= PATH_MAX)
        return path;
    char *p = strcpy(buf, path);
    for (; *p; p++)
        if (*p == '\\')
            *p = '/';
    return buf;
}

#define REAL(name) static __typeof__(name) *real; if (!real) real = dlsym(RTLD_NEXT, #name)
#define ONE(ret, name, params, args) ret name params { char b[PATH_MAX]; REAL(name); return real args; }
#define TWO(name) int name(const char *from, const char *to) \
    { char b[PATH_MAX], c[PATH_MAX]; REAL(name); return real(fix(from, b), fix(to, c)); }

ONE(FILE *, fopen, (const char *path, const char *mode), (fix(path, b), mode))
ONE(int, stat, (const char *path, struct stat *st), (fix(path, b), st))
ONE(int, lstat, (const char *path, struct stat *st), (fix(path, b), st))
ONE(int, access, (const char *path, int mode), (fix(path, b), mode))
ONE(int, chmod, (const char *path, mode_t mode), (fix(path, b), mode))
ONE(int, rmdir, (const char *path), (fix(path, b)))
ONE(int, unlink, (const char *path), (fix(path, b)))
ONE(int, chdir, (const char *path), (fix(path, b)))
ONE(DIR *, opendir, (const char *path), (fix(path, b)))
ONE(ssize_t, readlink, (const char *path, char *out, size_t size), (fix(path, b), out, size))
ONE(char *, realpath, (const char *path, char *out), (fix(path, b), out))
ONE(int, utime, (const char *path, const struct utimbuf *times), (fix(path, b), times))
ONE(int, utimes, (const char *path, const struct timeval times[2]), (fix(path, b), times))
ONE(int, statfs, (const char *path, struct statfs *st), (fix(path, b), st))
ONE(int, statvfs, (const char *path, struct statvfs *st), (fix(path, b), st))
TWO(rename)
TWO(link)
TWO(symlink)

int open(const char *path, int flags, ...)
{
    char b[PATH_MAX];
    mode_t mode = 0;
    REAL(open);
    if (flags & (O_CREAT | O_TMPFILE)) {
        va_list args;
        va_start(args, flags);
        mode = va_arg(args, mode_t);
        va_end(args);
    }
    return real(fix(path, b), flags, mode);
}

int mkdir(const char *path, mode_t mode)
{
    char b[PATH_MAX];
    const char *fixed = fix(path, b);
    REAL(mkdir);
    if (fixed == b)
        for (char *p = b + 1; *p; p++)
            if (*p == '/') {
                *p = '\0';
                real(b, mode);
                *p = '/';
            }
    return real(fixed, mode);
}
