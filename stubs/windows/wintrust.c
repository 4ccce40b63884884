/*
 * Stand-in for Windows' wintrust.dll, for running the launcher under Mono on Linux.
 * It holds only WinVerifyTrust, and checks less than Windows does: a PE file that carries
 * an Authenticode signature (a non-empty certificate table) passes; the chain up to a
 * trusted root is not checked. Mono looks for wintrust.dll as libwintrust.so on
 * LD_LIBRARY_PATH.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include "utf8.h"

/* WINTRUST_FILE_INFO, field for field. */
typedef struct {
    uint32_t cbStruct;
    const uint16_t *pcwszFilePath;
    void *hFile;
    void *pgKnownSubject;
} WINTRUST_FILE_INFO;

/* WINTRUST_DATA, field for field. */
typedef struct {
    uint32_t cbStruct;
    void *pPolicyCallbackData;
    void *pSIPClientData;
    uint32_t dwUIChoice;
    uint32_t fdwRevocationChecks;
    uint32_t dwUnionChoice;
    WINTRUST_FILE_INFO *pFile;
    uint32_t dwStateAction;
    void *hWVTStateData;
    uint16_t *pwszURLReference;
    uint32_t dwProvFlags;
    uint32_t dwUIContext;
    void *pSignatureSettings;
} WINTRUST_DATA;

#define WTD_CHOICE_FILE 1
#define WTD_STATEACTION_CLOSE 2
#define TRUST_E_NOSIGNATURE ((int32_t)0x800B0100)

static int read_at(FILE *f, long at, void *into, size_t size)
{
    return fseek(f, at, SEEK_SET) == 0 && fread(into, 1, size, f) == size;
}

static uint32_t word(const unsigned char *b) { return b[0] | b[1] << 8 | (uint32_t)b[2] << 16 | (uint32_t)b[3] << 24; }

/* True when the file is a PE image whose certificate table (data directory 4) is not empty. */
static int carries_signature(const char *path)
{
    FILE *f = fopen(path, "rb");
    if (f == NULL) return 0;
    unsigned char b[8];
    int found = 0;
    if (read_at(f, 0, b, 2) && b[0] == 'M' && b[1] == 'Z' && read_at(f, 0x3C, b, 4)) {
        long pe = (long)word(b);
        unsigned char magic[2];
        if (read_at(f, pe, b, 4) && b[0] == 'P' && b[1] == 'E' && b[2] == 0 && b[3] == 0
            && read_at(f, pe + 24, magic, 2)) {
            int plus = magic[0] == 0x0B && magic[1] == 0x02;
            int plain = magic[0] == 0x0B && magic[1] == 0x01;
            long optional = pe + 24;
            long count_at = optional + (plus ? 108 : 92);
            long directories = optional + (plus ? 112 : 96);
            if ((plus || plain) && read_at(f, count_at, b, 4) && word(b) > 4
                && read_at(f, directories + 4 * 8, b, 8))
                found = word(b) != 0 && word(b + 4) != 0;
        }
    }
    fclose(f);
    return found;
}

int32_t WinVerifyTrust(void *window, const void *action, WINTRUST_DATA *data)
{
    (void)window; (void)action;
    if (data == NULL) return TRUST_E_NOSIGNATURE;
    if (data->dwStateAction == WTD_STATEACTION_CLOSE) return 0;
    if (data->dwUnionChoice != WTD_CHOICE_FILE || data->pFile == NULL || data->pFile->pcwszFilePath == NULL)
        return TRUST_E_NOSIGNATURE;
    char *path = utf8(data->pFile->pcwszFilePath);
    int signed_ = path != NULL && carries_signature(path);
    free(path);
    return signed_ ? 0 : TRUST_E_NOSIGNATURE;
}
