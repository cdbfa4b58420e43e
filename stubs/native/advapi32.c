/* Stand-in for the Windows advapi32.dll registry calls, over the files Mono's
 * Microsoft.Win32.Registry keeps: one folder per key, its name lower-cased, holding values.xml.
 * HKEY_CURRENT_USER is ~/.mono/registry/CurrentUser; HKEY_LOCAL_MACHINE and HKEY_CLASSES_ROOT are
 * LocalMachine and ClassesRoot under $MONO_REGISTRY_PATH, by default /etc/mono/registry, as Mono
 * places them. A value set through one is read through the other. The hive handles are the Win32
 * numbers; opened keys get handles of their own. There is one view: the 32- and 64-bit flags are
 * accepted and change nothing. Results are Win32 error codes: 0 done, 2 no such key or value,
 * 5 a key that still has subkeys, 6 a bad handle, 87 a kind that cannot be written, 234 a buffer
 * too small, 259 no more items. */
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>
#include "utf16.h"

#define MAX_HANDLES 256
#define FIRST_HANDLE 0x1000
static char *handles[MAX_HANDLES];

typedef struct
{
    char *name, *type, *text; /* a string-array's text holds each string followed by NUL */
    size_t length;            /* bytes of text */
} value_t;

typedef struct
{
    value_t *items;
    int count;
} values_t;

/* ---- keys ---- */

static char *HivePath(uintptr_t hive)
{
    char path[4096];
    const char *machine = getenv("MONO_REGISTRY_PATH") ? getenv("MONO_REGISTRY_PATH") : "/etc/mono/registry";
    switch (hive)
    {
    case 0x80000000u: snprintf(path, sizeof path, "%s/ClassesRoot", machine); break;
    case 0x80000001u: snprintf(path, sizeof path, "%s/.mono/registry/CurrentUser", getenv("HOME")); break;
    case 0x80000002u: snprintf(path, sizeof path, "%s/LocalMachine", machine); break;
    default: return NULL;
    }
    return strdup(path);
}

/* The folder of a hive or opened key handle, or NULL. */
static const char *KeyPath(uintptr_t key)
{
    static char *hives[3];
    if (key >= 0x80000000u && key <= 0x80000002u)
        return hives[key - 0x80000000u] ? hives[key - 0x80000000u] : (hives[key - 0x80000000u] = HivePath(key));
    if (key >= FIRST_HANDLE && key < FIRST_HANDLE + MAX_HANDLES)
        return handles[key - FIRST_HANDLE];
    return NULL;
}

/* The folder of subKey (UTF-8, backslashes, any case) under key, in new memory. */
static char *SubKeyPath(uintptr_t key, const char *subKey)
{
    const char *base = KeyPath(key);
    if (base == NULL)
        return NULL;
    char *path = malloc(strlen(base) + strlen(subKey) + 2), *out = path + sprintf(path, "%s", base);
    if (*subKey)
        *out++ = '/';
    for (const char *c = subKey; *c; c++)
        *out++ = *c == '\\' ? '/' : (*c >= 'A' && *c <= 'Z') ? *c + 32 : *c;
    *out = 0;
    while (out > path && out[-1] == '/')
        *--out = 0;
    return path;
}

static int IsFolder(const char *path)
{
    struct stat info;
    return stat(path, &info) == 0 && S_ISDIR(info.st_mode);
}

static int OpenKey(uintptr_t key, const char *subKey, uintptr_t *result)
{
    char *path = SubKeyPath(key, subKey ? subKey : "");
    *result = 0;
    if (path == NULL)
        return 6;
    if (*(subKey ? subKey : "") && !IsFolder(path))
    {
        free(path);
        return 2;
    }
    for (int i = 0; i < MAX_HANDLES; i++)
        if (handles[i] == NULL)
        {
            handles[i] = path;
            *result = FIRST_HANDLE + i;
            return 0;
        }
    free(path);
    return 8;
}

int RegOpenKeyExW(uintptr_t key, const uint16_t *subKey, int options, int samDesired, uintptr_t *result)
{
    char *name = Utf8(subKey);
    int error = OpenKey(key, name, result);
    free(name);
    return error;
}

