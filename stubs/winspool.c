/*
 * Stand-in for the Windows print spooler (winspool.drv) under Mono on Linux.
 *
 * Used by WinspoolChannel (OpenPrinter .. ClosePrinter) and PrinterDiscovery.InstalledPrinters
 * (EnumPrinters, level 4). Built as libwinspool.so and mapped in for "winspool.drv" by
 * GarnoVik.Core.dll.config (a Mono <dllmap>) placed beside GarnoVik.Core.dll.
 * It lists one printer, named by WINSPOOL_STUB_PRINTER (default "POS-80 Receipt", ASCII),
 * and writes each RAW document sent to it into its own file in the folder WINSPOOL_STUB_DIR
 * (default /tmp/winspool-stub).
 *
 *   gcc -shared -fPIC -o libwinspool.so winspool.c
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

typedef uint16_t wchar16;   /* LPWSTR under Mono: UTF-16 */

typedef struct { wchar16 *pPrinterName; wchar16 *pServerName; int32_t Attributes; } PRINTER_INFO_4W;
typedef struct { wchar16 *pDocName; wchar16 *pOutputFile; wchar16 *pDatatype; } DOC_INFO_1W;
typedef struct { FILE *out; } Printer;

static int seq;

static const char *printer_name(void)
{
    const char *n = getenv("WINSPOOL_STUB_PRINTER");
    return n && *n ? n : "POS-80 Receipt";
}

static const char *spool_dir(void)
{
    const char *d = getenv("WINSPOOL_STUB_DIR");
    return d && *d ? d : "/tmp/winspool-stub";
}

static int same_name(const wchar16 *w, const char *s)
{
    if (!w) return 0;
    while (*w && *s && *w == (unsigned char)*s) { w++; s++; }
    return *w == 0 && *s == 0;
}

int EnumPrintersW(int flags, const wchar16 *name, int level, unsigned char *buf, int cb,
                  int *needed, int *returned)
{
    const char *n = printer_name();
    size_t len = strlen(n);
    int size = (int)(sizeof(PRINTER_INFO_4W) + (len + 1) * sizeof(wchar16));
    *needed = size;
    *returned = 0;
    if (level != 4 || !buf || cb < size) { errno = ENOSPC; return 0; }
    PRINTER_INFO_4W *info = (PRINTER_INFO_4W *)buf;
    wchar16 *s = (wchar16 *)(buf + sizeof *info);
    for (size_t i = 0; i <= len; i++) s[i] = (unsigned char)n[i];
    info->pPrinterName = s;
    info->pServerName = NULL;
    info->Attributes = 0;
    *returned = 1;
    return 1;
}

int OpenPrinterW(const wchar16 *name, Printer **h, void *defaults)
{
    *h = NULL;
    if (!same_name(name, printer_name())) { errno = ENOENT; return 0; }
    *h = calloc(1, sizeof(Printer));
    return *h != NULL;
}

int StartDocPrinterW(Printer *h, int level, DOC_INFO_1W *doc)
{
    char path[4096];
    mkdir(spool_dir(), 0777);
    snprintf(path, sizeof path, "%s/job-%ld-%d-%d.prn", spool_dir(), (long)time(NULL), (int)getpid(), ++seq);
    h->out = fopen(path, "wb");
    return h->out ? seq : 0;
}

int StartPagePrinter(Printer *h) { return 1; }
int EndPagePrinter(Printer *h) { return 1; }

int WritePrinter(Printer *h, const void *bytes, int count, int *written)
{
    *written = h->out ? (int)fwrite(bytes, 1, (size_t)count, h->out) : 0;
    return h->out && *written == count;
}

int EndDocPrinter(Printer *h)
{
    int ok = h->out && fclose(h->out) == 0;
    h->out = NULL;
    return ok;
}

int ClosePrinter(Printer *h)
{
    if (h && h->out) fclose(h->out);
    free(h);
    return 1;
}
