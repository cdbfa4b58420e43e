/* Stand-in for the Windows vault client vaultcli.dll, as far as reading and removing web
 * credentials needs it. There is one vault, the Web Credentials vault, kept in the file
 * Microsoft/Vault/web-credentials under $XDG_DATA_HOME (by default ~/.local/share), one credential
 * a line: site, user name and password, separated by tabs. VaultEnumerateItems gives each item's
 * site and user name, VaultGetItem the password too, VaultRemoveItem takes the line out of the
 * file. What these calls hand out is one block each, which VaultFree releases. Results: 0 done,
 * 2 no such item, 87 bad parameter. */
#define _GNU_SOURCE
#include <stdint.h>
#include <stdio.h>
#include "utf16.h"

typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } guid_t;

typedef struct
{
    int32_t schema_element_id, unknown1, type, unknown2;
    uint16_t *value;
} element_t;

typedef struct
{
    guid_t schema;
    uint16_t *friendly_name;
    element_t *resource, *identity, *authenticator;
    void *package_sid;
    int64_t last_modified;
    uint32_t flags, properties_count;
    void *properties;
} item_t;

static const guid_t web_credentials = { 0x4BF4C442, 0x9B8A, 0x41A0, { 0xB3, 0x80, 0xDD, 0x4A, 0x70, 0x4D, 0xDB, 0x28 } };
static const guid_t web_password_schema = { 0x3CCD5499, 0x87A8, 0x4B10, { 0xA2, 0x15, 0x60, 0x88, 0x88, 0xDD, 0x3B, 0x55 } };

#define MAX_CREDENTIALS 256
static char *sites[MAX_CREDENTIALS], *users[MAX_CREDENTIALS], *passwords[MAX_CREDENTIALS];
static int count;

static void StorePath(char *path, size_t size)
{
    const char *data = getenv("XDG_DATA_HOME");
    if (data && *data)
        snprintf(path, size, "%s/Microsoft/Vault/web-credentials", data);
    else
        snprintf(path, size, "%s/.local/share/Microsoft/Vault/web-credentials", getenv("HOME"));
}

static void Load(void)
{
    for (int i = 0; i < count; i++)
        free(sites[i]);
    count = 0;
    char path[4096], *line = NULL;
    size_t size = 0;
    StorePath(path, sizeof path);
    FILE *file = fopen(path, "r");
    if (file == NULL)
        return;
    while (count < MAX_CREDENTIALS && getline(&line, &size, file) > 0)
    {
        line[strcspn(line, "\r\n")] = 0;
        char *user = strchr(line, '\t'), *password = user ? strchr(user + 1, '\t') : NULL;
        if (password == NULL)
            continue;
        *user++ = 0;
        *password++ = 0;
        size_t length = (size_t)(password - line) + strlen(password) + 1;
        sites[count] = memcpy(malloc(length), line, length);
        users[count] = sites[count] + (user - line);
        passwords[count] = sites[count] + (password - line);
        count++;
    }
    free(line);
    fclose(file);
}

static void Save(void)
{
    char path[4096];
    StorePath(path, sizeof path);
    FILE *file = fopen(path, "w");
    if (file == NULL)
        return;
    for (int i = 0; i < count; i++)
        fprintf(file, "%s\t%s\t%s\n", sites[i], users[i], passwords[i]);
    fclose(file);
}

/* Fills an element with text copied to *strings (moved past it). */
static element_t *Element(element_t *element, int id, const char *text, uint16_t **strings)
{
    size_t length = Utf16(text, *strings);
    element->schema_element_id = id;
    element->type = 7; /* string */
    element->value = *strings;
    (*strings)[length] = 0;
    *strings += length + 1;
    return element;
}

/* One block with the items (those of index first to last) and what they point at. */
static item_t *Items(int first, int last, int with_password)
{
    size_t n = (size_t)(last - first), text = 0;
    for (int i = first; i < last; i++)
        text += strlen(sites[i]) + strlen(users[i]) + (with_password ? strlen(passwords[i]) : 0) + 3;
    item_t *items = calloc(1, n * (sizeof(item_t) + 3 * sizeof(element_t)) + text * sizeof(uint16_t) + 1);
    element_t *elements = (element_t *)(items + n);
    uint16_t *strings = (uint16_t *)(elements + 3 * n);
    for (size_t k = 0; k < n; k++)
    {
        int i = first + (int)k;
        items[k].schema = web_password_schema;
        items[k].resource = Element(&elements[3 * k], 1, sites[i], &strings);
        items[k].identity = Element(&elements[3 * k + 1], 2, users[i], &strings);
        if (with_password)
            items[k].authenticator = Element(&elements[3 * k + 2], 3, passwords[i], &strings);
    }
    return items;
}

static int Find(const element_t *resource, const element_t *identity)
{
    if (resource == NULL || identity == NULL)
        return -1;
    char *site = Utf8(resource->value), *user = Utf8(identity->value);
    int found = -1;
    for (int i = 0; i < count && found < 0; i++)
        if (strcmp(sites[i], site) == 0 && strcmp(users[i], user) == 0)
            found = i;
    free(site);
    free(user);
    return found;
}

int VaultEnumerateVaults(int flags, int *vault_count, guid_t **guids)
{
    *guids = malloc(sizeof(guid_t));
    **guids = web_credentials;
    *vault_count = 1;
    return 0;
}

int VaultOpenVault(const guid_t *vault_guid, int flags, void **vault)
{
    if (memcmp(vault_guid, &web_credentials, sizeof(guid_t)) != 0)
        return 2;
    *vault = (void *)&web_credentials;
    return 0;
}

int VaultCloseVault(void **vault)
{
    *vault = NULL;
    return 0;
}

int VaultEnumerateItems(void *vault, int flags, int *item_count, item_t **items)
{
    if (vault == NULL)
        return 87;
    Load();
    *items = Items(0, count, 0);
    *item_count = count;
    return 0;
}

int VaultGetItem(void *vault, const guid_t *schema, const element_t *resource, const element_t *identity,
                 const void *package_sid, void *window, int flags, item_t **item)
{
    if (vault == NULL)
        return 87;
    Load();
    int i = Find(resource, identity);
    if (i < 0)
        return 2;
    *item = Items(i, i + 1, 1);
    return 0;
}

int VaultRemoveItem(void *vault, const item_t *item)
{
    if (vault == NULL || item == NULL)
        return 87;
    Load();
    int i = Find(item->resource, item->identity);
    if (i < 0)
        return 2;
    free(sites[i]);
    for (; i + 1 < count; i++)
    {
        sites[i] = sites[i + 1];
        users[i] = users[i + 1];
        passwords[i] = passwords[i + 1];
    }
    count--;
    Save();
    return 0;
}

int VaultFree(void *memory)
{
    free(memory);
    return 0;
}