int RegOpenKeyExA(uintptr_t key, const char *subKey, int options, int samDesired, uintptr_t *result)
{
    return OpenKey(key, subKey, result);
}

int RegCloseKey(uintptr_t key)
{
    if (key >= FIRST_HANDLE && key < FIRST_HANDLE + MAX_HANDLES && handles[key - FIRST_HANDLE])
    {
        free(handles[key - FIRST_HANDLE]);
        handles[key - FIRST_HANDLE] = NULL;
        return 0;
    }
    return key >= 0x80000000u ? 0 : 6;
}

static int CompareNames(const void *a, const void *b)
{
    return strcmp(*(char *const *)a, *(char *const *)b);
}

/* The sorted subkey names of the folder; count gets their number. */
static char **SubKeys(const char *path, int *count)
{
    char **names = NULL;
    *count = 0;
    DIR *dir = opendir(path);
    if (dir == NULL)
        return NULL;
    for (struct dirent *entry; (entry = readdir(dir)) != NULL;)
    {
        char child[4096];
        snprintf(child, sizeof child, "%s/%s", path, entry->d_name);
        if (entry->d_name[0] == '.' && (!entry->d_name[1] || (entry->d_name[1] == '.' && !entry->d_name[2])))
            continue;
        if (!IsFolder(child))
            continue;
        names = realloc(names, (*count + 1) * sizeof *names);
        names[(*count)++] = strdup(entry->d_name);
    }
    closedir(dir);
    qsort(names, *count, sizeof *names, CompareNames);
    return names;
}

static void FreeNames(char **names, int count)
{
    for (int i = 0; i < count; i++)
        free(names[i]);
    free(names);
}

/* ---- values.xml ---- */

static char *Unescape(const char *text, size_t length, size_t *outLength)
{
    char *result = malloc(length + 1), *out = result;
    for (size_t i = 0; i < length; i++)
    {
        static const char *entities[] = { "&amp;", "&", "&lt;", "<", "&gt;", ">", "&quot;", "\"", "&apos;", "'" };
        int done = 0;
        for (int e = 0; e < 10 && !done; e += 2)
            if (strncmp(text + i, entities[e], strlen(entities[e])) == 0)
            {
                *out++ = entities[e + 1][0];
                i += strlen(entities[e]) - 1;
                done = 1;
            }
        if (!done)
            *out++ = text[i];
    }
    *out = 0;
    if (outLength)
        *outLength = out - result;
    return result;
}

static void Escape(FILE *file, const char *text, size_t length)
{
    for (size_t i = 0; i < length; i++)
        switch (text[i])
        {
        case '&': fputs("&amp;", file); break;
        case '<': fputs("&lt;", file); break;
        case '>': fputs("&gt;", file); break;
        case '"': fputs("&quot;", file); break;
        case '\'': fputs("&apos;", file); break;
        default: fputc(text[i], file);
        }
}

static char *Attribute(const char *tag, const char *tagEnd, const char *name)
{
    char pattern[32];
    snprintf(pattern, sizeof pattern, "%s=\"", name);
    const char *start = strstr(tag, pattern);
    if (start == NULL || start > tagEnd)
        return strdup("");
    start += strlen(pattern);
    return Unescape(start, strchr(start, '"') - start, NULL);
}

static void Load(const char *path, values_t *values)
{
    char file[4096];
    values->items = NULL;
    values->count = 0;
    snprintf(file, sizeof file, "%s/values.xml", path);
    FILE *in = fopen(file, "rb");
    if (in == NULL)
        return;
    fseek(in, 0, SEEK_END);
    long size = ftell(in);
    char *xml = calloc(size + 1, 1);
    fseek(in, 0, SEEK_SET);
    size = (long)fread(xml, 1, size, in);
    fclose(in);
    for (char *tag = strstr(xml, "<value "); tag; tag = strstr(tag + 1, "<value "))
    {
        char *tagEnd = strchr(tag, '>');
        if (tagEnd == NULL)
            break;
        value_t value = { Attribute(tag, tagEnd, "name"), Attribute(tag, tagEnd, "type"), NULL, 0 };
        char *end = tagEnd[-1] == '/' ? tagEnd : strstr(tagEnd, "</value>");
        if (end == NULL)
            end = xml + size;
        if (strcmp(value.type, "string-array") == 0)
        {
            value.text = malloc(end - tagEnd + 1);
            for (char *item = strstr(tagEnd, "<string"); item && item < end; item = strstr(item + 1, "<string"))
            {
                char *itemEnd = strchr(item, '>');
                size_t length = 0;
                char *text = itemEnd[-1] == '/' ? strdup("") : Unescape(itemEnd + 1, strstr(itemEnd, "</string>") - itemEnd - 1, &length);
                memcpy(value.text + value.length, text, length + 1);
                value.length += length + 1;
                free(text);
            }
        }
        else
            value.text = end == tagEnd ? strdup("") : Unescape(tagEnd + 1, end - tagEnd - 1, &value.length);
        values->items = realloc(values->items, (values->count + 1) * sizeof(value_t));
        values->items[values->count++] = value;
    }
    free(xml);
}

