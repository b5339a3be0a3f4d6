/*
 * Stand-in for the vendor's web sign-in client (Lib\LimeWebClient.dll). There is no identity
 * server here: LoginV2 accepts any non-empty user and password and issues random tokens, which it
 * keeps in $XDG_CONFIG_HOME/limewebclient/token.json (else ~/.config/...) so that later processes
 * find the login. Only the entry points brivetor calls are here.
 */
#include "stub_util.h"
#include <time.h>

#define LIME_SUCCESS 0
#define LIME_FILE_ACCESS_ERROR 1
#define LIME_INVALID_ID 3

typedef void (*message_callback)(const char *);
static message_callback error_callback;
static message_callback info_callback;

static void token_file(char *out, size_t size)
{
    user_folder(out, size, "XDG_CONFIG_HOME", ".config", "limewebclient/token.json");
}

static void random_token(char *out, size_t size)
{
    unsigned char bytes[24];
    FILE *f = fopen("/dev/urandom", "rb");
    if (!f || fread(bytes, 1, sizeof bytes, f) != sizeof bytes) {
        for (size_t i = 0; i < sizeof bytes; i++)
            bytes[i] = (unsigned char)rand();
    }
    if (f)
        fclose(f);
    out[0] = 0;
    for (size_t i = 0; i < sizeof bytes && 2 * i + 2 < size; i++)
        sprintf(out + 2 * i, "%02x", bytes[i]);
}

/* Writes a new token set for user; 0 on success. */
static int save_tokens(const char *user)
{
    char path[4096], access[64], refresh[64], stamp[32], json[8192];
    token_file(path, sizeof path);
    char folder[4096];
    snprintf(folder, sizeof folder, "%s", path);
    *strrchr(folder, '/') = 0;
    if (make_dirs(folder) != 0)
        return -1;
    random_token(access, sizeof access);
    random_token(refresh, sizeof refresh);
    time_t now = time(NULL);
    strftime(stamp, sizeof stamp, "%Y-%m-%dT%H:%M:%SZ", gmtime(&now));
    snprintf(json, sizeof json,
             "{\"user_name\":\"%s\",\"access_token\":\"%s\",\"refresh_token\":\"%s\",\"hostTimeUTC\":\"%s\"}",
             user, access, refresh, stamp);
    return write_text(path, json);
}

/* Issues new tokens for user and reports the outcome in error. */
static int issue_tokens(const char *user, char *error, int errorSize)
{
    if (save_tokens(user) != 0) {
        copy_out(error, errorSize, "Unable to store the sign-in tokens");
        return LIME_FILE_ACCESS_ERROR;
    }
    copy_out(error, errorSize, "");
    return LIME_SUCCESS;
}

/* The user name stored in the token file, or 0 when nobody is signed in. */
static int stored_user(char *user, size_t size)
{
    char path[4096];
    token_file(path, sizeof path);
    char *json = read_text(path);
    if (!json)
        return 0;
    char *start = strstr(json, "\"user_name\":\"");
    int found = 0;
    if (start) {
        start += strlen("\"user_name\":\"");
        char *end = strchr(start, '"');
        if (end && (size_t)(end - start) < size) {
            memcpy(user, start, (size_t)(end - start));
            user[end - start] = 0;
            found = 1;
        }
    }
    free(json);
    return found;
}

int LimeWeb_SetErrorCallback(message_callback callback)
{
    error_callback = callback;
    return LIME_SUCCESS;
}

int LimeWeb_SetInfoCallback(message_callback callback)
{
    info_callback = callback;
    return LIME_SUCCESS;
}

int LimeWeb_Initialize(const char *appName, const char *appVersion, const char *clientType, int staging)
{
    (void)appName; (void)appVersion; (void)clientType; (void)staging;
    return LIME_SUCCESS;
}

int LimeWeb_LoginV2(const char *user, const char *password, char *error, int errorSize)
{
    if (!user || !*user || !password || !*password || strchr(user, '"')) {
        copy_out(error, errorSize, "User name and password are required");
        return LIME_INVALID_ID;
    }
    return issue_tokens(user, error, errorSize);
}

int LimeWeb_GetToken(char *json, int size, char *error, int errorSize)
{
    char path[4096];
    token_file(path, sizeof path);
    char *text = read_text(path);
    if (!text) {
        copy_out(json, size, "");
        copy_out(error, errorSize, "Not signed in");
        return LIME_INVALID_ID;
    }
    copy_out(json, size, text);
    copy_out(error, errorSize, "");
    free(text);
    return LIME_SUCCESS;
}

int LimeWeb_RefreshAccessTokenV2(char *error, int errorSize)
{
    char user[1024];
    if (!stored_user(user, sizeof user)) {
        copy_out(error, errorSize, "Not signed in");
        return LIME_INVALID_ID;
    }
    return issue_tokens(user, error, errorSize);
}

int LimeWeb_LogoutV2(char *output, int size)
{
    char path[4096];
    token_file(path, sizeof path);
    if (unlink(path) != 0 && errno != ENOENT) {
        copy_out(output, size, "Unable to remove the sign-in tokens");
        return LIME_FILE_ACCESS_ERROR;
    }
    copy_out(output, size, "Signed out");
    return LIME_SUCCESS;
}
