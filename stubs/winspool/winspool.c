/* Stands in for Windows' winspool.drv under Mono on Linux: the print spooler's entry points that
 * the agent's own process P/Invokes (SeagullVariableLength, DllImport("winspool.drv"), which Mono
 * finds as libwinspool.drv.so on LD_LIBRARY_PATH). A printer opens and closes; its driver has no
 * private settings (PrinterDriverData), so every value reads as "not found", as Windows answers
 * for a driver that keeps none. The printers themselves are the PowerShell stand-in's
 * (stubs/powershell); the agent reaches these calls only for a printer its script has found. */
#include <stdint.h>
#include <stdlib.h>

typedef int BOOL;

#define ERROR_FILE_NOT_FOUND 2

/* The handle only has to be non-null and unique until ClosePrinter. */
BOOL OpenPrinter(const uint16_t *name, void **handle, void *defaults)
{
    (void)defaults;
    *handle = NULL;
    if (name == NULL || name[0] == 0) return 0;
    *handle = malloc(1);
    return *handle != NULL;
}

BOOL ClosePrinter(void *handle)
{
    if (handle == NULL) return 0;
    free(handle);
    return 1;
}

int GetPrinterDataEx(void *handle, const uint16_t *key, const uint16_t *value, int *type,
                     uint8_t *data, int size, int *needed)
{
    (void)handle; (void)key; (void)value; (void)data; (void)size;
    *type = 0;
    *needed = 0;
    return ERROR_FILE_NOT_FOUND;
}