static int Save(const char *path, values_t *values)
{
    char file[4096];
    snprintf(file, sizeof file, "%s/values.xml", path);
    FILE *out = fopen(file, "wb");
    if (out == NULL)
        return 5;
    fputs("<values>\n", out);
    for (int i = 0; i < values->count; i++)
    {
        value_t *value = &values->items[i];
        fputs("<value name=\"", out);
        Escape(out, value->name, strlen(value->name));
        fprintf(out, "\"\ntype=\"%s\">", value->type);
        if (strcmp(value->type, "string-array") == 0)
        {
            fputc('\n', out);
            for (size_t at = 0; at < value->length; at += strlen(value->text + at) + 1)
            {
                fputs("<string>", out);
                Escape(out, value->text + at, strlen(value->text + at));
                fputs("</string>\n", out);
            }
        }
        else
            Escape(out, value->text, value->length);
        fputs("</value>\n", out);
    }
    fputs("</values>\n", out);
    return fclose(out) == 0 ? 0 : 5;
}

static void FreeValues(values_t *values)
{
    for (int i = 0; i < values->count; i++)
    {
        free(values->items[i].name);
        free(values->items[i].type);
        free(values->items[i].text);
    }
    free(values->items);
}

static int FindValue(values_t *values, const char *name)
{
    for (int i = 0; i < values->count; i++)
        if (strcmp(values->items[i].name, name) == 0)
            return i;
    return -1;
}

static const char Base64[] = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";

/* The value as Windows hands it out: its kind's number and its bytes, in new memory. */
static uint8_t *Data(value_t *value, int *type, uint32_t *size)
{
    uint8_t *data;
    if (strcmp(value->type, "int") == 0 || strcmp(value->type, "qword") == 0)
    {
        int64_t number = strtoll(value->text, NULL, 10);
        *type = value->type[0] == 'i' ? 4 : 11;
        *size = *type == 4 ? 4 : 8;
        data = malloc(8);
        memcpy(data, &number, 8); /* little-endian: the first four bytes are the int */
    }
    else if (strcmp(value->type, "bytearray") == 0)
    {
        *type = 3;
        data = malloc(value->length);
        uint32_t bits = 0, count = 0;
        *size = 0;
        for (const char *c = value->text; *c && *c != '='; c++)
        {
            const char *digit = strchr(Base64, *c);
            if (digit == NULL)
                continue;
            bits = (bits << 6) | (uint32_t)(digit - Base64);
            if ((count += 6) >= 8)
                data[(*size)++] = (uint8_t)(bits >> (count -= 8));
        }
    }
    else
    {
        int array = strcmp(value->type, "string-array") == 0;
        *type = array ? 7 : strcmp(value->type, "expand") == 0 ? 2 : 1;
        data = malloc((value->length + 2) * 4);
        uint16_t *units = (uint16_t *)data;
        size_t count = 0;
        for (size_t at = 0; at < value->length || (!array && at == 0); at += strlen(value->text + at) + 1)
        {
            count += Utf16(value->text + at, units + count);
            units[count++] = 0;
            if (!array)
                break;
        }
        if (array)
            units[count++] = 0;
        *size = (uint32_t)(count * 2);
    }
    return data;
}

/* ---- the calls ---- */

