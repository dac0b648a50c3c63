/*
 * Stand-in for the Windows HID stack and the USB devices behind it: a KNX USB interface and a USB
 * infrared learner, hardware these machines lack. It serves, under Mono, exactly the setupapi.dll,
 * hid.dll and kernel32.dll calls the library's Hid class makes (KnxCommunication.dll.config maps
 * those DLLs here), with the same arguments and structures; like Windows, the SetupAPI calls refuse a
 * structure whose size field is not the structure's size in this process.
 *
 * Environment, read when it is needed:
 *   HIDSTUB_DEVICES  present devices as VID:PID in hex, comma separated (default 0E77:0104,1FC9:0003)
 *   HIDSTUB_EMI      EMI type a KNX interface reports: 01 EMI1, 02 EMI2, 04 cEMI (default 04)
 *   HIDSTUB_ADDRESS  individual address of the KNX device behind the interface (default 1.1.1)
 *   HIDSTUB_IRCODE   hex text of the code the IR learner holds
 *   HIDSTUB_LOG      file that gets one line per recorded memory write ("write AAAA DATA") or restart
 *
 * A device answers only what it is: the IR learners 1FC9:0003 and 0471:0666 answer IR reports
 * (01 F2 ...), every other device answers KNX USB reports (01 13 ...) as a KNX USB interface with one
 * device behind it.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define REPORT_LENGTH 64
#define QUEUE_LENGTH 32
#define INVALID_HANDLE ((void *)(intptr_t)-1)

typedef struct { uint32_t data1; uint16_t data2, data3; uint8_t data4[8]; } GUID;

/* as Windows declares them */
typedef struct { int32_t cbSize; GUID interfaceClassGuid; int32_t flags; uintptr_t reserved; } SP_DEVICE_INTERFACE_DATA;
typedef struct { int32_t cbSize; GUID classGuid; int32_t devInst; uintptr_t reserved; } SP_DEVINFO_DATA;
typedef struct { int32_t size; uint16_t vendorID, productID, versionNumber; } HIDD_ATTRIBUTES;
typedef struct {
    uint16_t usage, usagePage, inputReportByteLength, outputReportByteLength, featureReportByteLength;
    uint16_t reserved[17], numberOf[10];
} HIDP_CAPS;

typedef struct { int count; uint16_t vid[16], pid[16]; } device_set;

typedef struct {
    uint16_t vid, pid;
    int closed;
    uint8_t queue[QUEUE_LENGTH][REPORT_LENGTH];
    int head, count;
    int irPosition;
    pthread_mutex_t lock;
    pthread_cond_t ready;
} device;

static const GUID hidGuid = { 0x4D1E55B2, 0xF16F, 0x11CF, { 0x88, 0xCB, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30 } };

void HidD_GetHidGuid(GUID *guid) { *guid = hidGuid; }

void *SetupDiGetClassDevsW(const GUID *guid, const uint16_t *enumerator, void *parent, uint32_t flags)
{
    const char *list = getenv("HIDSTUB_DEVICES");
    device_set *set = calloc(1, sizeof(device_set));
    unsigned vid, pid;
    int used;
    if (list == NULL)
        list = "0E77:0104,1FC9:0003";
    while (set->count < 16 && sscanf(list, "%x:%x%n", &vid, &pid, &used) == 2) {
        set->vid[set->count] = vid;
        set->pid[set->count++] = pid;
        list += used;
        if (*list != ',')
            break;
        list++;
    }
    return set;
}

int SetupDiEnumDeviceInterfaces(void *set, void *info, const GUID *guid, uint32_t index, SP_DEVICE_INTERFACE_DATA *data)
{
    if (data->cbSize != sizeof *data || (int)index >= ((device_set *)set)->count)
        return 0;
    data->interfaceClassGuid = *guid;
    data->flags = 1;
    data->reserved = index;
    return 1;
}

/* The detail data is a 4-byte size followed by the UTF-16 path. */
int SetupDiGetDeviceInterfaceDetailW(void *set, SP_DEVICE_INTERFACE_DATA *data, void *detail, uint32_t size, uint32_t *required, SP_DEVINFO_DATA *info)
{
    device_set *devices = set;
    char path[64];
    int i, length = snprintf(path, sizeof path, "\\\\?\\hid#vid_%04x&pid_%04x#%d",
                             devices->vid[data->reserved], devices->pid[data->reserved], (int)data->reserved);
    *required = 4 + (length + 1) * 2;
    if (detail == NULL || size < *required || (info != NULL && info->cbSize != sizeof *info))
        return 0;
    for (i = 0; i <= length; i++)
        ((uint16_t *)((uint8_t *)detail + 4))[i] = (uint8_t)path[i];
    return 1;
}

