/* Stand-in for the Windows Installer host behind msi.dll, as far as a custom action's run needs
 * it: MsiOpenPackageEx opens a session (the package itself is not read), which keeps its
 * properties (MsiSetProperty, MsiGetProperty); records hold string fields (MsiCreateRecord,
 * MsiRecordGetFieldCount, MsiRecordSetString, MsiRecordGetString); MsiFormatRecord puts field n
 * in place of [n] in field 0; MsiProcessMessage appends a session's formatted messages to the log
 * that MsiEnableLog named before the session was opened. Nothing runs scheduled, so MsiGetMode
 * answers false. Results are Win32 codes: 0 done, 6 bad handle, 87 bad parameter, 234 buffer too
 * small. */
#define _GNU_SOURCE
#include <stdint.h>
#include <stdio.h>
#include "utf16.h"

#define MAX_HANDLES 256
#define MAX_ITEMS 64

typedef struct
{
    int used, session;
    int count;               /* properties of a session, fields of a record */
    char *names[MAX_ITEMS];  /* property names (sessions only) */
    char *values[MAX_ITEMS];
    char *log;               /* the session's log file, or NULL */
} handle_t;

static handle_t handles[MAX_HANDLES];
static char *log_path;

static handle_t *Find(int handle, int session)
{
    if (handle <= 0 || handle >= MAX_HANDLES || !handles[handle].used || handles[handle].session != session)
        return NULL;
    return &handles[handle];
}

static int New(int session)
{
    for (int i = 1; i < MAX_HANDLES; i++)
        if (!handles[i].used)
        {
            memset(&handles[i], 0, sizeof handles[i]);
            handles[i].used = 1;
            handles[i].session = session;
            return i;
        }
    return 0;
}

/* Copies text to a caller's buffer of *size units; 234 with the length needed when it is short. */
static unsigned Give(const char *text, uint16_t *buffer, uint32_t *size)
{
    size_t length = Utf16(text, NULL);
    if (buffer == NULL || *size <= length)
    {
        *size = (uint32_t)length;
        return buffer == NULL ? 0 : 234;
    }
    Utf16(text, buffer);
    buffer[length] = 0;
    *size = (uint32_t)length;
    return 0;
}

unsigned MsiEnableLogW(unsigned mode, const uint16_t *path, unsigned attributes)
{
    free(log_path);
    log_path = path && *path ? Utf8(path) : NULL;
    return 0;
}

unsigned MsiOpenPackageExW(const uint16_t *package, unsigned options, int *handle)
{
    if (package == NULL || handle == NULL)
        return 87;
    int h = New(1);
    handles[h].log = log_path ? strdup(log_path) : NULL;
    handles[h].names[0] = strdup("OriginalDatabase");
    handles[h].values[0] = Utf8(package);
    handles[h].count = 1;
    *handle = h;
    return 0;
}

unsigned MsiCloseHandle(int handle)
{
    if (handle <= 0 || handle >= MAX_HANDLES || !handles[handle].used)
        return 6;
    handle_t *h = &handles[handle];
    for (int i = 0; i < MAX_ITEMS; i++)
    {
        free(h->names[i]);
        free(h->values[i]);
    }
    free(h->log);
    h->used = 0;
    return 0;
}

unsigned MsiSetPropertyW(int handle, const uint16_t *name, const uint16_t *value)
{
    handle_t *h = Find(handle, 1);
    if (h == NULL)
        return 6;
    if (name == NULL || *name == 0)
        return 87;
    char *key = Utf8(name);
    int i = 0;
    while (i < h->count && strcmp(h->names[i], key) != 0)
        i++;
    if (i == MAX_ITEMS)
    {
        free(key);
        return 87;
    }
    if (i == h->count)
        h->names[h->count++] = key;
    else
        free(key);
    free(h->values[i]);
    h->values[i] = Utf8(value);
    return 0;
}

unsigned MsiGetPropertyW(int handle, const uint16_t *name, uint16_t *buffer, uint32_t *size)
{
    handle_t *h = Find(handle, 1);
    if (h == NULL)
        return 6;
    char *key = Utf8(name);
    const char *value = "";
    for (int i = 0; i < h->count; i++)
        if (strcmp(h->names[i], key) == 0)
            value = h->values[i];
    free(key);
    return Give(value, buffer, size);
}

int MsiCreateRecord(unsigned fields)
{
    if (fields >= MAX_ITEMS)
        return 0;
    int h = New(0);
    if (h)
        handles[h].count = (int)fields + 1;
    return h;
}

unsigned MsiRecordGetFieldCount(int record)
{
    handle_t *h = Find(record, 0);
    return h == NULL ? (unsigned)-1 : (unsigned)(h->count - 1);
}

unsigned MsiRecordSetStringW(int record, unsigned field, const uint16_t *value)
{
    handle_t *h = Find(record, 0);
    if (h == NULL)
        return 6;
    if ((int)field >= h->count)
        return 87;
    free(h->values[field]);
    h->values[field] = Utf8(value);
    return 0;
}

unsigned MsiRecordGetStringW(int record, unsigned field, uint16_t *buffer, uint32_t *size)
{
    handle_t *h = Find(record, 0);
    if (h == NULL)
        return 6;
    return Give((int)field < h->count && h->values[field] ? h->values[field] : "", buffer, size);
}

/* Field 0 with [n] replaced by field n, in new memory. */
static char *Format(handle_t *record)
{
    char *result;
    size_t size;
    FILE *out = open_memstream(&result, &size);
    for (const char *s = record->values[0] ? record->values[0] : ""; *s;)
    {
        char *end;
        long n = *s == '[' ? strtol(s + 1, &end, 10) : -1;
        if (n > 0 && n < record->count && *end == ']')
        {
            fputs(record->values[n] ? record->values[n] : "", out);
            s = end + 1;
        }
        else
            fputc(*s++, out);
    }
    fclose(out);
    return result;
}

unsigned MsiFormatRecordW(int install, int record, uint16_t *buffer, uint32_t *size)
{
    handle_t *h = Find(record, 0);
    if (h == NULL)
        return 6;
    char *text = Format(h);
    unsigned result = Give(text, buffer, size);
    free(text);
    return result;
}

/* The message type is the top byte of type (0x04000000 information, 0x01000000 error, ...). */
int MsiProcessMessage(int install, unsigned type, int record)
{
    handle_t *session = Find(install, 1), *h = Find(record, 0);
    if (session == NULL || h == NULL)
        return -1;
    if (session->log == NULL)
        return 0;
    FILE *log = fopen(session->log, "a");
    if (log == NULL)
        return -1;
    char *text = Format(h);
    fprintf(log, "%s\n", text);
    free(text);
    fclose(log);
    return 1; /* IDOK */
}

int MsiGetMode(int install, unsigned mode)
{
    return 0;
}
