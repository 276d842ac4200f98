/*
 * Stand-in for the device's native library core.dll and for the USB device behind it, neither of
 * which can be had here. It holds the functions that src/Service/Core.cs imports. The device keeps
 * a table of settings and a log of the commands it was sent. The test build compiles it with gcc
 * into libcore.so beside ServiceApp.exe, where Mono resolves DllImport("core.dll") to it.
 */
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef void (*TextCallback)(const char *text);
typedef void (*PercentCallback)(int percent);
typedef void (*FileCallback)(int percent, const char *filepath);

#define MAX_SETTINGS 128
#define MAX_KEY 64
#define MAX_VALUE 512
#define CONNECTION_HID 1

struct Setting
{
    char key[MAX_KEY];
    char value[MAX_VALUE];
};

/* The admin password for tries is 1234; the device keeps only its MD5. */
static struct Setting mSettings[MAX_SETTINGS] =
{
    { "md5-password", "81dc9bdb52d04dc20036dbd8313ed055" },
    { "base-ver", "2.0.0.1" }, { "base-sernum", "SN000001" }, { "mac", "02:00:00:00:00:01" },
    { "bt-name", "Meeting Room" }, { "bt-mac", "02:00:00:00:00:02" }, { "bt-connected", "0" },
    { "bt-status", "Enabled" }, { "status bt", "idle" }, { "usb-aud-rx-status", "0" },
    { "usb-aud-tx-status", "0" }, { "camera-upgrade-status", "Current" }, { "camera-status", "ok" },
    { "camera-stream", "closed" }, { "camera-door", "open" }, { "ip", "127.0.0.1" },
    { "systemname", "Meeting Room" }, { "enable-btn-camera", "1" }, { "enable-btn-audio", "1" },
    { "enable-btn-volume", "1" }, { "enable-btn-bluetooth", "1" }, { "enable-led-call", "1" },
    { "power-saving-mode", "0" }, { "power-saving-time", "30" }, { "eq", "1" },
    { "high-pass-filter", "0" }, { "analog-audio-in-mode", "0" }, { "analog-audio-in-gain", "5" },
    { "wireless-omni-mic", "0" }, { "wireless-direct-mic", "0" }, { "wireless-lapel-mic", "0" },
    { "bt-enable", "1" }, { "bt-pin", "0000" }, { "bt-pair-timeout", "5" }, { "nfc-enable", "1" },
    { "bt-call-autojoin", "0" }, { "bt-auto-unpair-on-disconnect", "0" }, { "bt-paired", "0" },
    { "bt-paired-list", "" }, { "camera-flicker", "1" }, { "camera-pan", "0" }, { "camera-tilt", "0" },
    { "camera-zoom", "1" }, { "camera-brightness", "5" }, { "camera-contrast", "5" },
    { "camera-saturation", "5" }, { "camera-sharpness", "5" }, { "camera-hue", "0" },
    { "camera-gamma", "5" }, { "camera-backlight", "0" }, { "dhcp", "0" }, { "subnet", "255.0.0.0" },
    { "gateway", "127.0.0.1" }, { "dns1", "127.0.0.1" }, { "dns2", "127.0.0.1" }
};

static pthread_mutex_t mLock = PTHREAD_MUTEX_INITIALIZER;
static int mConnected;
static TextCallback mDebugCallback;
static PercentCallback mEventCallback;
static TextCallback mNotifCallback;
static char *mLog;
static size_t mLogLength;

static struct Setting *findSetting(const char *key)
{
    for (int i = 0; i < MAX_SETTINGS; i++)
    {
        if (mSettings[i].key[0] != '\0' && strcmp(mSettings[i].key, key) == 0)
        {
            return &mSettings[i];
        }
    }
    return NULL;
}

static int storeSetting(const char *key, const char *value, size_t valueLength)
{
    struct Setting *s = findSetting(key);
    for (int i = 0; s == NULL && i < MAX_SETTINGS; i++)
    {
        if (mSettings[i].key[0] == '\0')
        {
            s = &mSettings[i];
            snprintf(s->key, MAX_KEY, "%s", key);
        }
    }
    if (s == NULL)
    {
        return 1;
    }
    snprintf(s->value, MAX_VALUE, "%.*s", (int)valueLength, value);
    return 0;
}

static void addToLog(const char *line)
{
    size_t length = strlen(line);
    char *grown = realloc(mLog, mLogLength + length + 2);
    if (grown == NULL)
    {
        return;
    }
    mLog = grown;
    memcpy(mLog + mLogLength, line, length);
    mLogLength += length;
    mLog[mLogLength++] = '\n';
    mLog[mLogLength] = '\0';
}

int devAttach(int mode, TextCallback debugCb, PercentCallback eventCb)
{
    pthread_mutex_lock(&mLock);
    mDebugCallback = debugCb;
    mEventCallback = eventCb;
    mConnected = 1;
    pthread_mutex_unlock(&mLock);
    return CONNECTION_HID;
}

void devDetach(void)
{
    pthread_mutex_lock(&mLock);
    mConnected = 0;
    pthread_mutex_unlock(&mLock);
}

int isConnected(void)
{
    return mConnected;
}

int notifCtrl(int mode, TextCallback notifCb)
{
    mNotifCallback = notifCb;
    return 0;
}

/* "get <key>" answers "get <key> <value>"; "set <key> <value>" stores the value, without the double
 * quotes that wrap a value with spaces. Every other command is accepted. */
