/*
 * Stand-in for the Windows print spooler (winspool.drv) off Windows, with the functions that
 * GalnoTec.Hardware.Windows' RawReceiptPrinter calls. Build: gcc -shared -fPIC -o libwinspool.drv.so winspool.c
 * A printer exists when a folder of its name exists under $GALNOTEC_SPOOL_DIR; each document is
 * written there as one file, job-<n>.prn, holding exactly the bytes sent. Strings arrive as
 * UTF-16, as on Windows. A failing call returns 0 and sets errno.
 */
#include <errno.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef struct {
    char folder[PATH_MAX];
    FILE *document;
    int in_page;
} printer;

typedef struct {
    const uint16_t *document_name;
    const uint16_t *output_file;
    const uint16_t *data_type;
} doc_info_1;

static unsigned job_sequence;

/* UTF-16 to UTF-8; returns 0 when the text does not fit. */
static int to_utf8(const uint16_t *text, char *out, size_t size)
{
    size_t used = 0;
    for (; *text; text++) {
        uint32_t c = *text;
        if (c >= 0xD800 && c <= 0xDBFF && text[1] >= 0xDC00 && text[1] <= 0xDFFF) {
            c = 0x10000 + ((c - 0xD800) << 10) + (text[1] - 0xDC00);
            text++;
        }
        char bytes[4];
        size_t n = c < 0x80 ? 1 : c < 0x800 ? 2 : c < 0x10000 ? 3 : 4;
        if (n == 1) bytes[0] = (char)c;
        else if (n == 2) { bytes[0] = (char)(0xC0 | c >> 6); bytes[1] = (char)(0x80 | (c & 0x3F)); }
        else if (n == 3) { bytes[0] = (char)(0xE0 | c >> 12); bytes[1] = (char)(0x80 | (c >> 6 & 0x3F)); bytes[2] = (char)(0x80 | (c & 0x3F)); }
        else { bytes[0] = (char)(0xF0 | c >> 18); bytes[1] = (char)(0x80 | (c >> 12 & 0x3F)); bytes[2] = (char)(0x80 | (c >> 6 & 0x3F)); bytes[3] = (char)(0x80 | (c & 0x3F)); }
        if (used + n >= size) return 0;
        memcpy(out + used, bytes, n);
        used += n;
    }
    out[used] = '\0';
    return 1;
}

int OpenPrinterW(const uint16_t *name, printer **handle, void *defaults)
{
    (void)defaults;
    const char *spool = getenv("GALNOTEC_SPOOL_DIR");
    char printer_name[NAME_MAX + 1];
    struct stat info;
    if (!spool || !name || !handle || !to_utf8(name, printer_name, sizeof printer_name) ||
        !printer_name[0] || strchr(printer_name, '/') || !strcmp(printer_name, ".") || !strcmp(printer_name, "..")) {
        errno = EINVAL;
        return 0;
    }
    printer *opened = calloc(1, sizeof *opened);
    if (!opened) return 0;
    if (snprintf(opened->folder, sizeof opened->folder, "%s/%s", spool, printer_name) >= (int)sizeof opened->folder ||
        stat(opened->folder, &info) != 0 || !S_ISDIR(info.st_mode)) {
        free(opened);
        errno = ENOENT;
        return 0;
    }
    *handle = opened;
    return 1;
}

uint32_t StartDocPrinterW(printer *handle, uint32_t level, const doc_info_1 *info)
{
    (void)info;
    if (!handle || level != 1 || handle->document) {
        errno = EINVAL;
        return 0;
    }
    char path[PATH_MAX + 32];
    unsigned job;
    do {
        job = __atomic_add_fetch(&job_sequence, 1, __ATOMIC_SEQ_CST);
        snprintf(path, sizeof path, "%s/job-%d-%u.prn", handle->folder, (int)getpid(), job);
        handle->document = fopen(path, "wbx");
    } while (!handle->document && errno == EEXIST);
    return handle->document ? job : 0;
}

int StartPagePrinter(printer *handle)
{
    if (!handle || !handle->document) { errno = EINVAL; return 0; }
    handle->in_page = 1;
    return 1;
}

int WritePrinter(printer *handle, const void *bytes, uint32_t count, uint32_t *written)
{
    if (!handle || !handle->document || !handle->in_page || !written) { errno = EINVAL; return 0; }
    *written = (uint32_t)fwrite(bytes, 1, count, handle->document);
    return *written == count;
}

int EndPagePrinter(printer *handle)
{
    if (!handle || !handle->in_page) { errno = EINVAL; return 0; }
    handle->in_page = 0;
    return fflush(handle->document) == 0;
}

int EndDocPrinter(printer *handle)
{
    if (!handle || !handle->document) { errno = EINVAL; return 0; }
    int closed = fclose(handle->document) == 0;
    handle->document = NULL;
    handle->in_page = 0;
    return closed;
}

int ClosePrinter(printer *handle)
{
    if (!handle) { errno = EINVAL; return 0; }
    if (handle->document) fclose(handle->document);
    free(handle);
    return 1;
}
