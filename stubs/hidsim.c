/*
 * Stand-in, for Linux, for the Windows hid.dll, setupapi.dll and kernel32.dll calls that
 * USBHID.USBQuavelor imports, with simulated HID devices in place of the printers. It exports only
 * those functions. stubs/build.sh builds it as hid.dll.so and links setupapi.dll.so and
 * kernel32.dll.so to it, so that the three names load one library that shares its handles.
 *
 * The devices are listed in $HIDSIM_DIR/devices (default: the current folder), one line each:
 *     <interface path> <vendor ID, hex> <product ID, hex> <serial number> <status byte>
 * The list is read again at each enumeration and at each call on an open handle, so editing a line
 * changes the status and removing it unplugs the device. Output reports written to a device are
 * appended to $HIDSIM_DIR/<serial>.out; its input reports are taken from the front of
 * $HIDSIM_DIR/<serial>.in, 32 bytes at a time.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define MAX_HANDLES 4096
#define REPORT_SIZE 33

typedef struct { uint32_t Data1; uint16_t Data2, Data3; uint8_t Data4[8]; } GUID;
typedef struct { int Size; uint16_t VendorID, ProductID, VersionNumber; } HIDD_ATTRIBUTES;
typedef struct { int cbSize; GUID InterfaceClassGuid; int Flags; uintptr_t Reserved; } SP_DEVICE_INTERFACE_DATA;

typedef struct { char path[512]; unsigned vid, pid; char serial[64]; int status; } device;

static const GUID hid_guid = { 0x4D1E55B2, 0xF16F, 0x11CF, { 0x88, 0xCB, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30 } };

/* Handle n is open while handle_open[n]; a device handle also has its interface path. */
static char handle_open[MAX_HANDLES];
static char *handle_path[MAX_HANDLES];
static int next_handle = 1;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static void sim_file(char *file, size_t size, const char *name, const char *suffix)
{
    const char *dir = getenv("HIDSIM_DIR");

    snprintf(file, size, "%s/%s%s", dir ? dir : ".", name, suffix);
}

/* Finds the listed device with this path, or when path is NULL the one at this index. */
static int find_device(const char *path, unsigned index, device *dev)
{
    char file[1024], line[1024];
    unsigned i = 0;
    int found = 0;
    FILE *f;

    sim_file(file, sizeof file, "devices", "");
    if (!(f = fopen(file, "r")))
        return 0;
    while (!found && fgets(line, sizeof line, f))
    {
        if (sscanf(line, "%511s %x %x %63s %d", dev->path, &dev->vid, &dev->pid, dev->serial, &dev->status) != 5)
            continue;
        found = path ? strcmp(path, dev->path) == 0 : i == index;
        i++;
    }
    fclose(f);
    return found;
}

/* The device behind an open device handle, while it is still listed. Callers hold the lock. */
static int handle_device(int h, device *dev)
{
    return h > 0 && h < next_handle && handle_open[h] && handle_path[h] && find_device(handle_path[h], 0, dev);
}

static int locked_handle_device(int h, device *dev)
{
    int found;

    pthread_mutex_lock(&lock);
    found = handle_device(h, dev);
    pthread_mutex_unlock(&lock);
    return found;
}

static int new_handle(const char *path)
{
    int h = -1;

    pthread_mutex_lock(&lock);
    if (next_handle < MAX_HANDLES)
    {
        h = next_handle++;
        handle_open[h] = 1;
        handle_path[h] = path ? strdup(path) : NULL;
    }
    pthread_mutex_unlock(&lock);
    return h;
}

/* Moves up to count bytes from the front of the device's input file into buffer. */
static int take_input(const device *dev, unsigned char *buffer, int count)
{
    char file[1024];
    unsigned char *rest;
    long size;
    int n = 0;
    FILE *f;

    sim_file(file, sizeof file, dev->serial, ".in");
    if (!(f = fopen(file, "rb")))
        return 0;
    fseek(f, 0, SEEK_END);
    size = ftell(f);
    rewind(f);
    rest = malloc(size + 1);
    size = fread(rest, 1, size, f);
    fclose(f);
    if (size > 0)
    {
        n = size < count ? size : count;
        memcpy(buffer, rest, n);
        f = fopen(file, "wb");
        fwrite(rest + n, 1, size - n, f);
        fclose(f);
    }
    free(rest);
    return n;
}

/* hid.dll */

void HidD_GetHidGuid(GUID *HidGuid)
{
    *HidGuid = hid_guid;
}

unsigned char HidD_GetAttributes(int HidDeviceObject, HIDD_ATTRIBUTES *Attributes)
{
    device dev;
    int found;

    found = locked_handle_device(HidDeviceObject, &dev);
    if (found)
    {
        Attributes->VendorID = dev.vid;
        Attributes->ProductID = dev.pid;
        Attributes->VersionNumber = 0x0100;
    }
    return found;
}

/* Writes the serial number as a zero-terminated UTF-16LE string. */
unsigned char HidD_GetSerialNumberString(int HidDeviceObject, unsigned char *Buffer, int BufferLength)
{
    device dev;
    int found, i;

    found = locked_handle_device(HidDeviceObject, &dev);
    if (!found || BufferLength < 2 * ((int)strlen(dev.serial) + 1))
        return 0;
    for (i = 0; i <= (int)strlen(dev.serial); i++)
    {
        Buffer[2 * i] = dev.serial[i];
        Buffer[2 * i + 1] = 0;
    }
    return 1;
}

