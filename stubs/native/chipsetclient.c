/*
 * Stand-in for the vendor's chipset catalog client (.\Lib\ChipsetClient.dll). It keeps the chipset
 * entitlement catalog that the service downloads in
 * $XDG_DATA_HOME/ChipsetClient/chipset_catalog.json (else ~/.local/share/...). Only the entry
 * points brivetor calls are here.
 */
#include "stub_util.h"

#define LIME_SUCCESS 0
#define LIME_FILE_ACCESS_ERROR 1
#define LIME_PARSING_ERROR 8

typedef void (*message_callback)(const char *);
static message_callback error_callback, warning_callback, info_callback;
static char folder[4096];

int ChipsetClient_SetErrorCallback(message_callback callback) { error_callback = callback; return LIME_SUCCESS; }
int ChipsetClient_SetWarningCallback(message_callback callback) { warning_callback = callback; return LIME_SUCCESS; }
int ChipsetClient_SetInfoCallback(message_callback callback) { info_callback = callback; return LIME_SUCCESS; }

int ChipsetClient_Initialize(void)
{
    user_folder(folder, sizeof folder, "XDG_DATA_HOME", ".local/share", "ChipsetClient");
    return make_dirs(folder) == 0 ? LIME_SUCCESS : LIME_FILE_ACCESS_ERROR;
}

int ChipsetClient_chipsetEntitlementResponse(const char *json)
{
    if (!*folder)
        return LIME_FILE_ACCESS_ERROR;
    if (!json || !strstr(json, "\"chipList\""))
        return LIME_PARSING_ERROR;
    char path[8192];
    snprintf(path, sizeof path, "%s/chipset_catalog.json", folder);
    return write_text(path, json) == 0 ? LIME_SUCCESS : LIME_FILE_ACCESS_ERROR;
}
