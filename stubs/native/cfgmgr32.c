/*
 * Stand-in for cfgmgr32.dll (the Windows Configuration Manager) holding the one device instance of the
 * Jaldaren driver, ROOT\JaldarenV2\0000. Built by tests/Jaldaren.Tests as libcfgmgr32.dll.so, which the
 * project's DllImport("cfgmgr32.dll") resolves to on Linux.
 *
 * Serves what DriverService and DriverStatusProbe call: the device ID list and its size (enumerator and
 * present filters), CM_Locate_DevNode, CM_Get_DevNode_Status (started, no problem) and device-instance
 * notifications (CM_Register_Notification / CM_Unregister_Notification). A removed instance stays listed
 * as a phantom without CM_GETIDLIST_FILTER_PRESENT, as on Windows. Strings are UTF-16 (uint16_t).
 *
 * Extra export for tests: CfgMgrStub_SetPresent(0) removes the instance, (1) brings it back; each change is
 * delivered to the registered callbacks on another thread before the call returns.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <stddef.h>

#define CR_SUCCESS 0x00
#define CR_INVALID_POINTER 0x03
#define CR_INVALID_FLAG 0x0B
#define CR_NO_SUCH_DEVNODE 0x0D
#define CR_BUFFER_SMALL 0x1A
#define CR_INVALID_DATA 0x1F

#define CM_GETIDLIST_FILTER_ENUMERATOR 0x001
#define CM_GETIDLIST_FILTER_PRESENT 0x100
#define CM_LOCATE_DEVNODE_PHANTOM 0x1
#define DN_ROOT_ENUMERATED 0x1
#define DN_DRIVER_LOADED 0x2
#define DN_STARTED 0x8
#define FILTER_TYPE_DEVICEINSTANCE 2
#define ACTION_DEVICEINSTANCEENUMERATED 7
#define ACTION_DEVICEINSTANCESTARTED 8
#define ACTION_DEVICEINSTANCEREMOVED 9
#define ID_CHARS 200
#define DEVINST 2 /* devnode handle of the instance; 1 is the root */
#define MAX_NOTIFY 16

typedef uint32_t (*Callback)(void *notify, void *context, int action, void *data, uint32_t size);
typedef struct { uint32_t cbSize, Flags; int FilterType; uint32_t Reserved; uint16_t InstanceId[ID_CHARS]; } Filter;
typedef struct { int FilterType; uint32_t Reserved; uint16_t InstanceId[ID_CHARS]; } EventData;
typedef struct { Callback callback; void *context; } Registration;

static const char instance[] = "ROOT\\JaldarenV2\\0000";
static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static pthread_mutex_t dispatch_mu = PTHREAD_MUTEX_INITIALIZER; /* held while callbacks run */
static int present = 1;
static Registration *registrations[MAX_NOTIFY];

static int fold(int c) { return c >= 'A' && c <= 'Z' ? c + 'a' - 'A' : c; }

/* Length of the common case-insensitive prefix of the instance ID and s, or -1 where they differ. */
static int match(const uint16_t *s)
{
    int i = 0;
    for (; s[i] && instance[i]; i++)
        if (fold(s[i]) != fold(instance[i])) return -1;
    return s[i] && !instance[i] ? -1 : i;
}

/* The instance is listed when there is no filter, or the filter names its enumerator (and device). */
static int listed(const uint16_t *filter, uint32_t flags)
{
    if ((flags & CM_GETIDLIST_FILTER_PRESENT) && !present) return 0;
    if (!(flags & CM_GETIDLIST_FILTER_ENUMERATOR)) return 1;
    int n = match(filter);
    return n > 0 && instance[n] == '\\';
}

static int check_list_args(const uint16_t *filter, uint32_t flags)
{
    if (flags & ~(CM_GETIDLIST_FILTER_ENUMERATOR | CM_GETIDLIST_FILTER_PRESENT)) return CR_INVALID_FLAG;
    if ((flags & CM_GETIDLIST_FILTER_ENUMERATOR) && (!filter || !filter[0])) return CR_INVALID_POINTER;
    return CR_SUCCESS;
}

int CM_Get_Device_ID_List_SizeW(uint32_t *len, const uint16_t *filter, uint32_t flags)
{
    if (!len) return CR_INVALID_POINTER;
    *len = 0;
    int cr = check_list_args(filter, flags);
    if (cr) return cr;
    pthread_mutex_lock(&mu);
    *len = listed(filter, flags) ? sizeof instance + 1 : 1;
    pthread_mutex_unlock(&mu);
    return CR_SUCCESS;
}

int CM_Get_Device_ID_ListW(const uint16_t *filter, uint16_t *buffer, uint32_t len, uint32_t flags)
{
    if (!buffer || !len) return CR_INVALID_POINTER;
    int cr = check_list_args(filter, flags);
    if (cr) return cr;
    pthread_mutex_lock(&mu);
    uint32_t n = 0;
    if (listed(filter, flags)) {
        if (len < sizeof instance + 1) { pthread_mutex_unlock(&mu); return CR_BUFFER_SMALL; }
        for (; n < sizeof instance; n++) buffer[n] = (uint8_t)instance[n];
    }
    buffer[n] = 0;
    pthread_mutex_unlock(&mu);
    return CR_SUCCESS;
}