int coreCliCmd(const char *cmd, char *rsp, int len)
{
    int rc = 0;
    pthread_mutex_lock(&mLock);
    if (!mConnected)
    {
        pthread_mutex_unlock(&mLock);
        return -1;
    }
    addToLog(cmd);
    if (len > 0)
    {
        rsp[0] = '\0';
    }
    if (strncmp(cmd, "get ", 4) == 0)
    {
        struct Setting *s = findSetting(cmd + 4);
        if (s == NULL)
        {
            rc = 1;
        }
        else if (len > 0)
        {
            snprintf(rsp, (size_t)len, "get %s %s", s->key, s->value);
        }
    }
    else if (strncmp(cmd, "set ", 4) == 0 && strchr(cmd + 4, ' ') != NULL)
    {
        const char *space = strchr(cmd + 4, ' ');
        char key[MAX_KEY];
        snprintf(key, sizeof key, "%.*s", (int)(space - cmd - 4), cmd + 4);
        const char *value = space + 1;
        size_t valueLength = strlen(value);
        if (valueLength >= 2 && value[0] == '"' && value[valueLength - 1] == '"')
        {
            value++;
            valueLength -= 2;
        }
        rc = storeSetting(key, value, valueLength);
    }
    pthread_mutex_unlock(&mLock);
    return rc;
}

/* A detached device reads and writes no file. */
static FILE *openOnDevice(const char *path, const char *mode)
{
    return mConnected ? fopen(path, mode) : NULL;
}

int updateFirmware(const char *bundle, PercentCallback updateFwCb)
{
    FILE *f = openOnDevice(bundle, "rb");
    if (f == NULL)
    {
        return 1;
    }
    fseek(f, 0, SEEK_END);
    long size = ftell(f);
    rewind(f);
    char buffer[4096];
    long done = 0;
    int reported = -1;
    size_t n;
    while ((n = fread(buffer, 1, sizeof buffer, f)) > 0)
    {
        done += (long)n;
        int percent = (int)(done * 100 / size);
        if (percent != reported)
        {
            updateFwCb(percent);
            reported = percent;
        }
    }
    fclose(f);
    if (reported != 100)
    {
        updateFwCb(100);
    }
    pthread_mutex_lock(&mLock);
    addToLog("firmware updated");
    pthread_mutex_unlock(&mLock);
    return 0;
}

static FILE *openInFolder(const char *folder, const char *name, char *path, size_t pathSize)
{
    snprintf(path, pathSize, "%s/%s", folder, name);
    return openOnDevice(path, "w");
}

int downloadLogs(const char *filepath, PercentCallback downloadLogsCb)
{
    char path[4096];
    FILE *f = openInFolder(filepath, "device.log", path, sizeof path);
    if (f == NULL)
    {
        return 1;
    }
    downloadLogsCb(0);
    pthread_mutex_lock(&mLock);
    if (mLog != NULL)
    {
        fputs(mLog, f);
    }
    pthread_mutex_unlock(&mLock);
    fclose(f);
    downloadLogsCb(100);
    return 0;
}

/* config.xml holds one line per setting: <setting key="KEY">VALUE</setting>, the value escaped. */
int exportConfig(const char *config, FileCallback exportConfigCb)
{
    char path[4096];
    FILE *f = openInFolder(config, "config.xml", path, sizeof path);
    if (f == NULL)
    {
        return 1;
    }
    exportConfigCb(0, path);
    fputs("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<config>\n", f);
    pthread_mutex_lock(&mLock);
    for (int i = 0; i < MAX_SETTINGS; i++)
    {
        if (mSettings[i].key[0] == '\0')
        {
            continue;
        }
        fprintf(f, "  <setting key=\"%s\">", mSettings[i].key);
        for (const char *c = mSettings[i].value; *c != '\0'; c++)
        {
            switch (*c)
            {
                case '&': fputs("&amp;", f); break;
                case '<': fputs("&lt;", f); break;
                case '>': fputs("&gt;", f); break;
                case '"': fputs("&quot;", f); break;
                default: fputc(*c, f); break;
            }
        }
        fputs("</setting>\n", f);
    }
    pthread_mutex_unlock(&mLock);
    fputs("</config>\n", f);
    fclose(f);
    exportConfigCb(100, path);
    return 0;
}

int importConfig(const char *filepath, FileCallback importConfigCb)
{
    FILE *f = openOnDevice(filepath, "r");
    if (f == NULL)
    {
        return 1;
    }
    importConfigCb(0, filepath);
    static const char *entities[][2] = { { "&amp;", "&" }, { "&lt;", "<" }, { "&gt;", ">" }, { "&quot;", "\"" } };
    char line[MAX_KEY + 3 * MAX_VALUE];
    pthread_mutex_lock(&mLock);
    while (fgets(line, sizeof line, f) != NULL)
    {
        char *key = strstr(line, "<setting key=\"");
        char *keyEnd = key == NULL ? NULL : strstr(key, "\">");
        char *valueEnd = keyEnd == NULL ? NULL : strstr(keyEnd, "</setting>");
        if (valueEnd == NULL)
        {
            continue;
        }
        key += strlen("<setting key=\"");
        *keyEnd = '\0';
        char value[MAX_VALUE];
        size_t length = 0;
        for (char *c = keyEnd + 2; c < valueEnd && length < MAX_VALUE - 1; c++)
        {
            for (size_t e = 0; *c == '&' && e < 4; e++)
            {
                size_t entityLength = strlen(entities[e][0]);
                if (strncmp(c, entities[e][0], entityLength) == 0)
                {
                    c += entityLength - 1;
                    *c = entities[e][1][0];
                    break;
                }
            }
            value[length++] = *c;
        }
        storeSetting(key, value, length);
    }
    pthread_mutex_unlock(&mLock);
    fclose(f);
    importConfigCb(100, filepath);
    return 0;
}
