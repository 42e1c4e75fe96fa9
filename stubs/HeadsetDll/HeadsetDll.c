/*
 * Stand-in for HeadsetDll.dll, the device library that drives the wireless headset and its USB
 * dongle. It is not the real library and holds no device code: it plays both devices from a
 * settings file so that the updater runs without them. The program loads it as libHeadsetDll.so.
 *
 * Settings: a key=value text file named by HEADSETDLL_CONF, else HeadsetDll.conf in the current
 * folder, read again on each call, so that editing it plugs a device in or out. See README.md.
 * Each device has 64 KiB of memory, set up at first use with its version at offset 0; a
 * different settings file stands for another pair of devices, with memory of their own.
 * bool is a 4-byte int; returned strings are malloc'd and freed by the caller.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define MEM_SIZE 65536

/* Status (Mac_Calvin_APIs.cs) */
#define STATUS_SUCCESS 0
#define STATUS_INVALID_HANDLE (-3)
#define STATUS_ARGUMENT_ERROR (-4)
#define STATUS_DEVICE_NOT_FOUND (-8)

/* MacCtxtState (Mac_Calvin_APIs.cs) */
#define LINK_INVALID 0
#define LINK_ACTIVE 1
#define LINK_PAIR 2
#define LINK_SEARCH 3

enum { DONGLE, HEADSET };
enum { ABSENT, NORMAL, BOOTLOADER };

struct device {
    int started;
    int open;
    int link;
    unsigned char mem[MEM_SIZE];
};

static struct device devices[2];
static char devices_conf[4096];
static char *fw_text[2];
static char **fw_lines[2];
static unsigned int fw_count[2];

static const char *conf_path(void)
{
    const char *path = getenv("HEADSETDLL_CONF");
    return path && *path ? path : "HeadsetDll.conf";
}

/* Copies the value of key into out; 0 when the settings or the key are missing. */
static int setting(const char *key, char *out, size_t size)
{
    char line[4096];
    size_t len = strlen(key);
    int found = 0;
    FILE *f = fopen(conf_path(), "r");
    if (!f)
        return 0;
    while (!found && fgets(line, sizeof line, f)) {
        if (strncmp(line, key, len) == 0 && line[len] == '=') {
            line[strcspn(line, "\r\n")] = 0;
            snprintf(out, size, "%s", line + len + 1);
            found = 1;
        }
    }
    fclose(f);
    return found;
}

static char *text(const char *key)
{
    char value[4096] = "";
    setting(key, value, sizeof value);
    return strdup(value);
}

static int mode(int which)
{
    char value[32] = "";
    setting(which == DONGLE ? "dongle" : "headset", value, sizeof value);
    return strcmp(value, "normal") == 0 ? NORMAL : strcmp(value, "bootloader") == 0 ? BOOTLOADER : ABSENT;
}

static unsigned long long join_id(const char *vid, const char *pid)
{
    char both[256];
    snprintf(both, sizeof both, "%s%s", vid, pid);
    return strtoull(both, NULL, 16);
}

/* The ID the device shows in its mode, 0 when it is absent. */
static unsigned long long shown_id(int which)
{
    static const char *keys[2][2][2] = {
        { { "dongle_vid", "dongle_pid" }, { "dongle_bl_vid", "dongle_bl_pid" } },
        { { "vid", "pid" }, { "headset_bl_vid", "headset_bl_pid" } },
    };
    char vid[128] = "", pid[128] = "";
    int m = mode(which);
    if (m == ABSENT)
        return 0;
    setting(keys[which][m - 1][0], vid, sizeof vid);
    setting(keys[which][m - 1][1], pid, sizeof pid);
    return join_id(vid, pid);
}

static struct device *device(int which)
{
    struct device *d = &devices[which];
    if (strcmp(devices_conf, conf_path()) != 0) {
        memset(devices, 0, sizeof devices);
        snprintf(devices_conf, sizeof devices_conf, "%s", conf_path());
    }
    if (!d->started) {
        char version[32] = "0";
        setting(which == DONGLE ? "dongle_version" : "headset_version", version, sizeof version);
        d->mem[0] = (unsigned char)strtoul(version, NULL, 10);
        d->link = which == DONGLE ? LINK_SEARCH : LINK_INVALID;
        d->started = 1;
    }
    return d;
}

/* The device behind an open handle (1 the dongle, 2 the headset); status says why there is none. */
static struct device *opened(int handle, int *status)
{
    struct device *d;
    if (handle < 1 || handle > 2 || !(d = device(handle - 1))->open) {
        *status = STATUS_INVALID_HANDLE;
        return NULL;
    }
    if (mode(handle - 1) == ABSENT) {
        *status = STATUS_DEVICE_NOT_FOUND;
        return NULL;
    }
    *status = STATUS_SUCCESS;
    return d;
}

/* The memory of an open device at addr, where size bytes fit; status says why there is none. */
static unsigned char *memory(int handle, unsigned int addr, unsigned short size, int *status)
{
    struct device *d = opened(handle, status);
    if (d && (unsigned long long)addr + size > MEM_SIZE)
        *status = STATUS_ARGUMENT_ERROR;
    return *status == STATUS_SUCCESS ? d->mem + addr : NULL;
}

