/*
 * Stand-in for winspool.Drv, the Windows print spooler, built as libwinspool.Drv.so so that Mono
 * loads it for DllImport("winspool.Drv"). The printers are the sub-folders of the folder named by
 * the environment variable WINSPOOL_STUB_DIR; each document goes to a new numbered .prn file in
 * its printer's folder. Strings arrive as UTF-16, as the W functions take them on Windows.
 */
#include <dirent.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef uint16_t WCHAR;

#define ERROR_INVALID_HANDLE 6
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_INVALID_LEVEL 124
#define ERROR_INVALID_PRINTER_NAME 1801
#define PRINTER_ATTRIBUTE_LOCAL 0x40

typedef struct { WCHAR *pDocName; WCHAR *pOutputFile; WCHAR *pDatatype; } DOC_INFO_1W;
typedef struct { WCHAR *pPrinterName; WCHAR *pServerName; DWORD Attributes; } PRINTER_INFO_4W;
typedef struct { char path[4096]; FILE *doc; } Printer;

/* UTF-16 to UTF-8, surrogate pairs included. */
static void to_utf8(const WCHAR *in, char *out, size_t size)
{
    size_t n = 0;
    for (; *in && n + 5 < size; in++) {
        uint32_t c = *in;
        if (c >= 0xD800 && c < 0xDC00 && in[1] >= 0xDC00 && in[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++in - 0xDC00);
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = 0xC0 | c >> 6; out[n++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[n++] = 0xE0 | c >> 12; out[n++] = 0x80 | (c >> 6 & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
        else { out[n++] = 0xF0 | c >> 18; out[n++] = 0x80 | (c >> 12 & 0x3F); out[n++] = 0x80 | (c >> 6 & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
    }
    out[n] = 0;
}

/* UTF-8 to UTF-16; returns the number of WCHARs written, the terminator included. out may be NULL to count. */
static size_t to_utf16(const unsigned char *in, WCHAR *out)
{
    size_t n = 0;
    while (*in) {
        uint32_t c = *in++;
        if (c >= 0xF0) { c = (c & 0x07) << 18 | (in[0] & 0x3F) << 12 | (in[1] & 0x3F) << 6 | (in[2] & 0x3F); in += 3; }
        else if (c >= 0xE0) { c = (c & 0x0F) << 12 | (in[0] & 0x3F) << 6 | (in[1] & 0x3F); in += 2; }
        else if (c >= 0xC0) { c = (c & 0x1F) << 6 | (in[0] & 0x3F); in += 1; }
        if (c >= 0x10000) {
            if (out) { out[n] = 0xD800 + ((c - 0x10000) >> 10); out[n + 1] = 0xDC00 + ((c - 0x10000) & 0x3FF); }
            n += 2;
        } else {
            if (out) out[n] = (WCHAR)c;
            n++;
        }
    }
    if (out) out[n] = 0;
    return n + 1;
}

static int is_folder(const char *path)
{
    struct stat st;
    return stat(path, &st) == 0 && S_ISDIR(st.st_mode);
}

BOOL OpenPrinterW(const WCHAR *name, void **handle, void *defaults)
{
    const char *root = getenv("WINSPOOL_STUB_DIR");
    char utf8[2048];
    (void)defaults;
    *handle = NULL;
    if (!root || !name) { errno = ERROR_INVALID_PRINTER_NAME; return 0; }
    to_utf8(name, utf8, sizeof utf8);
    Printer *p = calloc(1, sizeof *p);
    snprintf(p->path, sizeof p->path, "%s/%s", root, utf8);
    if (!*utf8 || strchr(utf8, '/') || !is_folder(p->path)) {
        free(p);
        errno = ERROR_INVALID_PRINTER_NAME;
        return 0;
    }
    *handle = p;
    return 1;
}

BOOL ClosePrinter(Printer *p)
{
    if (!p) { errno = ERROR_INVALID_HANDLE; return 0; }
    if (p->doc) fclose(p->doc);
    free(p);
    return 1;
}

/* Returns the job number, the number of the new .prn file. */
DWORD StartDocPrinterW(Printer *p, DWORD level, DOC_INFO_1W *info)
{
    char file[4200];
    (void)info;
    if (!p || p->doc) { errno = ERROR_INVALID_HANDLE; return 0; }
    if (level != 1) { errno = ERROR_INVALID_LEVEL; return 0; }
    for (DWORD job = 1; job < 1000000; job++) {
        snprintf(file, sizeof file, "%s/%u.prn", p->path, job);
        if ((p->doc = fopen(file, "wbx")) != NULL) return job;
        if (errno != EEXIST) return 0;
    }
    return 0;
}

BOOL StartPagePrinter(Printer *p)
{
    if (!p || !p->doc) { errno = ERROR_INVALID_HANDLE; return 0; }
    return 1;
}

BOOL EndPagePrinter(Printer *p)
{
    return StartPagePrinter(p);
}

BOOL WritePrinter(Printer *p, const void *data, DWORD count, DWORD *written)
{
    *written = 0;
    if (!p || !p->doc) { errno = ERROR_INVALID_HANDLE; return 0; }
    *written = (DWORD)fwrite(data, 1, count, p->doc);
    return *written == count;
}

BOOL EndDocPrinter(Printer *p)
{
    if (!p || !p->doc) { errno = ERROR_INVALID_HANDLE; return 0; }
    BOOL ok = fclose(p->doc) == 0;
    p->doc = NULL;
    return ok;
}

static int by_name(const void *a, const void *b)
{
    return strcmp(*(char *const *)a, *(char *const *)b);
}

/* Level 4 only. Too small a buffer fails with ERROR_INSUFFICIENT_BUFFER and sets *needed. */
BOOL EnumPrintersW(DWORD flags, const WCHAR *name, DWORD level, unsigned char *buffer, DWORD size, DWORD *needed, DWORD *returned)
{
    const char *root = getenv("WINSPOOL_STUB_DIR");
    char *names[1024], path[4352];
    size_t count = 0, bytes = 0;
    (void)flags; (void)name;
    *needed = 0;
    *returned = 0;
    if (level != 4) { errno = ERROR_INVALID_LEVEL; return 0; }
    DIR *dir = root ? opendir(root) : NULL;
    if (!dir) return 1;
    for (struct dirent *e; (e = readdir(dir)) != NULL && count < 1024;) {
        snprintf(path, sizeof path, "%s/%s", root, e->d_name);
        if (e->d_name[0] != '.' && is_folder(path)) {
            names[count++] = strdup(e->d_name);
            bytes += sizeof(PRINTER_INFO_4W) + 2 * to_utf16((unsigned char *)e->d_name, NULL);
        }
    }
    closedir(dir);
    qsort(names, count, sizeof *names, by_name);
    *needed = (DWORD)bytes;
    BOOL ok = buffer && size >= bytes;
    if (ok) {
        PRINTER_INFO_4W *info = (PRINTER_INFO_4W *)buffer;
        WCHAR *text = (WCHAR *)(buffer + count * sizeof *info);
        for (size_t i = 0; i < count; i++) {
            info[i].pPrinterName = text;
            info[i].pServerName = NULL;
            info[i].Attributes = PRINTER_ATTRIBUTE_LOCAL;
            text += to_utf16((unsigned char *)names[i], text);
        }
        *returned = (DWORD)count;
    } else if (count) {
        errno = ERROR_INSUFFICIENT_BUFFER;
    } else {
        ok = 1;
    }
    for (size_t i = 0; i < count; i++) free(names[i]);
    return ok;
}