/* Answers report ID 0 then the device's status byte. */
unsigned char HidD_GetInputReport(int HidDeviceObject, unsigned char *lpReportBuffer, int ReportBufferLength)
{
    device dev;
    int found;

    found = locked_handle_device(HidDeviceObject, &dev);
    if (!found || ReportBufferLength < 2)
        return 0;
    memset(lpReportBuffer, 0, ReportBufferLength);
    lpReportBuffer[1] = (unsigned char)dev.status;
    return 1;
}

/* setupapi.dll */

int SetupDiGetClassDevs(const GUID *ClassGuid, const char *Enumerator, int hwndParent, int Flags)
{
    return new_handle(NULL);
}

int SetupDiEnumDeviceInterfaces(int DeviceInfoSet, void *DeviceInfoData, const GUID *InterfaceClassGuid, unsigned MemberIndex, SP_DEVICE_INTERFACE_DATA *DeviceInterfaceData)
{
    device dev;

    if (!find_device(NULL, MemberIndex, &dev))
        return 0;
    DeviceInterfaceData->InterfaceClassGuid = *InterfaceClassGuid;
    DeviceInterfaceData->Flags = 1;
    DeviceInterfaceData->Reserved = MemberIndex + 1;
    return 1;
}

/* The detail is a 4-byte cbSize followed by the zero-terminated path. */
int SetupDiGetDeviceInterfaceDetail(int DeviceInfoSet, const SP_DEVICE_INTERFACE_DATA *DeviceInterfaceData, unsigned char *DeviceInterfaceDetailData, unsigned DeviceInterfaceDetailDataSize, unsigned *RequiredSize, void *DeviceInfoData)
{
    device dev;
    unsigned size;

    if (DeviceInterfaceData->Reserved == 0 || !find_device(NULL, DeviceInterfaceData->Reserved - 1, &dev))
        return 0;
    size = 4 + strlen(dev.path) + 1;
    if (RequiredSize)
        *RequiredSize = size;
    if (!DeviceInterfaceDetailData || DeviceInterfaceDetailDataSize < size)
        return 0;
    memcpy(DeviceInterfaceDetailData + 4, dev.path, size - 4);
    return 1;
}

int SetupDiDestroyDeviceInfoList(int DeviceInfoSet)
{
    return 1;
}

/* kernel32.dll */

int CreateFile(const char *lpFileName, unsigned dwDesiredAccess, unsigned dwShareMode, void *lpSecurityAttributes, int dwCreationDisposition, int dwFlagsAndAttributes, int hTemplateFile)
{
    device dev;

    return find_device(lpFileName, 0, &dev) ? new_handle(lpFileName) : -1;
}

intptr_t CreateEvent(void *SecurityAttributes, int bManualReset, int bInitialState, const char *lpName)
{
    return new_handle(NULL);
}

int CloseHandle(int hObject)
{
    int open;

    pthread_mutex_lock(&lock);
    open = hObject > 0 && hObject < next_handle && handle_open[hObject];
    if (open)
    {
        handle_open[hObject] = 0;
        free(handle_path[hObject]);
        handle_path[hObject] = NULL;
    }
    pthread_mutex_unlock(&lock);
    return open;
}

/* Waits for the device's next input report, and fails once the handle is closed or the device
   unplugged. */
int ReadFile(int hFile, unsigned char *lpBuffer, int nNumberOfBytesToRead, int *lpNumberOfBytesRead, void *lpOverlapped)
{
    device dev;
    int found, n;

    if (nNumberOfBytesToRead < REPORT_SIZE)
        return 0;
    for (;;)
    {
        pthread_mutex_lock(&lock);
        found = handle_device(hFile, &dev);
        n = found ? take_input(&dev, lpBuffer + 1, REPORT_SIZE - 1) : 0;
        pthread_mutex_unlock(&lock);
        if (!found || n > 0)
            break;
        usleep(10000);
    }
    if (!found)
        return 0;
    lpBuffer[0] = 0;
    memset(lpBuffer + 1 + n, 0, REPORT_SIZE - 1 - n);
    *lpNumberOfBytesRead = REPORT_SIZE;
    return 1;
}

/* Appends the report to the device's output file. */
int WriteFile(int hFile, const unsigned char *lpBuffer, int nNumberOfBytesToWrite, int *lpNumberOfBytesWritten, int lpOverlapped)
{
    char file[1024];
    device dev;
    FILE *f = NULL;

    pthread_mutex_lock(&lock);
    if (handle_device(hFile, &dev))
    {
        sim_file(file, sizeof file, dev.serial, ".out");
        f = fopen(file, "ab");
    }
    if (f)
    {
        fwrite(lpBuffer, 1, nNumberOfBytesToWrite, f);
        fclose(f);
        *lpNumberOfBytesWritten = nNumberOfBytesToWrite;
    }
    pthread_mutex_unlock(&lock);
    return f != NULL;
}
