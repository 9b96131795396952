/* Stand-in for Windows' spooler API (winspool.drv) where there is none: the calls RawPrinter makes, handing
   the bytes to CUPS as a raw job on the named queue. Built as libwinspool.drv.so beside the program, where
   Mono looks for "winspool.drv". */
#include <cups/cups.h>
#include <stdlib.h>
#include <string.h>

typedef struct { char *name; int job; } printer;
typedef struct { char *name, *output, *type; } docinfo;

int OpenPrinter(const char *name, printer **h, void *defaults)
{
    cups_dest_t *dests;
    int n = cupsGetDests(&dests);
    int found = name && cupsGetDest(name, NULL, n, dests);
    cupsFreeDests(n, dests);
    if (!found) return 0;
    *h = calloc(1, sizeof(printer));
    (*h)->name = strdup(name);
    return 1;
}

int StartDocPrinter(printer *p, int level, docinfo *doc)
{
    p->job = cupsCreateJob(CUPS_HTTP_DEFAULT, p->name, doc->name, 0, NULL);
    if (p->job && cupsStartDocument(CUPS_HTTP_DEFAULT, p->name, p->job, doc->name, CUPS_FORMAT_RAW, 1) == HTTP_STATUS_CONTINUE) return p->job;
    return 0;
}

int StartPagePrinter(printer *p) { return 1; }

int WritePrinter(printer *p, const char *bytes, int count, int *written)
{
    *written = cupsWriteRequestData(CUPS_HTTP_DEFAULT, bytes, count) == HTTP_STATUS_CONTINUE ? count : 0;
    return *written == count;
}

int EndPagePrinter(printer *p) { return 1; }

int EndDocPrinter(printer *p) { return cupsFinishDocument(CUPS_HTTP_DEFAULT, p->name) == IPP_STATUS_OK; }

int ClosePrinter(printer *p)
{
    free(p->name);
    free(p);
    return 1;
}
