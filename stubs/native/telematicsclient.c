/*
 * Stand-in for the vendor's telematics client (Lib\TelematicsClient.dll). Telematics files wait
 * in <storage>/<productId>/ (storage defaults to $XDG_DATA_HOME/Telematics, else
 * ~/.local/share/Telematics). Telematics_Compress packs each into a gzip file in the CFiles folder
 * beside them, and Telematics_GetAvailableTelematics lists the packed files for upload. Only the
 * entry points brivetor calls are here.
 */
#include "stub_util.h"
#include <stdint.h>

#define TELEMATICS_OK 0
#define TELEMATICS_ERROR 1

typedef void (*message_callback)(const char *);
static message_callback error_callback, info_callback;
static char product_folder[4096];

int Telematics_SetErrorCallback(message_callback callback) { error_callback = callback; return TELEMATICS_OK; }
int Telematics_SetInfoCallback(message_callback callback) { info_callback = callback; return TELEMATICS_OK; }

int Telematics_GetVersion(char *version, int size)
{
    copy_out(version, size, "1.0.0-stand-in");
    return TELEMATICS_OK;
}

int Telematics_Initialize(const char *productId, const char *storageLocation)
{
    char root[4096];
    if (storageLocation && *storageLocation)
        snprintf(root, sizeof root, "%s", storageLocation);
    else
        user_folder(root, sizeof root, "XDG_DATA_HOME", ".local/share", "Telematics");
    snprintf(product_folder, sizeof product_folder, "%s/%s", root, productId && *productId ? productId : "Unknown");
    return make_dirs(product_folder) == 0 ? TELEMATICS_OK : TELEMATICS_ERROR;
}

static uint32_t crc32_update(uint32_t crc, const unsigned char *data, size_t length)
{
    crc = ~crc;
    for (size_t i = 0; i < length; i++) {
        crc ^= data[i];
        for (int k = 0; k < 8; k++)
            crc = (crc >> 1) ^ (0xEDB88320u & (0u - (crc & 1u)));
    }
    return ~crc;
}

static void put32(FILE *f, uint32_t value)
{
    for (int i = 0; i < 4; i++)
        fputc((int)((value >> (8 * i)) & 0xFF), f);
}

/* Writes source as a gzip member made of stored deflate blocks; 0 on success. */
static int gzip_file(const char *source, const char *target)
{
    FILE *in = fopen(source, "rb");
    if (!in)
        return -1;
    FILE *out = fopen(target, "wb");
    if (!out) {
        fclose(in);
        return -1;
    }
    static const unsigned char header[10] = { 0x1f, 0x8b, 8, 0, 0, 0, 0, 0, 0, 3 };
    fwrite(header, 1, sizeof header, out);
    unsigned char block[65535];
    uint32_t crc = 0, total = 0;
    size_t got;
    int last = 0;
    while (!last) {
        got = fread(block, 1, sizeof block, in);
        last = got < sizeof block || feof(in);
        if (!last) {
            int next = fgetc(in);
            if (next == EOF)
                last = 1;
            else
                ungetc(next, in);
        }
        fputc(last ? 1 : 0, out);
        fputc((int)(got & 0xFF), out);
        fputc((int)(got >> 8), out);
        fputc((int)(~got & 0xFF), out);
        fputc((int)((~got >> 8) & 0xFF), out);
        fwrite(block, 1, got, out);
        crc = crc32_update(crc, block, got);
        total += (uint32_t)got;
    }
    put32(out, crc);
    put32(out, total);
    fclose(in);
    return fclose(out);
}

int Telematics_Compress(int forceCurrent)
{
    (void)forceCurrent;
    if (!*product_folder)
        return TELEMATICS_ERROR;
    char packed[8192], source[8192], target[8192];
    snprintf(packed, sizeof packed, "%s/CFiles", product_folder);
    if (make_dirs(packed) != 0)
        return TELEMATICS_ERROR;
    DIR *dir = opendir(product_folder);
    if (!dir)
        return TELEMATICS_ERROR;
    struct dirent *entry;
    struct stat info;
    int result = TELEMATICS_OK;
    while ((entry = readdir(dir)) != NULL) {
        snprintf(source, sizeof source, "%s/%s", product_folder, entry->d_name);
        if (stat(source, &info) != 0 || !S_ISREG(info.st_mode))
            continue;
        snprintf(target, sizeof target, "%s/%s.gz", packed, entry->d_name);
        if (gzip_file(source, target) == 0)
            unlink(source);
        else
            result = TELEMATICS_ERROR;
    }
    closedir(dir);
    return result;
}

int Telematics_GetAvailableTelematics(char *ids, int size)
{
    copy_out(ids, size, "");
    if (!*product_folder)
        return TELEMATICS_ERROR;
    char packed[8192], path[8192];
    snprintf(packed, sizeof packed, "%s/CFiles", product_folder);
    DIR *dir = opendir(packed);
    if (!dir)
        return TELEMATICS_OK;
    struct dirent *entry;
    size_t used = 0;
    while ((entry = readdir(dir)) != NULL) {
        if (entry->d_name[0] == '.')
            continue;
        int length = snprintf(path, sizeof path, "%s%s/%s", used ? "," : "", packed, entry->d_name);
        if (used + (size_t)length + 1 > (size_t)size)
            break;
        memcpy(ids + used, path, (size_t)length + 1);
        used += (size_t)length;
    }
    closedir(dir);
    return TELEMATICS_OK;
}
