/*
 * Stand-in for advapi32.dll, which does not exist here: RegOpenKeyEx, RegQueryValueEx and RegCloseKey
 * over HKEY_LOCAL_MACHINE, read from the store that Mono's Microsoft.Win32.Registry writes
 * (MONO_REGISTRY_PATH, else /etc/mono/registry: a folder per key, lower-cased, its values in values.xml).
 * Only string values are read. Built as libadvapi32.so, where Mono finds it for "advapi32.dll".
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>
#include <sys/stat.h>

#define ERROR_SUCCESS 0
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_MORE_DATA 234
#define REG_SZ 1
#define REG_EXPAND_SZ 2
#define HKEY_LOCAL_MACHINE ((uintptr_t)0x80000002u)

typedef uint16_t WCHAR;

/* An open key: the folder that holds it. */
typedef struct { char dir[4096]; } key_t_;

int RegOpenKeyEx(uintptr_t hKey, const char *subKey, int options, int samDesired, uintptr_t *result)
{
    const char *root = getenv("MONO_REGISTRY_PATH");
    key_t_ *key;
    struct stat st;
    char *p;

    (void)options;
    (void)samDesired;
    if (hKey != HKEY_LOCAL_MACHINE)
        return ERROR_INVALID_HANDLE;
    key = malloc(sizeof(key_t_));
    if (key == NULL)
        return ERROR_FILE_NOT_FOUND;
    snprintf(key->dir, sizeof(key->dir), "%s/LocalMachine/", root != NULL ? root : "/etc/mono/registry");
    p = key->dir + strlen(key->dir);
    snprintf(p, sizeof(key->dir) - (size_t)(p - key->dir), "%s", subKey);
    for (; *p != '\0'; p++)
        *p = *p == '\\' ? '/' : (char)tolower((unsigned char)*p);
    if (stat(key->dir, &st) != 0 || !S_ISDIR(st.st_mode)) {
        free(key);
        return ERROR_FILE_NOT_FOUND;
    }
    *result = (uintptr_t)key;
    return ERROR_SUCCESS;
}

int RegCloseKey(uintptr_t hKey)
{
    if (hKey == 0 || hKey == HKEY_LOCAL_MACHINE)
        return ERROR_INVALID_HANDLE;
    free((key_t_ *)hKey);
    return ERROR_SUCCESS;
}

/* Replaces the XML entities of text[0..len) in place; returns the new length. */
static size_t unescape(char *text, size_t len)
{
    static const char *entities[][2] = { { "&amp;", "&" }, { "&lt;", "<" }, { "&gt;", ">" }, { "&quot;", "\"" }, { "&apos;", "'" } };
    size_t in, out = 0, i;

    for (in = 0; in < len; out++) {
        for (i = 0; i < 5; i++) {
            size_t n = strlen(entities[i][0]);
            if (in + n <= len && strncmp(text + in, entities[i][0], n) == 0) {
                text[out] = entities[i][1][0];
                in += n;
                break;
            }
        }
        if (i == 5)
            text[out] = text[in++];
    }
    return out;
}

/* Decodes the UTF-8 text[0..len) into UTF-16 at out (when not NULL); returns the number of UTF-16 units. */
static size_t utf8_to_utf16(const unsigned char *text, size_t len, WCHAR *out)
{
    size_t i = 0, units = 0;

    while (i < len) {
        uint32_t c = text[i];
        int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= extra == 0 ? 0x7F : (0x3F >> extra);
        for (i++; extra > 0 && i < len; extra--, i++)
            c = (c << 6) | (text[i] & 0x3F);
        if (c >= 0x10000) {
            if (out != NULL) {
                out[units] = (WCHAR)(0xD800 + ((c - 0x10000) >> 10));
                out[units + 1] = (WCHAR)(0xDC00 + ((c - 0x10000) & 0x3FF));
            }
            units += 2;
        } else {
            if (out != NULL)
                out[units] = (WCHAR)c;
            units++;
        }
    }
    return units;
}

int RegQueryValueEx(uintptr_t hKey, const WCHAR *valueName, int reserved, uint32_t *type, WCHAR *data, uint32_t *cbData)
{
    char name[1024], path[4200], *xml, *value;
    size_t i, length, units;
    long size;
    FILE *file;
    int result = ERROR_FILE_NOT_FOUND;

    (void)reserved;
    if (hKey == 0 || hKey == HKEY_LOCAL_MACHINE)
        return ERROR_INVALID_HANDLE;
    for (i = 0; valueName != NULL && valueName[i] != 0 && i < sizeof(name) - 1; i++)
        name[i] = valueName[i] < 0x80 ? (char)valueName[i] : '?';
    name[i] = '\0';

    snprintf(path, sizeof(path), "%s/values.xml", ((key_t_ *)hKey)->dir);
    file = fopen(path, "rb");
    if (file == NULL)
        return ERROR_FILE_NOT_FOUND;
    fseek(file, 0, SEEK_END);
    size = ftell(file);
    rewind(file);
    xml = malloc((size_t)size + 1);
    if (xml == NULL || fread(xml, 1, (size_t)size, file) != (size_t)size) {
        fclose(file);
        free(xml);
        return ERROR_FILE_NOT_FOUND;
    }
    fclose(file);
    xml[size] = '\0';

    /* each value is <value name="NAME" type="TYPE">TEXT</value>, or <value name="NAME" type="TYPE"/> */
    for (value = strstr(xml, "<value "); value != NULL; value = strstr(value + 1, "<value ")) {
        char *nameStart = strstr(value, "name=\""), *typeStart = strstr(value, "type=\""), *end = strchr(value, '>');
        char *text, *textEnd;

        if (nameStart == NULL || typeStart == NULL || end == NULL || nameStart > end || typeStart > end)
            continue;
        nameStart += 6;
        length = unescape(nameStart, (size_t)(strchr(nameStart, '"') - nameStart));
        if (length != strlen(name) || strncasecmp(nameStart, name, length) != 0)
            continue;
        if (strncmp(typeStart + 6, "string\"", 7) != 0 && strncmp(typeStart + 6, "expand\"", 7) != 0)
            break;

        text = end + 1;
        textEnd = end[-1] == '/' ? text : strstr(text, "</value>");
        length = textEnd == NULL ? 0 : unescape(text, (size_t)(textEnd - text));
        units = utf8_to_utf16((unsigned char *)text, length, NULL);
        if (type != NULL)
            *type = strncmp(typeStart + 6, "string", 6) == 0 ? REG_SZ : REG_EXPAND_SZ;
        if (data != NULL && *cbData < (units + 1) * sizeof(WCHAR)) {
            result = ERROR_MORE_DATA;
        } else {
            if (data != NULL) {
                utf8_to_utf16((unsigned char *)text, length, data);
                data[units] = 0;
            }
            result = ERROR_SUCCESS;
        }
        *cbData = (uint32_t)((units + 1) * sizeof(WCHAR));
        break;
    }
    free(xml);
    return result;
}
