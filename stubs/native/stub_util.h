/* Helpers shared by the native stand-ins in this folder: out-buffers, files and folders. */
#ifndef STUB_UTIL_H
#define STUB_UTIL_H

#include <dirent.h>
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

/* Writes text into the caller's buffer of size bytes, always NUL-terminated. */
static void copy_out(char *buffer, int size, const char *text)
{
    if (buffer == NULL || size <= 0)
        return;
    snprintf(buffer, (size_t)size, "%s", text ? text : "");
}

/* Creates a folder and its parents; 0 when it exists afterwards. */
static int make_dirs(const char *path)
{
    char tmp[4096];
    snprintf(tmp, sizeof tmp, "%s", path);
    for (char *p = tmp + 1; *p; p++) {
        if (*p == '/') {
            *p = 0;
            mkdir(tmp, 0755);
            *p = '/';
        }
    }
    return (mkdir(tmp, 0755) == 0 || errno == EEXIST) ? 0 : -1;
}

/* $XDG_<kind>_HOME, else $HOME/<fallback>, joined with name. */
static void user_folder(char *out, size_t size, const char *xdg, const char *fallback, const char *name)
{
    const char *base = getenv(xdg);
    if (base && *base)
        snprintf(out, size, "%s/%s", base, name);
    else
        snprintf(out, size, "%s/%s/%s", getenv("HOME") ? getenv("HOME") : "/tmp", fallback, name);
}

/* Reads a whole file into a new NUL-terminated buffer (caller frees), or NULL. */
static inline char *read_text(const char *path)
{
    FILE *f = fopen(path, "rb");
    if (!f)
        return NULL;
    fseek(f, 0, SEEK_END);
    long length = ftell(f);
    fseek(f, 0, SEEK_SET);
    char *text = malloc((size_t)length + 1);
    size_t got = fread(text, 1, (size_t)length, f);
    text[got] = 0;
    fclose(f);
    return text;
}

/* Writes text to path, replacing it; 0 on success. */
static int write_text(const char *path, const char *text)
{
    FILE *f = fopen(path, "wb");
    if (!f)
        return -1;
    fputs(text, f);
    return fclose(f);
}

#endif
