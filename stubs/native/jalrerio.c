/*
 * Stand-in for the vendor's licensing engine (Lib\JalreRio.dll). It always refuses: no licence is
 * ever held or granted, so Lime_CheckLicense never succeeds, and activation, verification and
 * recovery responses are refused. It keeps the lock state in a file under the storage folder
 * given to Lime_Initialize. Only the entry points brivetor calls are here.
 */
#include "stub_util.h"

#define LIME_SUCCESS 0
#define LIME_FILE_ACCESS_ERROR 1
#define LIME_INVALID_ID 3
#define LIME_LICENSE_UNAVAILABLE 4
#define LIME_SERVER_ERROR 7
#define LIME_PARSING_ERROR 8

typedef void (*message_callback)(const char *);
static message_callback error_callback, warning_callback, info_callback;
static char storage[4096];

static int refuse(char *error, int errorSize, const char *what)
{
    char json[512];
    snprintf(json, sizeof json,
             "{\"errorCode\":403,\"errorId\":%d,\"errorMessage\":\"%s refused: no licence can be granted here\",\"errorDetails\":\"\"}",
             LIME_LICENSE_UNAVAILABLE, what);
    copy_out(error, errorSize, json);
    return LIME_SERVER_ERROR;
}

int Lime_SetErrorCallback(message_callback callback) { error_callback = callback; return LIME_SUCCESS; }
int Lime_SetWarningCallback(message_callback callback) { warning_callback = callback; return LIME_SUCCESS; }
int Lime_SetInfoCallback(message_callback callback) { info_callback = callback; return LIME_SUCCESS; }

int Lime_Initialize(const char *userId, const char *storageLocation)
{
    (void)userId;
    if (!storageLocation || !*storageLocation || make_dirs(storageLocation) != 0)
        return LIME_FILE_ACCESS_ERROR;
    snprintf(storage, sizeof storage, "%s", storageLocation);
    return LIME_SUCCESS;
}

int Lime_CheckLicense(const char *productId, const char *featureId)
{
    (void)productId; (void)featureId;
    return LIME_LICENSE_UNAVAILABLE;
}

int Lime_GetLicenses(char *ids, int size)
{
    copy_out(ids, size, "[]");
    return LIME_SUCCESS;
}

int Lime_GetLicenseInfo(const char *activationId, char *json, int size)
{
    (void)activationId;
    copy_out(json, size, "");
    return LIME_INVALID_ID;
}

int Lime_ActivateLicenseRequest(const char *productId, const char *licenseId, char *request, int size)
{
    char json[1024];
    snprintf(json, sizeof json, "{\"productId\":\"%s\",\"licenseId\":\"%s\"}", productId ? productId : "", licenseId ? licenseId : "");
    copy_out(request, size, json);
    return LIME_SUCCESS;
}

int Lime_ActivateLicenseResponse(const char *response, char *activationId, int size, char *error, int errorSize)
{
    (void)response;
    copy_out(activationId, size, "");
    return refuse(error, errorSize, "Activation");
}

int Lime_DeactivateLicenseRequest(const char *activationId, char *request, int size)
{
    char json[1024];
    snprintf(json, sizeof json, "{\"activationId\":\"%s\"}", activationId ? activationId : "");
    copy_out(request, size, json);
    return LIME_SUCCESS;
}

/* No licence is ever held, so there is none to release. */
int Lime_DeactivateLicenseResponse(const char *response, char *error, int errorSize)
{
    (void)response;
    copy_out(error, errorSize, "{\"errorCode\":404,\"errorId\":3,\"errorMessage\":\"No such licence\",\"errorDetails\":\"\"}");
    return LIME_INVALID_ID;
}

/* With no licences there is nothing to verify: an empty list of messages. */
int Lime_VerifyLicenseRequest(char *request, int size)
{
    copy_out(request, size, "[]");
    return LIME_SUCCESS;
}

int Lime_VerifyLicenseResponse(const char *response, char *error, int errorSize)
{
    (void)response;
    return refuse(error, errorSize, "Verification");
}

int Lime_RecoverLicenseRequest(char *request, int size)
{
    copy_out(request, size, "{\"licenses\":[]}");
    return LIME_SUCCESS;
}

int Lime_RecoverLicenseResponse(const char *response, char *error, int errorSize)
{
    (void)response;
    return refuse(error, errorSize, "Recovery");
}

/* Removes the licence files (*.lime) of the storage folder. */
int Lime_DeleteLicenseFiles(void)
{
    if (!*storage)
        return LIME_FILE_ACCESS_ERROR;
    DIR *dir = opendir(storage);
    if (!dir)
        return LIME_SUCCESS;
    struct dirent *entry;
    char path[8192];
    while ((entry = readdir(dir)) != NULL) {
        size_t length = strlen(entry->d_name);
        if (length > 5 && strcmp(entry->d_name + length - 5, ".lime") == 0) {
            snprintf(path, sizeof path, "%s/%s", storage, entry->d_name);
            unlink(path);
        }
    }
    closedir(dir);
    return LIME_SUCCESS;
}

static void lock_file(char *out, size_t size)
{
    snprintf(out, size, "%s/lockstate.json", storage);
}

int Lime_SetLockState(const char *key, unsigned lockState)
{
    if (!*storage)
        return LIME_FILE_ACCESS_ERROR;
    char path[8192], json[2048];
    lock_file(path, sizeof path);
    snprintf(json, sizeof json, "{\"state\":%u,\"key\":\"%s\"}", lockState, key ? key : "");
    return write_text(path, json) == 0 ? LIME_SUCCESS : LIME_FILE_ACCESS_ERROR;
}

int Lime_GetLockState(char *json, int size)
{
    if (!*storage) {
        copy_out(json, size, "{\"state\":0,\"errorMessage\":\"Licensing engine not initialised\"}");
        return LIME_FILE_ACCESS_ERROR;
    }
    char path[8192], out[512];
    lock_file(path, sizeof path);
    char *text = read_text(path);
    unsigned state = 0;
    char *field = text ? strstr(text, "\"state\":") : NULL;
    if (field && sscanf(field + strlen("\"state\":"), "%u", &state) != 1) {
        free(text);
        copy_out(json, size, "{\"state\":0,\"errorMessage\":\"Lock state file is damaged\"}");
        return LIME_PARSING_ERROR;
    }
    snprintf(out, sizeof out, "{\"state\":%u,\"errorMessage\":\"%s\"}", state, state ? "Locked" : "Unlocked");
    copy_out(json, size, out);
    free(text);
    return LIME_SUCCESS;
}
