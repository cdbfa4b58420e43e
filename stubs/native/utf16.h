/* UTF-16 (the Windows "W" calls' strings) to and from UTF-8 (Linux file names and files), shared
 * by the C stand-ins. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

/* The UTF-8 form of length units of text (length -1: up to its NUL), in new memory. */
static char *Utf8n(const uint16_t *text, long length)
{
    if (text == NULL)
        return strdup("");
    if (length < 0)
        for (length = 0; text[length]; length++)
            ;
    char *result = malloc(length * 3 + 1), *out = result;
    for (long i = 0; i < length; i++)
    {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < length && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80)
            *out++ = (char)c;
        else if (c < 0x800)
        {
            *out++ = (char)(0xC0 | (c >> 6));
            *out++ = (char)(0x80 | (c & 0x3F));
        }
        else if (c < 0x10000)
        {
            *out++ = (char)(0xE0 | (c >> 12));
            *out++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *out++ = (char)(0x80 | (c & 0x3F));
        }
        else
        {
            *out++ = (char)(0xF0 | (c >> 18));
            *out++ = (char)(0x80 | ((c >> 12) & 0x3F));
            *out++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *out++ = (char)(0x80 | (c & 0x3F));
        }
    }
    *out = 0;
    return result;
}

static char *Utf8(const uint16_t *text)
{
    return Utf8n(text, -1);
}

/* Writes the UTF-16 form of the UTF-8 text to out (when not NULL) and returns its length in
 * units, without a terminator. */
static size_t Utf16(const char *text, uint16_t *out)
{
    size_t count = 0;
    for (const unsigned char *s = (const unsigned char *)text; *s;)
    {
        uint32_t c = *s++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more)
            c &= 0x3F >> more;
        for (; more && (*s & 0xC0) == 0x80; more--)
            c = (c << 6) | (*s++ & 0x3F);
        if (c >= 0x10000)
        {
            if (out)
            {
                out[count] = (uint16_t)(0xD800 + ((c - 0x10000) >> 10));
                out[count + 1] = (uint16_t)(0xDC00 + ((c - 0x10000) & 0x3FF));
            }
            count += 2;
        }
        else
        {
            if (out)
                out[count] = (uint16_t)c;
            count++;
        }
    }
    return count;
}
