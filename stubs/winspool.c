/* A stand-in for the Windows print spooler and its printers, not the real one. .NET on Linux loads
 * it as winspool.drv when it lies beside the program as winspool.drv.so. A printer is a writable
 * file or device, such as /dev/usb/lp0, named after the printer in the folder that the environment
 * variable WINSPOOL names (the current folder where it is unset). Set one up with
 * `mkdir -p printers && : > printers/Receipt` and run the program with WINSPOOL=printers.
 * Strings are UTF-16; a failure returns 0 and sets errno to the Win32 error code. */
#include <errno.h>
#include <fcntl.h>
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define ERROR_INVALID_PRINTER_NAME 1801
#define ERROR_INVALID_DATATYPE 1804

typedef struct { int fd; char *data; size_t size; } Printer;
/* DOC_INFO_1, as the spooler reads it at level 1. */
typedef struct { const uint16_t *name, *output, *type; } DocInfo1;

/* Returns the UTF-16 string as UTF-8, to be freed by the caller, or NULL. */
static char *utf8(const uint16_t *text) {
    size_t units = 0;
    while (text[units]) units++;
    size_t in = units * 2, out = units * 3 + 1;
    char *result = calloc(out, 1), *from = (char *)text, *to = result;
    iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
    if (result && cd != (iconv_t)-1 && iconv(cd, &from, &in, &to, &out) != (size_t)-1) {
        iconv_close(cd);
        return result;
    }
    if (cd != (iconv_t)-1) iconv_close(cd);
    free(result);
    return NULL;
}

int OpenPrinter(const uint16_t *name, Printer **handle, void *defaults) {
    (void)defaults;
    const char *folder = getenv("WINSPOOL");
    char *printer = utf8(name), path[4096];
    int fd = -1;
    if (printer && snprintf(path, sizeof path, "%s/%s", folder ? folder : ".", printer) < (int)sizeof path)
        fd = open(path, O_WRONLY | O_APPEND);
    free(printer);
    if (fd < 0 || !(*handle = calloc(1, sizeof(Printer)))) {
        if (fd >= 0) close(fd);
        errno = ERROR_INVALID_PRINTER_NAME;
        return 0;
    }
    (*handle)->fd = fd;
    return 1;
}

int StartDocPrinter(Printer *printer, int level, const DocInfo1 *info) {
    static int jobs;
    char *type = level == 1 && info->type ? utf8(info->type) : NULL;
    int raw = type && strcmp(type, "RAW") == 0;
    free(type);
    if (!raw) {
        errno = ERROR_INVALID_DATATYPE;
        return 0;
    }
    printer->size = 0;
    return ++jobs;
}

int StartPagePrinter(Printer *printer) { (void)printer; return 1; }
int EndPagePrinter(Printer *printer) { (void)printer; return 1; }

/* Holds the bytes until EndDocPrinter, so that an aborted job reaches the printer not at all. */
int WritePrinter(Printer *printer, const void *data, int count, int *written) {
    char *grown = realloc(printer->data, printer->size + count);
    if (!grown && count) return 0;
    memcpy(grown + printer->size, data, count);
    printer->data = grown;
    printer->size += count;
    *written = count;
    return 1;
}

int EndDocPrinter(Printer *printer) {
    for (size_t done = 0; done < printer->size;) {
        ssize_t n = write(printer->fd, printer->data + done, printer->size - done);
        if (n < 0) return 0;
        done += n;
    }
    printer->size = 0;
    return 1;
}

int AbortPrinter(Printer *printer) { printer->size = 0; return 1; }

int ClosePrinter(Printer *printer) {
    close(printer->fd);
    free(printer->data);
    free(printer);
    return 1;
}
