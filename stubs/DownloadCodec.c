/* Stand-in for DownloadCodec.dll, the native download codec that the download server hands out,
 * built as an ELF shared object under that name. Licence activation is the licence server's part
 * and always refuses; Verify is the purchase check and always answers unpaid. A decoder writes the
 * bytes it is given, as they are, into a file named after the product licence ID in the download
 * directory. */
#include <stdio.h>
#include <string.h>
#include "utf16.h"

enum { OK = 0, LICENSE_REFUSED = 1, FAILED = 2, PURCHASE_ORDER_ERROR = 40, MAX_DECODERS = 64 };

static FILE *decoders[MAX_DECODERS];

static FILE *decoder(int handle)
{
    return handle >= 0 && handle < MAX_DECODERS ? decoders[handle] : NULL;
}

int ActivateLicense(const char *request_url, const char *download_license, int download_license_length,
                    const char *public_key, int public_key_length, const char *product_license_id,
                    const char *serial_number, char *activation_code, int *activation_code_length)
{
    return LICENSE_REFUSED;
}

int InitializeDecoder(const char *download_license, int download_license_length, const char *public_key,
                      int public_key_length, const char *product_license_id, const char *serial_number,
                      const uint16_t *root_directory, const char *activation_code, int activation_code_length)
{
    int handle = 0;
    while (handle < MAX_DECODERS && decoders[handle])
        handle++;
    char *root = utf16_to_utf8(root_directory);
    if (!root || handle == MAX_DECODERS) {
        free(root);
        return -1;
    }
    size_t size = strlen(root) + strlen(product_license_id) + 2;
    char *path = malloc(size);
    snprintf(path, size, "%s/%s", root, product_license_id);
    decoders[handle] = fopen(path, "w+b");
    free(root);
    free(path);
    return decoders[handle] ? handle : -1;
}

int ProcessBuffer(int handle, const unsigned char *buffer, int length, uint32_t offset, uint32_t *last_byte)
{
    FILE *file = decoder(handle);
    if (!file || fseek(file, offset, SEEK_SET) != 0 || fwrite(buffer, 1, length, file) != (size_t) length)
        return FAILED;
    fflush(file);
    *last_byte = offset + length - 1;
    return OK;
}

int Verify(int handle)
{
    return decoder(handle) ? PURCHASE_ORDER_ERROR : FAILED;
}

int CloseDecoder(int handle)
{
    FILE *file = decoder(handle);
    if (!file)
        return FAILED;
    fclose(file);
    decoders[handle] = NULL;
    return OK;
}
