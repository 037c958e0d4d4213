/* Stand-in for a USB wheel screen: a small native library that the screen service loads in place
 * of libusb-1.0 (through ZALSALIO_SCREEN_LIBUSB_PATH) and of libusb0 (as libusb0.dll on
 * LD_LIBRARY_PATH). It is not libusb and drives no hardware. Through the libusb-1.0 calls the
 * service makes it presents one Sim-Lab screen (2ADD:1005, 800x480) on bus 1, port 1: vendor
 * requests read its panel and id registers, set its backlight and announce a frame, and bulk
 * writes on endpoint 2 carry the pixels. Each whole frame received replaces the file named by
 * ZALSALIO_STUB_SCREEN_FRAME, and the last backlight level, as text, the file named by
 * ZALSALIO_STUB_SCREEN_BACKLIGHT. Through libusb-0.1 it lists no legacy devices. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

enum { ERROR_IO = -1, ERROR_INVALID_PARAM = -2, ERROR_NOT_FOUND = -5, ERROR_OVERFLOW = -8, ERROR_PIPE = -9 };
enum { FRAME_BYTES = 800 * 480 * 2 };

struct device { int references; unsigned char registers[256]; };
struct handle { struct device *device; int claimed; unsigned char select_offset, select_length;
    unsigned int announced, received; unsigned char *frame; };
struct context { struct device screen; };

/* Register 0xFC holds the panel revision (7) and 0xF0 the eight-byte unique id. */
static void power_on(struct device *screen)
{
    static const unsigned char id[8] = { 'S', 'T', 'A', 'N', 'D', 'I', 'N', '1' };
    memset(screen, 0, sizeof *screen);
    screen->registers[0xfc] = 7;
    memcpy(screen->registers + 0xf0, id, sizeof id);
}

/* The bytes go to "<path>.new", which is then renamed over the file, so a reader never sees a
 * file half written. */
static void save(const char *variable, const void *bytes, size_t length)
{
    const char *path = getenv(variable);
    char written[4096];
    FILE *file;
    if (path == NULL || *path == 0) return;
    snprintf(written, sizeof written, "%s.new", path);
    if ((file = fopen(written, "wb")) == NULL) return;
    fwrite(bytes, 1, length, file);
    if (fclose(file) == 0) rename(written, path);
}

int libusb_init(struct context **context)
{
    if (context == NULL) return ERROR_INVALID_PARAM;
    *context = malloc(sizeof **context);
    if (*context == NULL) return ERROR_IO;
    power_on(&(*context)->screen);
    return 0;
}

void libusb_exit(struct context *context) { free(context); }

long libusb_get_device_list(struct context *context, struct device ***list)
{
    *list = calloc(2, sizeof **list);
    if (*list == NULL) return ERROR_IO;
    (*list)[0] = &context->screen;
    context->screen.references++;
    return 1;
}

void libusb_free_device_list(struct device **list, int unreference)
{
    for (struct device **entry = list; unreference && entry != NULL && *entry != NULL; entry++) (*entry)->references--;
    free(list);
}

struct device *libusb_ref_device(struct device *device) { device->references++; return device; }
void libusb_unref_device(struct device *device) { device->references--; }

int libusb_get_device_descriptor(struct device *device, unsigned char *descriptor)
{
    static const unsigned char sim_lab[18] = { 18, 1, 0x00, 0x02, 0, 0, 0, 64, 0xdd, 0x2a, 0x05, 0x10, 0x00, 0x01, 1, 2, 3, 1 };
    (void)device;
    memcpy(descriptor, sim_lab, sizeof sim_lab);
    return 0;
}

unsigned char libusb_get_bus_number(struct device *device) { (void)device; return 1; }

int libusb_get_port_numbers(struct device *device, unsigned char *ports, int length)
{
    (void)device;
    if (length < 1) return ERROR_OVERFLOW;
    ports[0] = 1;
    return 1;
}

