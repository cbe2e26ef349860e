/*
 * Stand-in for the USB card reader's native SDK (HCUsbSDK), for machines without the reader.
 * It is not the maker's library: it implements only the calls that UsbBadgeReader makes, with the
 * project's struct layouts, and takes its readers and cards from plain files in the folder that
 * the environment variable USBSDK_STUB_DIR names (the current folder when unset):
 *   devices  one attached reader a line, "name;serial;user;password"; the line's position, from 0,
 *            is its index. Deleting a line unplugs that reader; putting it back plugs it in again.
 *   cards    one card a line, its serial bytes in hex (00BC614E). Each card command returns the
 *            next line not yet returned, waiting up to byWait seconds for one to be appended.
 * Build: gcc -shared -fPIC -o stubs/libHCUsbSDK.so stubs/HCUsbSDK.c -lpthread
 */
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef int BOOL;
typedef unsigned int DWORD;
typedef int LONG;
typedef unsigned char BYTE;

#define ERROR_NO_DEVICE 3
#define ERROR_NOT_SUPPORTED 23
#define ERROR_NO_CARD 262
#define ERROR_USER_OR_PASSWORD 266
#define READ_CARD_COMMAND 1004
#define MAX_SESSIONS 16

typedef struct {
    DWORD dwSize, dwIndex, dwVID, dwPID;
    BYTE szManufacturer[32], szDeviceName[32], szSerialNumber[48];
    BYTE byHaveAudio, iColorType;
    BYTE szDevicePath[260];
    BYTE byDeviceType;
    DWORD dwBCD;
    BYTE byRes[249];
} USB_DEVICE_INFO;

typedef struct {
    DWORD dwSize, dwTimeout, dwDevIndex, dwVID, dwPID;
    BYTE szUserName[32], szPassword[16], szSerialNumber[48];
    BYTE byLoginMode;
    BYTE byRes2[3];
    DWORD dwFd;
    BYTE byRes[248];
} USB_USER_LOGIN_INFO;

typedef struct {
    DWORD dwSize;
    BYTE szDeviceName[32], szSerialNumber[48];
    DWORD dwSoftwareVersion;
    unsigned short wYear;
    BYTE byMonth, byDay, byRetryLoginTimes;
    BYTE byRes1[3];
    BYTE bySurplusLockTime;
    BYTE byRes[256];
} USB_DEVICE_REG_RES;

typedef struct {
    void *lpCondBuffer;
    DWORD dwCondBufferSize;
    void *lpInBuffer;
    DWORD dwInBufferSize;
    BYTE byRes[48];
} USB_CONFIG_INPUT_INFO;

typedef struct {
    void *lpOutBuffer;
    DWORD dwOutBufferSize;
    BYTE byRes[56];
} USB_CONFIG_OUTPUT_INFO;

typedef struct {
    DWORD dwSize;
    BYTE byWait;
    BYTE byRes[27];
} USB_WAIT_SECOND;

typedef struct {
    DWORD dwSize;
    BYTE byCardType, bySerialLen;
    BYTE bySerial[10];
    BYTE bySelectVerifyLen;
    BYTE bySelectVerify[3];
    BYTE byRes[12];
} USB_ACTIVATE_CARD_RES;

typedef struct {
    char name[32], serial[48], user[32], password[16];
} reader;

static __thread DWORD last_error;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static char sessions[MAX_SESSIONS][48]; /* serial of each logged-in reader; empty when free */
static char cards_path[4096];
static long cards_taken;

static BOOL fail(DWORD error)
{
    last_error = error;
    return 0;
}

static FILE *open_file(const char *name, char *path, size_t size)
{
    const char *dir = getenv("USBSDK_STUB_DIR");
    snprintf(path, size, "%s/%s", dir && *dir ? dir : ".", name);
    return fopen(path, "r");
}

/* Reads the devices file into list (up to max entries); returns how many readers it holds. */
static int load_readers(reader *list, int max)
{
    char path[4096], line[256];
    int count = 0;
    FILE *file = open_file("devices", path, sizeof path);
    if (!file)
        return 0;
    while (fgets(line, sizeof line, file)) {
        line[strcspn(line, "\r\n")] = 0;
        if (!*line)
            continue;
        if (count < max) {
            reader *r = &list[count];
            char *fields[4] = { 0 }, *rest = line;
            for (int i = 0; i < 4; i++)
                fields[i] = strsep(&rest, ";");
            memset(r, 0, sizeof *r);
            snprintf(r->name, sizeof r->name, "%s", fields[0] ? fields[0] : "");
            snprintf(r->serial, sizeof r->serial, "%s", fields[1] ? fields[1] : "");
            snprintf(r->user, sizeof r->user, "%s", fields[2] ? fields[2] : "");
            snprintf(r->password, sizeof r->password, "%s", fields[3] ? fields[3] : "");
        }
        count++;
    }
    fclose(file);
    return count;
}

static int attached(const char *serial)
{
    reader list[64];
    int count = load_readers(list, 64);
    for (int i = 0; i < count && i < 64; i++)
        if (strcmp(list[i].serial, serial) == 0)
            return 1;
    return 0;
}