int RegQueryInfoKeyW(uintptr_t key, uint16_t *className, uint32_t *classLength, void *reserved,
                     uint32_t *subKeys, uint32_t *maxSubKeyLength, uint32_t *maxClassLength, uint32_t *valueCount,
                     uint32_t *maxValueNameLength, uint32_t *maxValueLength, void *securityDescriptor, uint64_t *lastWriteTime)
{
    const char *path = KeyPath(key);
    if (path == NULL)
        return 6;
    int count;
    char **names = SubKeys(path, &count);
    uint32_t maxName = 0, maxValueName = 0, maxData = 0;
    for (int i = 0; i < count; i++)
        if (Utf16(names[i], NULL) > maxName)
            maxName = (uint32_t)Utf16(names[i], NULL);
    FreeNames(names, count);
    values_t values;
    Load(path, &values);
    for (int i = 0; i < values.count; i++)
    {
        int type;
        uint32_t size;
        free(Data(&values.items[i], &type, &size));
        if (size > maxData)
            maxData = size;
        if (Utf16(values.items[i].name, NULL) > maxValueName)
            maxValueName = (uint32_t)Utf16(values.items[i].name, NULL);
    }
    if (className && classLength && *classLength)
        className[0] = 0;
    if (classLength)
        *classLength = 0;
    if (subKeys)
        *subKeys = (uint32_t)count;
    if (maxSubKeyLength)
        *maxSubKeyLength = maxName;
    if (maxClassLength)
        *maxClassLength = 0;
    if (valueCount)
        *valueCount = (uint32_t)values.count;
    if (maxValueNameLength)
        *maxValueNameLength = maxValueName;
    if (maxValueLength)
        *maxValueLength = maxData;
    if (lastWriteTime)
        *lastWriteTime = 0;
    FreeValues(&values);
    return 0;
}

/* Copies name into the caller's buffer of *length units, as RegEnumKeyEx and RegEnumValue do. */
static int GiveName(const char *name, uint16_t *buffer, uint32_t *length)
{
    size_t needed = Utf16(name, NULL);
    if (needed + 1 > *length)
        return 234;
    Utf16(name, buffer);
    buffer[needed] = 0;
    *length = (uint32_t)needed;
    return 0;
}

int RegEnumKeyExW(uintptr_t key, uint32_t index, uint16_t *name, uint32_t *nameLength, void *reserved,
                  void *className, void *classLength, void *lastWriteTime)
{
    const char *path = KeyPath(key);
    if (path == NULL)
        return 6;
    int count;
    char **names = SubKeys(path, &count);
    int error = index < (uint32_t)count ? GiveName(names[index], name, nameLength) : 259;
    FreeNames(names, count);
    return error;
}

/* Loads the values of key and finds valueName among them: its index, or -2 when it is missing
 * and -6 for a bad handle. */
static int FindIn(uintptr_t key, const uint16_t *valueName, values_t *values)
{
    const char *path = KeyPath(key);
    values->items = NULL;
    values->count = 0;
    if (path == NULL)
        return -6;
    Load(path, values);
    char *name = Utf8(valueName);
    int index = FindValue(values, name);
    free(name);
    return index < 0 ? -2 : index;
}

/* Hands out the value's kind and bytes as RegQueryValueEx and RegEnumValue do. */
static int GiveData(value_t *value, int *type, uint8_t *data, uint32_t *dataLength)
{
    int kind, error = 0;
    uint32_t size;
    uint8_t *bytes = Data(value, &kind, &size);
    if (type)
        *type = kind;
    if (data && dataLength && *dataLength < size)
        error = 234;
    else if (data)
        memcpy(data, bytes, size);
    if (dataLength)
        *dataLength = size;
    free(bytes);
    return error;
}

int RegEnumValueW(uintptr_t key, uint32_t index, uint16_t *name, uint32_t *nameLength, void *reserved,
                  int *type, uint8_t *data, uint32_t *dataLength)
{
    const char *path = KeyPath(key);
    if (path == NULL)
        return 6;
    values_t values;
    Load(path, &values);
    int error = 259;
    if (index < (uint32_t)values.count)
    {
        error = GiveName(values.items[index].name, name, nameLength);
        if (error == 0)
            error = GiveData(&values.items[index], type, data, dataLength);
    }
    FreeValues(&values);
    return error;
}