int SetupDiDestroyDeviceInfoList(void *set)
{
    free(set);
    return 1;
}

void *CreateFileW(const uint16_t *name, uint32_t access, uint32_t share, void *security, uint32_t disposition, uint32_t flags, void *templateFile)
{
    char path[64];
    unsigned vid, pid;
    int i;
    device *d;
    for (i = 0; i < 63 && name[i]; i++)
        path[i] = (char)name[i];
    path[i] = 0;
    if (sscanf(path, "\\\\?\\hid#vid_%x&pid_%x", &vid, &pid) != 2)
        return INVALID_HANDLE;
    d = calloc(1, sizeof(device));
    d->vid = vid;
    d->pid = pid;
    pthread_mutex_init(&d->lock, NULL);
    pthread_cond_init(&d->ready, NULL);
    return d;
}

int HidD_GetAttributes(void *handle, HIDD_ATTRIBUTES *attributes)
{
    device *d = handle;
    attributes->vendorID = d->vid;
    attributes->productID = d->pid;
    attributes->versionNumber = 1;
    return 1;
}

int HidD_GetPreparsedData(void *handle, void **preparsed)
{
    *preparsed = handle;
    return 1;
}

int HidD_FreePreparsedData(void *preparsed) { return 1; }

int HidP_GetCaps(void *preparsed, HIDP_CAPS *caps)
{
    memset(caps, 0, sizeof *caps);
    caps->inputReportByteLength = REPORT_LENGTH;
    caps->outputReportByteLength = REPORT_LENGTH;
    return 0x00110000; /* HIDP_STATUS_SUCCESS */
}

/* Blocks until the device has a report; fails once the handle is closed. */
int ReadFile(void *handle, uint8_t *buffer, uint32_t length, uint32_t *read, void *overlapped)
{
    device *d = handle;
    int ok = 0;
    pthread_mutex_lock(&d->lock);
    while (!d->closed && d->count == 0)
        pthread_cond_wait(&d->ready, &d->lock);
    if (!d->closed) {
        *read = length < REPORT_LENGTH ? length : REPORT_LENGTH;
        memcpy(buffer, d->queue[d->head], *read);
        d->head = (d->head + 1) % QUEUE_LENGTH;
        d->count--;
        ok = 1;
    }
    pthread_mutex_unlock(&d->lock);
    return ok;
}

int CloseHandle(void *handle)
{
    device *d = handle;
    pthread_mutex_lock(&d->lock);
    d->closed = 1;
    pthread_cond_broadcast(&d->ready);
    pthread_mutex_unlock(&d->lock);
    return 1;
}

/* Queues an input report; the caller holds the lock. */
static void answer(device *d, const uint8_t *report, int length)
{
    uint8_t *slot;
    if (d->count == QUEUE_LENGTH)
        return;
    slot = d->queue[(d->head + d->count++) % QUEUE_LENGTH];
    memset(slot, 0, REPORT_LENGTH);
    memcpy(slot, report, length);
    pthread_cond_broadcast(&d->ready);
}

static void record(const char *line)
{
    const char *name = getenv("HIDSTUB_LOG");
    FILE *log = name ? fopen(name, "a") : NULL;
    if (log) {
        fprintf(log, "%s\n", line);
        fclose(log);
    }
}

static int environmentNumber(const char *name, int fallback)
{
    const char *value = getenv(name);
    return value ? (int)strtol(value, NULL, 16) : fallback;
}

static int individualAddress(void)
{
    const char *value = getenv("HIDSTUB_ADDRESS");
    unsigned area = 1, line = 1, member = 1;
    if (value)
        sscanf(value, "%u.%u.%u", &area, &line, &member);
    return area << 12 | line << 8 | member;
}

