/* Shared by the native stand-ins: turns the UTF-16 strings that .NET passes for CharSet.Unicode
 * and LPWStr into UTF-8 for the file functions. The caller frees the result; NULL on failure. */
#include <iconv.h>
#include <stdint.h>
#include <stdlib.h>

static char *utf16_to_utf8(const uint16_t *text)
{
    size_t in_left = 0;
    while (text[in_left])
        in_left++;
    in_left *= 2;
    size_t out_left = in_left * 2 + 1;
    char *in = (char *) text, *out = calloc(out_left, 1), *next = out;
    iconv_t converter = iconv_open("UTF-8", "UTF-16LE");
    if (converter == (iconv_t) -1 || !out || iconv(converter, &in, &in_left, &next, &out_left) == (size_t) -1) {
        free(out);
        out = NULL;
    }
    if (converter != (iconv_t) -1)
        iconv_close(converter);
    return out;
}
