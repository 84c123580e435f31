/* Stand-in for Windows' dinput8.dll (DirectInput 8) on this machine, which has a plain keyboard
 * and no game controllers. DirectInput8Create hands out one DirectInput object: CreateDevice
 * gives the system keyboard, and EnumDevices finds no game controller unless a test plugs one in
 * with standin_set_joystick (then CreateDevice gives it by its instance GUID). GetDeviceState, shared by
 * every device as in DirectInput, hands out the state the device it is called on holds: the
 * system keyboard's has no key down, and a device a run or test lays out as Device below has its
 * own. Methods the mod never calls answer E_NOTIMPL. The objects are static, so AddRef and
 * Release count nothing. */
#include <stdint.h>
#include <string.h>

typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } Guid;
typedef struct { void **vtbl; } Object;
/* A device: its vtable, then its state (a keyboard's 256 key bytes, the top bit meaning down). */
typedef struct { void **vtbl; uint8_t state[256]; } Device;

#define DI_OK 0
#define E_NOTIMPL ((int32_t)0x80004001)
#define E_POINTER ((int32_t)0x80004003)
#define DIERR_DEVICENOTREG ((int32_t)0x80040154)
#define DI8DEVCLASS_GAMECTRL 4
#define DI8DEVTYPE_GAMEPAD 0x15

static const Guid SysKeyboard = {0x6F1D2B61, 0xD5A0, 0x11CF, {0xBF, 0xC7, 0x44, 0x45, 0x53, 0x54, 0x00, 0x00}};

static int32_t not_implemented(void) { return E_NOTIMPL; }
static uint32_t add_ref(Object *self) { (void)self; return 1; }
static uint32_t release(Object *self) { (void)self; return 0; }

/* IDirectInputDevice8W: what the mod calls on a device. */
static int32_t device_ok(Object *self) { (void)self; return DI_OK; }
static int32_t get_device_state(Device *self, uint32_t size, void *data)
{
    if (!self || !data) return E_POINTER;
    uint32_t n = size < sizeof self->state ? size : sizeof self->state;
    memcpy(data, self->state, n);
    memset((uint8_t *)data + n, 0, size - n);
    return DI_OK;
}

/* IDirectInput8W */
static void *device_vtbl[32];
static Device keyboard = {device_vtbl, {0}};  /* no key down */

/* The game controller a test plugs in: its DIJOYSTATE (eight int axes, four POVs, 32 button
 * bytes) in the first 80 bytes of the state, its product (VID | PID << 16) while it is plugged in. */
static const Guid JoystickInstance = {0x5EA0C0DE, 0x0001, 0x0002, {0, 0, 0, 0, 0, 0, 0, 1}};
static Device joystick = {device_vtbl, {0}};
static volatile uint32_t joystick_product;

/* DIDEVCAPS: dwSize, dwFlags, dwDevType, dwAxes, dwButtons, dwPOVs... The joystick has one POV. */
static int32_t get_capabilities(Device *self, uint32_t *caps)
{
    if (!caps) return E_POINTER;
    if (self == &joystick) { caps[3] = 8; caps[4] = 32; caps[5] = 1; }
    return DI_OK;
}

/// Called by tests: a game controller with this product is plugged in holding this 80-byte
/// DIJOYSTATE, or unplugged when state is NULL. An unplugged one is no longer enumerated; one a
/// caller already opened reads at rest from then on (axes 0, POVs centred, no button), so the runs
/// after it see no pad held.
void standin_set_joystick(uint32_t product, const void *state)
{
    memset(joystick.state, 0, sizeof joystick.state);
    if (state) memcpy(joystick.state, state, 80);
    else memset(joystick.state + 32, 0xFF, 16);
    joystick_product = state ? product : 0;
}

static int32_t create_device(Object *self, const Guid *guid, Device **device, void *outer)
{
    (void)self; (void)outer;
    if (!device || !guid) return E_POINTER;
    if (joystick_product && memcmp(guid, &JoystickInstance, sizeof(Guid)) == 0) { *device = &joystick; return DI_OK; }
    if (memcmp(guid, &SysKeyboard, sizeof(Guid)) != 0) { *device = 0; return DIERR_DEVICENOTREG; }
    *device = &keyboard;
    return DI_OK;
}

/* DIDEVICEINSTANCEW: size, instance and product GUIDs, device type, then the two names. */
typedef struct { uint32_t size; Guid instance, product; uint32_t type; uint16_t names[520];
                 Guid ff_driver; uint16_t usage_page, usage; } Instance;

static int32_t enum_devices(Object *self, uint32_t type, int32_t (*callback)(const Instance *, void *),
                            void *ref, uint32_t flags)
{
    (void)self; (void)flags;
    uint32_t product = joystick_product;
    if (!product || (type != 0 && type != DI8DEVCLASS_GAMECTRL) || !callback) return DI_OK;
    Instance one = {sizeof one, JoystickInstance, {product, 0, 0, {0}}, DI8DEVTYPE_GAMEPAD, {0}, {0}, 0, 0};
    callback(&one, ref);
    return DI_OK;
}

static void *dinput_vtbl[11];
static Object dinput = {dinput_vtbl};

__attribute__((constructor)) static void fill_vtables(void)
{
    for (int i = 0; i < 32; i++) device_vtbl[i] = (void *)not_implemented;
    device_vtbl[1] = (void *)add_ref;
    device_vtbl[2] = (void *)release;
    device_vtbl[3] = (void *)get_capabilities;
    device_vtbl[6] = (void *)device_ok;   /* SetProperty */
    device_vtbl[7] = (void *)device_ok;   /* Acquire */
    device_vtbl[8] = (void *)device_ok;   /* Unacquire */
    device_vtbl[9] = (void *)get_device_state;
    device_vtbl[11] = (void *)device_ok;  /* SetDataFormat */
    device_vtbl[13] = (void *)device_ok;  /* SetCooperativeLevel */
    device_vtbl[25] = (void *)device_ok;  /* Poll */
    for (int i = 0; i < 11; i++) dinput_vtbl[i] = (void *)not_implemented;
    dinput_vtbl[1] = (void *)add_ref;
    dinput_vtbl[2] = (void *)release;
    dinput_vtbl[3] = (void *)create_device;
    dinput_vtbl[4] = (void *)enum_devices;
}

int32_t DirectInput8Create(void *instance, uint32_t version, const Guid *riid, void **out, void *outer)
{
    (void)instance; (void)version; (void)riid; (void)outer;
    if (!out) return E_POINTER;
    *out = &dinput;
    return DI_OK;
}
