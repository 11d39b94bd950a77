/* Stand-in for msi.dll, the Windows Installer engine, which this machine lacks. Built as
   libmsi.so, it serves the entry points that Microsoft.Deployment.WindowsInstaller calls for
   the custom actions: sessions that keep properties, records of fields 0..count, and
   MsiProcessMessage, which writes each message to standard output as one line.
   Strings are UTF-16 (2-byte units); handles and results are 32-bit. No package is read. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef uint16_t wchar;
enum { ERROR_INVALID_HANDLE = 6, ERROR_INVALID_PARAMETER = 87, ERROR_MORE_DATA = 234, MAX_HANDLES = 4096 };

typedef struct Property { wchar *name, *value; struct Property *next; } Property;
typedef struct { int isRecord; unsigned count; wchar **fields; Property *properties; } Handle;
static Handle *handles[MAX_HANDLES];

static size_t wlen(const wchar *s) { size_t n = 0; while (s[n]) n++; return n; }
static wchar *wdup(const wchar *s) { size_t n = (wlen(s) + 1) * sizeof(wchar); return memcpy(malloc(n), s, n); }
static int weq(const wchar *a, const wchar *b) { while (*a && *a == *b) a++, b++; return *a == *b; }

static int32_t newHandle(Handle *h)
{
    for (int32_t i = 1; i < MAX_HANDLES; i++)
        if (!handles[i]) { handles[i] = h; return i; }
    free(h);
    return 0;
}

static Handle *get(int32_t h, int isRecord)
{
    return h > 0 && h < MAX_HANDLES && handles[h] && handles[h]->isRecord == isRecord ? handles[h] : NULL;
}

static Property *findProperty(Handle *session, const wchar *name)
{
    Property *p = session->properties;
    while (p && !weq(p->name, name)) p = p->next;
    return p;
}

uint32_t MsiOpenPackageEx(const wchar *packagePath, uint32_t options, int32_t *hSession)
{
    *hSession = newHandle(calloc(1, sizeof(Handle)));
    return 0;
}

int32_t MsiGetMode(int32_t hInstall, uint32_t runMode) { return 0; }

uint32_t MsiSetProperty(int32_t hInstall, const wchar *name, const wchar *value)
{
    Handle *session = get(hInstall, 0);
    if (!session) return ERROR_INVALID_HANDLE;
    Property *p = findProperty(session, name);
    if (!p) {
        p = calloc(1, sizeof(Property));
        p->name = wdup(name);
        p->next = session->properties;
        session->properties = p;
    }
    free(p->value);
    p->value = wdup(value ? value : (const wchar[]){0});
    return 0;
}

uint32_t MsiGetProperty(int32_t hInstall, const wchar *name, wchar *buffer, uint32_t *size)
{
    Handle *session = get(hInstall, 0);
    if (!session) return ERROR_INVALID_HANDLE;
    Property *p = findProperty(session, name);
    const wchar *value = p ? p->value : (const wchar[]){0};
    uint32_t length = wlen(value), room = *size;
    *size = length;
    if (length >= room) return ERROR_MORE_DATA;
    memcpy(buffer, value, (length + 1) * sizeof(wchar));
    return 0;
}

int32_t MsiCreateRecord(uint32_t count)
{
    Handle *record = calloc(1, sizeof(Handle));
    record->isRecord = 1;
    record->count = count;
    record->fields = calloc(count + 1, sizeof(wchar *));
    return newHandle(record);
}

uint32_t MsiRecordGetFieldCount(int32_t hRecord)
{
    Handle *record = get(hRecord, 1);
    return record ? record->count : (uint32_t)-1;
}

uint32_t MsiRecordSetString(int32_t hRecord, uint32_t field, const wchar *value)
{
    Handle *record = get(hRecord, 1);
    if (!record) return ERROR_INVALID_HANDLE;
    if (field > record->count) return ERROR_INVALID_PARAMETER;
    free(record->fields[field]);
    record->fields[field] = value ? wdup(value) : NULL;
    return 0;
}

uint32_t MsiRecordSetInteger(int32_t hRecord, uint32_t field, int32_t value)
{
    char text[16];
    wchar wide[16];
    int n = snprintf(text, sizeof text, "%d", value);
    for (int i = 0; i <= n; i++) wide[i] = text[i];
    return MsiRecordSetString(hRecord, field, wide);
}

uint32_t MsiCloseHandle(int32_t h)
{
    if (h <= 0 || h >= MAX_HANDLES || !handles[h]) return ERROR_INVALID_HANDLE;
    Handle *handle = handles[h];
    for (unsigned i = 0; handle->isRecord && i <= handle->count; i++) free(handle->fields[i]);
    for (Property *p = handle->properties, *next; p; p = next) {
        next = p->next;
        free(p->name), free(p->value), free(p);
    }
    free(handle->fields);
    free(handle);
    handles[h] = NULL;
    return 0;
}

static void putUtf8(const wchar *s)
{
    for (; *s; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        if (c < 0x80) putchar(c);
        else if (c < 0x800) putchar(0xC0 | c >> 6), putchar(0x80 | (c & 63));
        else if (c < 0x10000) putchar(0xE0 | c >> 12), putchar(0x80 | (c >> 6 & 63)), putchar(0x80 | (c & 63));
        else putchar(0xF0 | c >> 18), putchar(0x80 | (c >> 12 & 63)), putchar(0x80 | (c >> 6 & 63)), putchar(0x80 | (c & 63));
    }
}

int32_t MsiProcessMessage(int32_t hInstall, uint32_t type, int32_t hRecord)
{
    Handle *record = get(hRecord, 1);
    if (!get(hInstall, 0) || !record) return -1;
    switch (type >> 24) {
    case 0x01: printf("Error:"); break;
    case 0x04: printf("Info:"); break;
    case 0x08: printf("ActionStart:"); break;
    case 0x0A: printf("Progress:"); break;
    default: printf("Message 0x%02X:", type >> 24);
    }
    for (unsigned i = 0; i <= record->count; i++) {
        if (!record->fields[i]) continue;
        if (i) printf(" [%u]=", i); else putchar(' ');
        putUtf8(record->fields[i]);
    }
    putchar('\n');
    fflush(stdout);
    return 0;
}