int CM_Locate_DevNodeW(uint32_t *devinst, const uint16_t *id, uint32_t flags)
{
    if (!devinst) return CR_INVALID_POINTER;
    *devinst = 0;
    if (flags & ~CM_LOCATE_DEVNODE_PHANTOM) return CR_INVALID_FLAG;
    if (!id || !id[0]) { *devinst = 1; return CR_SUCCESS; }
    pthread_mutex_lock(&mu);
    int found = match(id) == (int)sizeof instance - 1 && (present || (flags & CM_LOCATE_DEVNODE_PHANTOM));
    pthread_mutex_unlock(&mu);
    if (!found) return CR_NO_SUCH_DEVNODE;
    *devinst = DEVINST;
    return CR_SUCCESS;
}

int CM_Get_DevNode_Status(uint32_t *status, uint32_t *problem, uint32_t devinst, uint32_t flags)
{
    if (!status || !problem) return CR_INVALID_POINTER;
    *status = *problem = 0;
    if (flags) return CR_INVALID_FLAG;
    pthread_mutex_lock(&mu);
    int ok = devinst == 1 || (devinst == DEVINST && present);
    pthread_mutex_unlock(&mu);
    if (!ok) return CR_NO_SUCH_DEVNODE;
    *status = DN_ROOT_ENUMERATED | DN_DRIVER_LOADED | DN_STARTED;
    return CR_SUCCESS;
}

int CM_Register_Notification(const Filter *filter, void *context, Callback callback, void **handle)
{
    if (!filter || !callback || !handle) return CR_INVALID_POINTER;
    *handle = NULL;
    if (filter->cbSize != sizeof *filter || filter->FilterType != FILTER_TYPE_DEVICEINSTANCE || filter->Flags)
        return CR_INVALID_DATA;
    /* Only this instance can be watched; any other ID names no device here. */
    if (match(filter->InstanceId) != (int)sizeof instance - 1) return CR_NO_SUCH_DEVNODE;
    Registration *r = malloc(sizeof *r);
    if (!r) return CR_INVALID_DATA;
    *r = (Registration){ callback, context };
    pthread_mutex_lock(&mu);
    int slot = 0;
    while (slot < MAX_NOTIFY && registrations[slot]) slot++;
    if (slot < MAX_NOTIFY) registrations[slot] = r;
    pthread_mutex_unlock(&mu);
    if (slot == MAX_NOTIFY) { free(r); return CR_INVALID_DATA; }
    *handle = r;
    return CR_SUCCESS;
}

/* Waits for callbacks in flight, as on Windows; calling it from inside a callback deadlocks there too. */
int CM_Unregister_Notification(void *handle)
{
    int cr = CR_INVALID_POINTER;
    pthread_mutex_lock(&dispatch_mu);
    pthread_mutex_lock(&mu);
    for (int i = 0; i < MAX_NOTIFY; i++)
        if (handle && registrations[i] == handle) { registrations[i] = NULL; free(handle); cr = CR_SUCCESS; }
    pthread_mutex_unlock(&mu);
    pthread_mutex_unlock(&dispatch_mu);
    return cr;
}

int CM_Get_Device_ID_List_Size(uint32_t *len, const uint16_t *filter, uint32_t flags)
{
    return CM_Get_Device_ID_List_SizeW(len, filter, flags);
}

int CM_Get_Device_ID_List(const uint16_t *filter, uint16_t *buffer, uint32_t len, uint32_t flags)
{
    return CM_Get_Device_ID_ListW(filter, buffer, len, flags);
}

int CM_Locate_DevNode(uint32_t *devinst, const uint16_t *id, uint32_t flags)
{
    return CM_Locate_DevNodeW(devinst, id, flags);
}

static void *dispatch(void *arg)
{
    int added = arg != NULL;
    EventData data = { FILTER_TYPE_DEVICEINSTANCE, 0, { 0 } };
    uint32_t size = (uint32_t)(offsetof(EventData, InstanceId) + sizeof instance * 2);
    for (size_t i = 0; i < sizeof instance; i++) data.InstanceId[i] = (uint8_t)instance[i];
    pthread_mutex_lock(&dispatch_mu);
    for (int i = 0; i < MAX_NOTIFY; i++) {
        pthread_mutex_lock(&mu);
        Registration *r = registrations[i];
        Registration copy = r ? *r : (Registration){ 0 };
        pthread_mutex_unlock(&mu);
        if (!r) continue;
        if (added) {
            copy.callback(r, copy.context, ACTION_DEVICEINSTANCEENUMERATED, &data, size);
            copy.callback(r, copy.context, ACTION_DEVICEINSTANCESTARTED, &data, size);
        } else {
            copy.callback(r, copy.context, ACTION_DEVICEINSTANCEREMOVED, &data, size);
        }
    }
    pthread_mutex_unlock(&dispatch_mu);
    return NULL;
}

void CfgMgrStub_SetPresent(int on)
{
    pthread_mutex_lock(&mu);
    int changed = !on != !present;
    present = on != 0;
    pthread_mutex_unlock(&mu);
    pthread_t t;
    if (changed && pthread_create(&t, NULL, dispatch, on ? (void *)1 : NULL) == 0) pthread_join(t, NULL);
}