int RegQueryValueExW(uintptr_t key, const uint16_t *valueName, int reserved, int *type, uint8_t *data, uint32_t *dataLength)
{
    values_t values;
    int index = FindIn(key, valueName, &values);
    int error = index < 0 ? -index : GiveData(&values.items[index], type, data, dataLength);
    FreeValues(&values);
    return error;
}

int RegSetValueExW(uintptr_t key, const uint16_t *valueName, uint32_t reserved, int type, const uint8_t *data, uint32_t size)
{
    const char *path = KeyPath(key);
    if (path == NULL)
        return 6;
    value_t value = { Utf8(valueName), NULL, NULL, 0 };
    char number[32];
    switch (type)
    {
    case 1:
        value.type = strdup("string");
        value.text = Utf8n((const uint16_t *)data, size / 2);
        break;
    case 4:
    case 11:
    {
        int64_t wide = 0;
        int32_t narrow = 0;
        if (type == 4)
            memcpy(&narrow, data, size < 4 ? size : 4);
        else
            memcpy(&wide, data, size < 8 ? size : 8);
        snprintf(number, sizeof number, "%lld", type == 4 ? (long long)narrow : (long long)wide);
        value.type = strdup(type == 4 ? "int" : "qword");
        value.text = strdup(number);
        break;
    }
    case 3:
    {
        value.type = strdup("bytearray");
        value.text = malloc(size / 3 * 4 + 5);
        char *out = value.text;
        for (uint32_t i = 0; i < size; i += 3)
        {
            uint32_t bits = data[i] << 16 | (i + 1 < size ? data[i + 1] << 8 : 0) | (i + 2 < size ? data[i + 2] : 0);
            *out++ = Base64[bits >> 18];
            *out++ = Base64[(bits >> 12) & 63];
            *out++ = i + 1 < size ? Base64[(bits >> 6) & 63] : '=';
            *out++ = i + 2 < size ? Base64[bits & 63] : '=';
        }
        *out = 0;
        break;
    }
    default:
        free(value.name);
        return 87;
    }
    value.length = strlen(value.text);
    values_t values;
    Load(path, &values);
    int index = FindValue(&values, value.name);
    if (index < 0)
    {
        values.items = realloc(values.items, (values.count + 1) * sizeof(value_t));
        index = values.count++;
    }
    else
    {
        free(values.items[index].name);
        free(values.items[index].type);
        free(values.items[index].text);
    }
    values.items[index] = value;
    int error = Save(path, &values);
    FreeValues(&values);
    return error;
}

int RegDeleteValueW(uintptr_t key, const uint16_t *valueName)
{
    values_t values;
    int index = FindIn(key, valueName, &values), error = -index;
    if (index >= 0)
    {
        value_t removed = values.items[index];
        memmove(values.items + index, values.items + index + 1, (values.count - index - 1) * sizeof(value_t));
        values.items[values.count - 1] = removed;
        values.count--;
        error = Save(KeyPath(key), &values);
        values.count++;
    }
    FreeValues(&values);
    return error;
}

static int RemoveKey(const char *path, int withSubKeys)
{
    int count;
    char **names = SubKeys(path, &count);
    int error = 0;
    if (count && !withSubKeys)
        error = 5;
    for (int i = 0; i < count && !error; i++)
    {
        char child[4096];
        snprintf(child, sizeof child, "%s/%s", path, names[i]);
        error = RemoveKey(child, 1);
    }
    FreeNames(names, count);
    if (!error)
    {
        char file[4096];
        snprintf(file, sizeof file, "%s/values.xml", path);
        unlink(file);
        error = rmdir(path) == 0 ? 0 : 5;
    }
    return error;
}

static int DeleteKey(uintptr_t key, const uint16_t *subKey, int withSubKeys)
{
    char *name = Utf8(subKey);
    char *path = SubKeyPath(key, name);
    int error = path == NULL ? 6 : !*name || !IsFolder(path) ? 2 : RemoveKey(path, withSubKeys);
    free(name);
    free(path);
    return error;
}

int RegDeleteKeyExW(uintptr_t key, const uint16_t *subKey, int samDesired, uint32_t reserved)
{
    return DeleteKey(key, subKey, 0);
}

int RegDeleteTreeW(uintptr_t key, const uint16_t *subKey)
{
    return DeleteKey(key, subKey, 1);
}