/* Takes the next card line not yet returned; returns its length in bytes, or -1 when none. */
static int take_card(BYTE *serial)
{
    char path[4096], line[128];
    long seen = 0;
    int length = -1;
    FILE *file = open_file("cards", path, sizeof path);
    if (strcmp(path, cards_path) != 0) {
        snprintf(cards_path, sizeof cards_path, "%s", path);
        cards_taken = 0;
    }
    if (!file)
        return -1;
    while (fgets(line, sizeof line, file)) {
        line[strcspn(line, "\r\n")] = 0;
        if (!*line || seen++ < cards_taken)
            continue;
        size_t digits = strlen(line);
        length = 0;
        for (size_t i = 0; i < digits && length < 10;) {
            size_t take = i == 0 && digits % 2 ? 1 : 2;
            char pair[3] = { 0 };
            memcpy(pair, line + i, take);
            serial[length++] = (BYTE)strtoul(pair, NULL, 16);
            i += take;
        }
        cards_taken++;
        break;
    }
    fclose(file);
    return length;
}

BOOL USB_Init(void)
{
    return 1;
}

BOOL USB_Cleanup(void)
{
    return 1;
}

DWORD USB_GetLastError(void)
{
    return last_error;
}

DWORD USB_GetDeviceCount(void)
{
    reader list[1];
    return (DWORD)load_readers(list, 0);
}

BOOL USB_EnumDevices(DWORD count, USB_DEVICE_INFO *list)
{
    reader readers[64];
    int found = load_readers(readers, 64);
    for (int i = 0; i < (int)count && i < found && i < 64; i++) {
        USB_DEVICE_INFO *device = &list[i];
        memset(device, 0, sizeof *device);
        device->dwSize = sizeof *device;
        device->dwIndex = i;
        device->dwVID = 0x1000 + i;
        device->dwPID = 0x2000 + i;
        snprintf((char *)device->szManufacturer, sizeof device->szManufacturer, "stub");
        snprintf((char *)device->szDeviceName, sizeof device->szDeviceName, "%s", readers[i].name);
        snprintf((char *)device->szSerialNumber, sizeof device->szSerialNumber, "%s", readers[i].serial);
        snprintf((char *)device->szDevicePath, sizeof device->szDevicePath, "usb-stub-%d", i);
    }
    return 1;
}

LONG USB_Login(USB_USER_LOGIN_INFO *login, USB_DEVICE_REG_RES *result)
{
    reader list[64];
    int count = load_readers(list, 64);
    int index = (int)login->dwDevIndex;
    if (index >= count || index >= 64) {
        fail(ERROR_NO_DEVICE);
        return -1;
    }
    reader *r = &list[index];
    if (strcmp(r->user, (char *)login->szUserName) != 0 || strcmp(r->password, (char *)login->szPassword) != 0) {
        fail(ERROR_USER_OR_PASSWORD);
        return -1;
    }

    pthread_mutex_lock(&lock);
    LONG user_id = -1;
    for (int i = 0; i < MAX_SESSIONS && user_id < 0; i++)
        if (!sessions[i][0]) {
            snprintf(sessions[i], sizeof sessions[i], "%s", r->serial);
            user_id = i;
        }
    pthread_mutex_unlock(&lock);
    if (user_id < 0) {
        fail(ERROR_NOT_SUPPORTED);
        return -1;
    }

    snprintf((char *)result->szDeviceName, sizeof result->szDeviceName, "%s", r->name);
    snprintf((char *)result->szSerialNumber, sizeof result->szSerialNumber, "%s", r->serial);
    return user_id;
}

BOOL USB_Logout(LONG user_id)
{
    if (user_id < 0 || user_id >= MAX_SESSIONS)
        return fail(ERROR_NO_DEVICE);
    pthread_mutex_lock(&lock);
    sessions[user_id][0] = 0;
    pthread_mutex_unlock(&lock);
    return 1;
}

/* Only the card command: in.lpInBuffer is a USB_WAIT_SECOND, out.lpOutBuffer a USB_ACTIVATE_CARD_RES. */
BOOL USB_GetDeviceConfig(LONG user_id, DWORD command, USB_CONFIG_INPUT_INFO *in, USB_CONFIG_OUTPUT_INFO *out)
{
    if (command != READ_CARD_COMMAND)
        return fail(ERROR_NOT_SUPPORTED);
    const USB_WAIT_SECOND *wait = in->lpInBuffer;
    USB_ACTIVATE_CARD_RES *card = out->lpOutBuffer;
    for (int tries = wait->byWait * 10; ; tries--) {
        char serial[48] = { 0 };
        pthread_mutex_lock(&lock);
        if (user_id >= 0 && user_id < MAX_SESSIONS)
            snprintf(serial, sizeof serial, "%s", sessions[user_id]);
        if (!serial[0] || !attached(serial)) {
            pthread_mutex_unlock(&lock);
            return fail(ERROR_NO_DEVICE);
        }
        BYTE bytes[10];
        int length = take_card(bytes);
        pthread_mutex_unlock(&lock);
        if (length >= 0) {
            memset(card, 0, sizeof *card);
            card->dwSize = sizeof *card;
            card->bySerialLen = (BYTE)length;
            memcpy(card->bySerial, bytes, (size_t)length);
            return 1;
        }
        if (tries <= 0)
            return fail(ERROR_NO_CARD);
        usleep(100000);
    }
}