int libusb_open(struct device *device, struct handle **handle)
{
    *handle = calloc(1, sizeof **handle);
    if (*handle == NULL) return ERROR_IO;
    (*handle)->device = libusb_ref_device(device);
    return 0;
}

void libusb_close(struct handle *handle)
{
    if (handle == NULL) return;
    libusb_unref_device(handle->device);
    free(handle->frame);
    free(handle);
}

int libusb_claim_interface(struct handle *handle, int number)
{
    if (number != 0) return ERROR_NOT_FOUND;
    handle->claimed = 1;
    return 0;
}

int libusb_release_interface(struct handle *handle, int number)
{
    if (number != 0 || !handle->claimed) return ERROR_NOT_FOUND;
    handle->claimed = 0;
    return 0;
}

/* Vendor requests: 0xB5 selects a register (data 51 02 length 1F offset), 0xB6 polls (ready),
 * 0xB7 reads a status byte and the selected register, 0xB0 writes a command: 51 sets the
 * backlight to data[6], 2C announces a frame whose byte count is little-endian at data[2..5]. */
int libusb_control_transfer(struct handle *handle, unsigned char type, unsigned char request,
    unsigned short value, unsigned short index, unsigned char *data, unsigned short length, unsigned int timeout)
{
    struct device *screen = handle->device;
    (void)value; (void)index; (void)timeout;
    if (!handle->claimed || (type != 0x40 && type != 0xc0)) return ERROR_PIPE;
    if (type == 0x40 && request == 0xb5 && length == 5 && data[0] == 0x51 && data[3] == 0x1f
        && data[4] + data[2] <= 256) {
        handle->select_offset = data[4];
        handle->select_length = data[2];
        return length;
    }
    if (type == 0xc0 && request == 0xb6 && length == 1) { data[0] = 0; return length; }
    if (type == 0xc0 && request == 0xb7 && length == handle->select_length + 1) {
        data[0] = 0;
        memcpy(data + 1, screen->registers + handle->select_offset, handle->select_length);
        return length;
    }
    if (type == 0x40 && request == 0xb0 && length == 8 && data[1] == 0x51) {
        char level[8];
        save("ZALSALIO_STUB_SCREEN_BACKLIGHT", level, (size_t)snprintf(level, sizeof level, "%d\n", data[6]));
        return length;
    }
    if (type == 0x40 && request == 0xb0 && length == 6 && data[1] == 0x2c) {
        unsigned int announced = data[2] | data[3] << 8 | data[4] << 16 | (unsigned int)data[5] << 24;
        if (announced != FRAME_BYTES) return ERROR_PIPE;
        if (handle->frame == NULL && (handle->frame = malloc(FRAME_BYTES)) == NULL) return ERROR_IO;
        handle->announced = announced;
        handle->received = 0;
        return length;
    }
    return ERROR_PIPE;
}

/* Pixels go to endpoint 2 after an announcement; a whole frame is saved once all its bytes came. */
int libusb_bulk_transfer(struct handle *handle, unsigned char endpoint, unsigned char *data, int length,
    int *actual, unsigned int timeout)
{
    (void)timeout;
    *actual = 0;
    if (!handle->claimed || endpoint != 2 || length < 0) return ERROR_PIPE;
    if (handle->announced == 0 || (unsigned int)length > handle->announced - handle->received) return ERROR_IO;
    memcpy(handle->frame + handle->received, data, (size_t)length);
    handle->received += (unsigned int)length;
    *actual = length;
    if (handle->received == handle->announced) {
        save("ZALSALIO_STUB_SCREEN_FRAME", handle->frame, handle->announced);
        handle->announced = handle->received = 0;
    }
    return 0;
}

/* libusb-0.1: the legacy bus list is empty. */
void usb_init(void) { }
int usb_find_busses(void) { return 0; }
int usb_find_devices(void) { return 0; }
void *usb_get_busses(void) { return NULL; }