/* Reads a firmware file, one byte a line as two hex digits, into the buffer of that device. */
static void load_fw(int which)
{
    char name[4096], path[8192];
    const char *conf = conf_path(), *slash = strrchr(conf, '/');
    FILE *f;
    long size;
    char *line;
    free(fw_text[which]);
    free(fw_lines[which]);
    fw_text[which] = NULL;
    fw_lines[which] = NULL;
    fw_count[which] = 0;
    if (!setting(which == DONGLE ? "dongle_fw" : "headset_fw", name, sizeof name))
        return;
    if (name[0] == '/' || !slash)
        snprintf(path, sizeof path, "%s", name);
    else
        snprintf(path, sizeof path, "%.*s/%s", (int)(slash - conf), conf, name);
    if (!(f = fopen(path, "rb")))
        return;
    fseek(f, 0, SEEK_END);
    size = ftell(f);
    rewind(f);
    fw_text[which] = calloc(size + 1, 1);
    fw_lines[which] = calloc(size + 1, sizeof(char *));
    size = (long)fread(fw_text[which], 1, size, f);
    fclose(f);
    for (line = strtok(fw_text[which], "\r\n"); line; line = strtok(NULL, "\r\n"))
        fw_lines[which][fw_count[which]++] = line;
}

char *GetDeviceVID(void) { return text("vid"); }
char *GetDevicePID(void) { return text("pid"); }
char *GetHeadsetBLVID(void) { return text("headset_bl_vid"); }
char *GetHeadsetBLPID(void) { return text("headset_bl_pid"); }
char *GetDongleVID(void) { return text("dongle_vid"); }
char *GetDonglePID(void) { return text("dongle_pid"); }
char *GetDongleBLVID(void) { return text("dongle_bl_vid"); }
char *GetDongleBLPID(void) { return text("dongle_bl_pid"); }
char *GetDeviceProductName(void) { return text("product"); }
char *GetDevName(void) { return text("name"); }
char *GetOldFWVer(void) { return text("old_fw"); }
char *GetNewFWVer(void) { return text("new_fw"); }
char *GetDeviceType(void) { return text("type"); }
char *GetFWType(void) { return text("fwtype"); }

int DllInitialize(void)
{
    FILE *f = fopen(conf_path(), "r");
    if (!f)
        return 0;
    fclose(f);
    return 1;
}

int DevExist(const char *vid, const char *pid)
{
    unsigned long long id = join_id(vid, pid);
    return id != 0 && (id == shown_id(DONGLE) || id == shown_id(HEADSET));
}

int OpenDev(unsigned long long id)
{
    int which;
    for (which = DONGLE; which <= HEADSET; which++) {
        if (id != 0 && id == shown_id(which)) {
            device(which)->open = 1;
            return which + 1;
        }
    }
    return 0;
}

int CloseDevHandle(int handle)
{
    if (handle < 1 || handle > 2 || !device(handle - 1)->open)
        return STATUS_INVALID_HANDLE;
    device(handle - 1)->open = 0;
    return STATUS_SUCCESS;
}

unsigned char GetFWVER(int handle)
{
    int status;
    struct device *d = opened(handle, &status);
    return d ? d->mem[0] : 0xFF;
}

unsigned int GetFWLines(int headset)
{
    load_fw(headset ? HEADSET : DONGLE);
    return fw_count[headset ? HEADSET : DONGLE];
}

char *GetFWLine(int headset, unsigned int linenum)
{
    int which = headset ? HEADSET : DONGLE;
    if (!fw_lines[which])
        load_fw(which);
    return strdup(linenum < fw_count[which] ? fw_lines[which][linenum] : "");
}

int WRSerialMEM(int handle, unsigned short ramaddr, unsigned short internalmem, unsigned int eeprmaddr, unsigned short size, const unsigned char *data)
{
    int status;
    unsigned char *mem = memory(handle, eeprmaddr, size, &status);
    if (mem)
        memcpy(mem, data, size);
    return status;
}

int RDSerialMEM(int handle, unsigned short ramaddr, unsigned short internalmem, unsigned int eeprmaddr, unsigned short size, unsigned char *data)
{
    int status;
    unsigned char *mem = memory(handle, eeprmaddr, size, &status);
    if (mem)
        memcpy(data, mem, size);
    return status;
}

/* Restarts the device: its link starts again, its memory stays. */
int ResetDev(int handle)
{
    int status;
    struct device *d = opened(handle, &status);
    if (!d)
        return 0;
    d->link = d == &devices[DONGLE] ? LINK_SEARCH : LINK_INVALID;
    return 1;
}

int GetLinkStatus(int handle, int headset, unsigned char *linkstatus)
{
    int status;
    struct device *d = opened(handle, &status);
    if (d)
        *linkstatus = (unsigned char)d->link;
    return status;
}

int SendPairCmd(int handle)
{
    int status;
    struct device *d = opened(handle, &status);
    if (!d)
        return status;
    d->link = LINK_PAIR;
    if (devices[DONGLE].link == LINK_PAIR && devices[HEADSET].link == LINK_PAIR)
        devices[DONGLE].link = devices[HEADSET].link = LINK_ACTIVE;
    return STATUS_SUCCESS;
}

int SendCancelPairCmd(int handle)
{
    int status;
    struct device *d = opened(handle, &status);
    if (d && d->link == LINK_PAIR)
        d->link = LINK_SEARCH;
    return status;
}

int POWERNCMD(int handle, int on)
{
    int status;
    struct device *d = opened(handle, &status);
    if (d)
        d->link = on ? LINK_SEARCH : LINK_INVALID;
    return status;
}
