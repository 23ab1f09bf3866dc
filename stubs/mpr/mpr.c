/*
 * Stand-in for the Windows networking API (mpr.dll) on machines without it, written for this
 * project: it lets DICommon.Helper.UNCAccessWithCredentials run here. It does not connect to any
 * share: WNetAddConnection2W accepts the connection when the remote name is an existing local
 * folder and refuses it (ERROR_BAD_NETPATH) otherwise; the credentials are not checked.
 * Build: gcc -shared -fPIC -o libmpr.so mpr.c (stubs/mpr/mpr.targets does it for the projects).
 */
#include <stdint.h>
#include <stdlib.h>
#include <sys/stat.h>

#define NO_ERROR 0
#define ERROR_BAD_NETPATH 53

typedef struct
{
    int32_t dwScope;
    int32_t dwType;
    int32_t dwDisplayType;
    int32_t dwUsage;
    const uint16_t *lpLocalName;
    const uint16_t *lpRemoteName;
    const uint16_t *lpComment;
    const uint16_t *lpProvider;
} NETRESOURCEW;

/* UTF-16 (as .NET marshals Unicode strings) to UTF-8; the caller frees the result. */
static char *to_utf8(const uint16_t *text)
{
    size_t length = 0, i = 0;
    while (text[length]) length++;
    char *out = malloc(length * 3 + 1), *p = out;
    for (; i < length; i++)
    {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < length)
        {
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        }
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = (char)(0xC0 | c >> 6); *p++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *p++ = (char)(0xE0 | c >> 12); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
        else { *p++ = (char)(0xF0 | c >> 18); *p++ = (char)(0x80 | (c >> 12 & 0x3F)); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
    }
    *p = 0;
    return out;
}

int32_t WNetAddConnection2W(NETRESOURCEW *resource, const uint16_t *password, const uint16_t *userName, int32_t flags)
{
    struct stat info;
    if (resource == NULL || resource->lpRemoteName == NULL)
    {
        return ERROR_BAD_NETPATH;
    }
    char *path = to_utf8(resource->lpRemoteName);
    int exists = stat(path, &info) == 0 && S_ISDIR(info.st_mode);
    free(path);
    return exists ? NO_ERROR : ERROR_BAD_NETPATH;
}

int32_t WNetCancelConnection2W(const uint16_t *name, int32_t flags, int32_t force)
{
    return NO_ERROR;
}