/* A tunnel report: cEMI (EMI id 3) or EMI1/EMI2 from byte 11, L_Data.req only. */
static void knxTunnel(device *d, const uint8_t *r)
{
    int emi = r[8], cemi = emi == 3;
    int src = cemi ? 15 : 13, tpci = cemi ? 20 : 18;
    int address = individualAddress();
    int apci, count, i;
    char line[128];
    if (r[11] != 0x11 || (r[src + 2] << 8 | r[src + 3]) != address || (r[tpci] & 0xC0) != 0x40)
        return;
    apci = (r[tpci] & 0x03) << 2 | r[tpci + 1] >> 6;
    if (apci == 10) {
        uint8_t ack[REPORT_LENGTH];
        int n = 0, bodyLength = cemi ? 10 : 8;
        count = r[tpci + 1] & 0x3F;
        n = sprintf(line, "write %02X%02X ", r[tpci + 2], r[tpci + 3]);
        for (i = 0; i < count && tpci + 4 + i < REPORT_LENGTH; i++)
            n += sprintf(line + n, "%02X", r[tpci + 4 + i]);
        record(line);

        /* L_Data.ind with T_ACK from the device to the sender, in the sender's format */
        n = 0;
        ack[n++] = 0x01; ack[n++] = 0x13; ack[n++] = 8 + bodyLength;
        ack[n++] = 0x00; ack[n++] = 0x08; ack[n++] = 0x00; ack[n++] = bodyLength;
        ack[n++] = 0x01; ack[n++] = emi; ack[n++] = 0x00; ack[n++] = 0x00;
        ack[n++] = cemi ? 0x29 : emi == 1 ? 0x49 : 0x29;
        if (cemi) {
            ack[n++] = 0x00; ack[n++] = 0xB0; ack[n++] = 0x60;
        } else {
            ack[n++] = 0xB0;
        }
        ack[n++] = address >> 8; ack[n++] = address;
        ack[n++] = r[src]; ack[n++] = r[src + 1];
        ack[n++] = cemi ? 0x00 : 0x60;
        ack[n++] = 0xC2 | (r[tpci] & 0x3C);
        answer(d, ack, n);
    } else if (apci == 14) {
        record("restart");
    }
}

static void irRequest(device *d, const uint8_t *r)
{
    const char *text = getenv("HIDSTUB_IRCODE");
    uint8_t code[1024], reply[REPORT_LENGTH] = { 0x01, 0x84 };
    int length = 0, i;
    unsigned byte;
    while (text && length < (int)sizeof code && sscanf(text + length * 2, "%2x", &byte) == 1)
        code[length++] = byte;
    if (r[2] == 0x00) {
        reply[2] = 0x01;
        answer(d, reply, 3);
    } else if (r[2] == 0x03) {
        reply[2] = 0x00;
        reply[3] = length >> 8;
        reply[4] = length;
        for (i = 0; i < 11 && i < length; i++)
            reply[5 + i] = code[i];
        d->irPosition = 11;
        answer(d, reply, 16);
    } else if (r[2] == 0x04) {
        for (i = 0; i < 14 && d->irPosition < length; i++)
            reply[2 + i] = code[d->irPosition++];
        answer(d, reply, 16);
    }
}

int WriteFile(void *handle, const uint8_t *buffer, uint32_t length, uint32_t *written, void *overlapped)
{
    device *d = handle;
    int irLearner = (d->vid == 0x1FC9 && d->pid == 0x0003) || (d->vid == 0x0471 && d->pid == 0x0666);
    uint8_t r[REPORT_LENGTH] = { 0 };
    memcpy(r, buffer, length < REPORT_LENGTH ? length : REPORT_LENGTH);
    pthread_mutex_lock(&d->lock);
    if (d->closed) {
        pthread_mutex_unlock(&d->lock);
        return 0;
    }
    if (irLearner) {
        if (r[0] == 0x01 && r[1] == 0xF2)
            irRequest(d, r);
    } else if (r[0] == 0x01 && r[1] == 0x13 && r[7] == 0x0F && r[8] == 0x01 && r[11] == 0x01) {
        /* Device Feature Get, supported EMI type: answered with a Device Feature Response */
        uint8_t response[] = { 0x01, 0x13, 0x0B, 0x00, 0x08, 0x00, 0x03, 0x0F, 0x02, 0x00, 0x00, 0x01, 0x00,
                               (uint8_t)environmentNumber("HIDSTUB_EMI", 0x04) };
        answer(d, response, sizeof response);
    } else if (r[0] == 0x01 && r[1] == 0x13 && r[7] == 0x01) {
        knxTunnel(d, r);
    }
    pthread_mutex_unlock(&d->lock);
    *written = length;
    return 1;
}
