/*
 * Stand-in for Windows' USB stack and for the spectrometer module behind it.
 *
 * Mono loads this library in place of setupapi.dll, kernel32.dll, winusb.dll and user32.dll
 * (see CYVEBEX.dll.config beside it). It exports only the calls the driver makes, and plays
 * USBSTUB_MODULES modules (1 if unset, at most 8): a 1024-pixel linear sensor, unit "F3",
 * firmware "1.05", image size 1024 x 1. Each module has interface 0 with one bulk OUT pipe
 * (0x02) and two bulk IN pipes (0x81, 0x82). A command is written to the OUT pipe as
 * CAMERA_COMM_FORMAT lays it out (command, length, payload; big-endian); the module acts on it
 * at once and keeps its reply until the driver reads 0x81. Capture cycles are queued on the IN
 * pipes; WinUsb_ResetPipe drops what a pipe's queue still holds.
 *
 * A captured pixel i is 0 outside the subarray, and inside it
 *     exposure_us / 100 * (1 + gain[0]) * gain[1] + (i - posX) / binX + frame
 * clamped to 65535, where frame counts the frames sent since the capture started.
 */
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>
#include <unistd.h>

#define MAX_MODULES 8
#define PIXELS 1024
#define EEPROM_SIZE 2048
#define ROM_SIZE 0x80000
#define FIRM_VERSION_ADDRESS 0x10172
#define PIPE_OUT 0x02
#define PIPE_IN1 0x81
#define PIPE_IN2 0x82
#define HANDLE_BASE 0x70000
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259

/* Command numbers, as ModuleComm.COMMAND has them; 0 and 49 are sent as plain numbers. */
enum {
    CMD_BOARD_STATUS = 0, CMD_GET_MODULE_INFO = 1, CMD_GET_SPECTRO_INFO, CMD_GET_MODULE_PROP,
    CMD_GET_DATA_POSITION_PROP, CMD_GET_ENTRY_COUNT_PROP, CMD_GET_ENTRY_TRANS_PROP,
    CMD_GET_TIMING_OFFSET_PROP, CMD_GET_EXPOSURE_PROP, CMD_GET_GAIN_PROP, CMD_GET_OFFSET_PROP,
    CMD_GET_COOLING_PROP, CMD_GET_WAVE_LENGTH_PROP, CMD_GET_IMAGE_SIZE, CMD_GET_CAPTURE_MODE,
    CMD_SET_CAPTURE_MODE, CMD_GET_DATA_POSITION, CMD_SET_DATA_POSITION, CMD_GET_ENTRY_COUNT,
    CMD_SET_ENTRY_COUNT, CMD_GET_ENTRY_TRANS, CMD_SET_ENTRY_TRANS, CMD_GET_TIMING_OFFSET,
    CMD_SET_TIMING_OFFSET, CMD_GET_EXPOSURE_TIME, CMD_SET_EXPOSURE_TIME, CMD_GET_EXPOSURE_CYCLE,
    CMD_SET_EXPOSURE_CYCLE, CMD_GET_TRIGGER_MODE, CMD_SET_TRIGGER_MODE, CMD_GET_TRIGGER_POLARITY,
    CMD_SET_TRIGGER_POLARITY, CMD_GET_TRIGGER_OUTPUT, CMD_SET_TRIGGER_OUTPUT, CMD_GET_SUBARRAY,
    CMD_SET_SUBARRAY, CMD_GET_GAIN, CMD_SET_GAIN, CMD_GET_OFFSET, CMD_SET_OFFSET, CMD_GET_COEF,
    CMD_SET_COEF, CMD_GET_TEMPERATURE, CMD_SET_TEMPERATURE, CMD_GET_COOLMODE, CMD_SET_COOLMODE,
    CMD_GET_AMBIENT, CMD_START_CAPTURE = 48, CMD_STOP_CAPTURE = 49, CMD_FIRE_TRIGGER = 50,
    CMD_READ_EEPROM, CMD_WRITE_EEPROM, CMD_GET_STATUS_REQ, CMD_GET_DEFECTIVE,
    CMD_GET_STATUS_DATA, CMD_SHUT_DOWN_PELTIER, CMD_SET_ROM_DATA_START, CMD_SET_ROM_DATA,
    CMD_SET_FIRM_RW_START, CMD_SET_FIRM_RW_DATA, CMD_GET_FIRM_RW_CTL, CMD_GET_BOOT_VERSION
};

/* Firmware-update phases, also the answer of USB2_GET_STATUS_REQ. */
enum { FW_IDLE, FW_RECEIVING, FW_WRITER, FW_UPDATING };

typedef struct message {
    struct message *next;
    uint32_t len;
    uint8_t data[];
} message;

typedef struct {
    message *head, *tail;
} pipe_queue;

typedef struct {
    int fw_major, fw_minor;
    /* settings the module keeps */
    int capture_mode, data_position, data_count, transmit, trigger_offset;
    double exposure_time, exposure_cycle;
    int trigger_mode, trigger_polarity, trigger_output;
    uint16_t bin_x, bin_y, pos_x, pos_y, size_x, size_y;
    int gain[2], ad_offset;
    double coef[2][6];
    int cooling, peltier;
    double target_temperature;
    uint16_t status_counter;
    uint8_t eeprom[EEPROM_SIZE];
    /* the reply to the last command, until it is read from PIPE_IN1 */
    message *reply;
    pipe_queue in1, in2;
    /* capture */
    int capturing, capture_kind, stop_requested, trigger_fired, cycles;
    uint32_t frame;
    /* firmware update */
    int fw_phase, fw_polls;
    uint32_t fw_data_size;
    uint8_t *rom;
} module;

typedef struct {
    int module;
    int valid;
} winusb_handle;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static module modules[MAX_MODULES];
static int module_count = -1;

static void init_modules(void)
{
    if (module_count >= 0)
        return;
    const char *env = getenv("USBSTUB_MODULES");
    module_count = env ? atoi(env) : 1;
    if (module_count < 0)
        module_count = 0;
    if (module_count > MAX_MODULES)
        module_count = MAX_MODULES;
    for (int i = 0; i < MAX_MODULES; i++) {
        module *m = &modules[i];
        memset(m, 0, sizeof *m);
        m->fw_major = 1;
        m->fw_minor = 5;
        m->data_count = 1;
        m->transmit = 1;
        m->exposure_time = 5000.0;
        m->exposure_cycle = 10000.0;
        m->trigger_polarity = 1;
        m->trigger_output = 1;
        m->bin_x = m->bin_y = 1;
        m->size_x = PIXELS;
        m->size_y = 1;
        m->gain[1] = 1;
        m->coef[0][0] = 340.0;
        m->coef[0][1] = 0.43;
        m->target_temperature = -10.0;
        m->peltier = 1;
        memset(m->eeprom, 0xFF, sizeof m->eeprom);
    }
}

static void device_path(int index, char *out, size_t size)
{
    snprintf(out, size, "\\\\?\\usb#vid_fffe&pid_0001#stub%d#{63275336-530b-4069-92b6-5f8ae3465462}", index);
}

/* ---- byte orders ------------------------------------------------------------------------- */

static uint32_t be32(const uint8_t *p) { return (uint32_t)p[0] << 24 | p[1] << 16 | p[2] << 8 | p[3]; }
static uint16_t be16(const uint8_t *p) { return (uint16_t)(p[0] << 8 | p[1]); }
static void put_be32(uint8_t *p, uint32_t v) { p[0] = v >> 24; p[1] = v >> 16; p[2] = v >> 8; p[3] = v; }
static void put_be16(uint8_t *p, uint16_t v) { p[0] = v >> 8; p[1] = v; }
static void put_le16(uint8_t *p, uint16_t v) { p[0] = v; p[1] = v >> 8; }
static void put_le32(uint8_t *p, uint32_t v) { put_le16(p, v); put_le16(p + 2, v >> 16); }

static double get_double(const uint8_t *p)
{
    uint64_t bits = 0;
    for (int i = 0; i < 8; i++)
        bits = bits << 8 | p[i];
    double d;
    memcpy(&d, &bits, 8);
    return d;
}

static void put_double(uint8_t *p, double d)
{
    uint64_t bits;
    memcpy(&bits, &d, 8);
    for (int i = 7; i >= 0; i--, bits >>= 8)
        p[i] = (uint8_t)bits;
}

/* ---- pipes ------------------------------------------------------------------------------- */

static message *new_message(uint32_t len)
{
    message *msg = calloc(1, sizeof *msg + len);
    msg->len = len;
    return msg;
}

static void push(pipe_queue *q, message *msg)
{
    if (q->tail)
        q->tail->next = msg;
    else
        q->head = msg;
    q->tail = msg;
}

static message *pop(pipe_queue *q)
{
    message *msg = q->head;
    if (msg) {
        q->head = msg->next;
        if (!q->head)
            q->tail = NULL;
    }
    return msg;
}

static void clear(pipe_queue *q)
{
    message *msg;
    while ((msg = pop(q)))
        free(msg);
}

static uint8_t *reply(module *m, uint32_t len)
{
    free(m->reply);
    m->reply = new_message(len);
    return m->reply->data;
}

static void reply_be32(module *m, uint32_t v) { put_be32(reply(m, 4), v); }
static void reply_be16(module *m, uint16_t v) { put_be16(reply(m, 2), v); }
static void reply_double(module *m, double v) { put_double(reply(m, 8), v); }

static void put_text(uint8_t *out, const char *text, int width, uint8_t pad)
{
    memset(out, pad, width);
    memcpy(out, text, strnlen(text, width));
}

/* ---- firmware image ---------------------------------------------------------------------- */

static int hex(const char *s, int digits, uint32_t *out)
{
    uint32_t v = 0;
    for (int i = 0; i < digits; i++) {
        char c = s[i];
        int d = c >= '0' && c <= '9' ? c - '0' : c >= 'A' && c <= 'F' ? c - 'A' + 10
              : c >= 'a' && c <= 'f' ? c - 'a' + 10 : -1;
        if (d < 0)
            return 0;
        v = v << 4 | d;
    }
    *out = v;
    return 1;
}

/* Stores the data bytes of one S1/S2/S3 record in the module's ROM image. */
static void store_srecord(module *m, const char *line, uint32_t len)
{
    uint32_t count, address, byte;
    int address_bytes;
    if (len < 4 || line[0] != 'S')
        return;
    switch (line[1]) {
    case '1': address_bytes = 2; break;
    case '2': address_bytes = 3; break;
    case '3': address_bytes = 4; break;
    default: return;
    }
    if (!hex(line + 2, 2, &count) || count < (uint32_t)address_bytes + 1
        || len < 4 + count * 2 || !hex(line + 4, address_bytes * 2, &address))
        return;
    const char *data = line + 4 + address_bytes * 2;
    for (uint32_t i = 0; i < count - address_bytes - 1; i++) {
        if (!hex(data + i * 2, 2, &byte) || address + i >= ROM_SIZE)
            return;
        m->rom[address + i] = (uint8_t)byte;
        m->fw_data_size++;
    }
}

/* Answer of command 0: ROM id (1 when running, 0x55AA while updating), status, percentage. */
static void board_status(module *m)
{
    uint8_t *r = reply(m, 6);
    if (m->fw_phase != FW_UPDATING) {
        put_be16(r, 1);
        return;
    }
    uint32_t blocks = m->fw_data_size / 128;
    int poll = m->fw_polls++;
    put_be16(r, 0x55AA);
    if (poll < 3) {                                  /* transfer: 0, 40, 80 % */
        put_be16(r + 2, 0);
        put_be16(r + 4, (uint16_t)(poll * 40));
    } else if (poll < 7) {                           /* check: growing block count */
        put_be16(r + 2, 1);
        put_be16(r + 4, (uint16_t)(blocks * (poll - 3) / 4));
    } else {                                         /* check OK: the new firmware runs */
        put_be16(r + 2, 0xFFFF);
        put_be16(r + 4, 100);
        m->fw_major = m->rom[FIRM_VERSION_ADDRESS];
        m->fw_minor = m->rom[FIRM_VERSION_ADDRESS + 1];
        m->fw_phase = FW_IDLE;
    }
}

/* ---- commands ---------------------------------------------------------------------------- */

static void command(int index, uint32_t cmd, const uint8_t *p, uint32_t len)
{
    module *m = &modules[index];
    uint8_t *r;
    char text[64];
    uint32_t value = len >= 4 ? be32(p) : 0;

    free(m->reply);
    m->reply = NULL;
    switch (cmd) {
    case CMD_BOARD_STATUS:
        board_status(m);
        break;
    case CMD_GET_MODULE_INFO:                        /* vendor, product, serial, firmware */
        r = reply(m, 128);
        put_text(r, "Stand-in", 32, 0xFF);
        put_text(r + 32, "Linear 1024-pixel module", 32, 0xFF);
        snprintf(text, sizeof text, "S%07d", index + 1);
        put_text(r + 64, text, 32, 0xFF);
        snprintf(text, sizeof text, "%d.%02d", m->fw_major, m->fw_minor);
        put_text(r + 96, text, 32, 0xFF);
        break;
    case CMD_GET_SPECTRO_INFO:
        r = reply(m, 24);
        put_text(r, "F3", 8, ' ');
        put_text(r + 8, "CMOS 1024", 16, ' ');
        break;
    case CMD_GET_MODULE_PROP:                        /* pixel, resolution, modes */
        r = reply(m, 24);
        put_be32(r, PIXELS);
        put_be32(r + 4, 16);
        put_be32(r + 8, 3);
        put_be32(r + 12, 6);
        put_be32(r + 16, 2);
        put_be32(r + 20, 2);
        break;
    case CMD_GET_DATA_POSITION_PROP:
        r = reply(m, 8);
        put_be32(r, 0);
        put_be32(r + 4, 255);
        break;
    case CMD_GET_ENTRY_COUNT_PROP: reply_be32(m, 100); break;
    case CMD_GET_ENTRY_TRANS_PROP: reply_be32(m, 100); break;
    case CMD_GET_TIMING_OFFSET_PROP:
        r = reply(m, 8);
        put_be32(r, 0);
        put_be32(r + 4, 1000);
        break;
    case CMD_GET_EXPOSURE_PROP:                      /* microseconds */
        r = reply(m, 48);
        put_double(r, 10.0);
        put_double(r + 8, 10000000.0);
        put_double(r + 16, 1.0);
        put_double(r + 24, 600.0);
        put_double(r + 32, 20000000.0);
        put_double(r + 40, 1.0);
        break;
    case CMD_GET_GAIN_PROP: reply_be32(m, 1); break;
    case CMD_GET_OFFSET_PROP:
        r = reply(m, 8);
        put_be32(r, 0);
        put_be32(r + 4, 1023);
        break;
    case CMD_GET_COOLING_PROP:
        r = reply(m, 24);
        put_double(r, -20.0);
        put_double(r + 8, 25.0);
        put_double(r + 16, 0.1);
        break;
    case CMD_GET_WAVE_LENGTH_PROP:
        r = reply(m, 8);
        put_be32(r, 340);
        put_be32(r + 4, 780);
        break;
    case CMD_GET_IMAGE_SIZE:
        r = reply(m, 8);
        put_be32(r, PIXELS);
        put_be32(r + 4, 1);
        break;
    case CMD_GET_CAPTURE_MODE: reply_be32(m, m->capture_mode); break;
    case CMD_SET_CAPTURE_MODE:
        if (len >= 2 && be16(p) <= 3) {
            m->capture_mode = be16(p);
            reply_be16(m, 1);
        } else {
            reply_be16(m, 0);
        }
        break;
    case CMD_GET_DATA_POSITION: reply_be32(m, m->data_position); break;
    case CMD_SET_DATA_POSITION: m->data_position = value; reply_be32(m, value); break;
    case CMD_GET_ENTRY_COUNT: reply_be32(m, m->data_count); break;
    case CMD_SET_ENTRY_COUNT: m->data_count = value; reply_be32(m, value); break;
    case CMD_GET_ENTRY_TRANS: reply_be32(m, m->transmit); break;
    case CMD_SET_ENTRY_TRANS: m->transmit = value; reply_be32(m, value); break;
    case CMD_GET_TIMING_OFFSET: reply_be32(m, m->trigger_offset); break;
    case CMD_SET_TIMING_OFFSET: m->trigger_offset = value; reply_be32(m, value); break;
    case CMD_GET_EXPOSURE_TIME: reply_double(m, m->exposure_time); break;
    case CMD_SET_EXPOSURE_TIME:
        if (len >= 8)
            m->exposure_time = get_double(p);
        reply_double(m, m->exposure_time);
        break;
    case CMD_GET_EXPOSURE_CYCLE: reply_double(m, m->exposure_cycle); break;
    case CMD_SET_EXPOSURE_CYCLE:
        if (len >= 8)
            m->exposure_cycle = get_double(p);
        reply_double(m, m->exposure_cycle);
        break;
    case CMD_GET_TRIGGER_MODE: reply_be32(m, m->trigger_mode); break;
    case CMD_SET_TRIGGER_MODE: m->trigger_mode = value; reply_be32(m, value); break;
    case CMD_GET_TRIGGER_POLARITY: reply_be32(m, m->trigger_polarity); break;
    case CMD_SET_TRIGGER_POLARITY: m->trigger_polarity = value; reply_be32(m, value); break;
    case CMD_GET_TRIGGER_OUTPUT: reply_be32(m, m->trigger_output); break;
    case CMD_SET_TRIGGER_OUTPUT: m->trigger_output = value; reply_be32(m, value); break;
    case CMD_GET_SUBARRAY:
        r = reply(m, 12);
        put_be16(r, m->bin_x);
        put_be16(r + 2, m->bin_y);
        put_be16(r + 4, m->pos_x);
        put_be16(r + 6, m->pos_y);
        put_be16(r + 8, m->size_x);
        put_be16(r + 10, m->size_y);
        break;
    case CMD_SET_SUBARRAY: {                         /* reply byte 1: accepted */
        uint16_t bx = len >= 12 ? be16(p) : 0, px = len >= 12 ? be16(p + 4) : 0;
        uint16_t sx = len >= 12 ? be16(p + 8) : 0;
        int ok = bx && bx <= 32 && !(bx & (bx - 1)) && sx > 0 && px + sx <= PIXELS;
        if (ok) {
            m->bin_x = bx;
            m->bin_y = be16(p + 2);
            m->pos_x = px;
            m->pos_y = be16(p + 6);
            m->size_x = sx;
            m->size_y = be16(p + 10);
        }
        r = reply(m, 2);
        r[0] = (uint8_t)ok;
        break;
    }
    case CMD_GET_GAIN: reply_be32(m, m->gain[value & 1]); break;
    case CMD_SET_GAIN:
        if (len >= 8)
            m->gain[value & 1] = be32(p + 4);
        reply_be32(m, m->gain[value & 1]);
        break;
    case CMD_GET_OFFSET: reply_be32(m, m->ad_offset); break;
    case CMD_SET_OFFSET: m->ad_offset = value; reply_be32(m, value); break;
    case CMD_GET_COEF:
        if (value <= 1) {
            r = reply(m, 48);
            for (int i = 0; i < 6; i++)
                put_double(r + i * 8, m->coef[value][i]);
        }
        break;
    case CMD_SET_COEF:
        if (value <= 1 && len >= 52) {
            for (int i = 0; i < 6; i++)
                m->coef[value][i] = get_double(p + 4 + i * 8);
            reply_be32(m, 1);
        }
        break;
    case CMD_GET_TEMPERATURE: reply_double(m, m->target_temperature); break;
    case CMD_SET_TEMPERATURE:
        if (len >= 8)
            m->target_temperature = get_double(p);
        reply_double(m, m->target_temperature);
        break;
    case CMD_GET_COOLMODE: reply_be32(m, m->cooling); break;
    case CMD_SET_COOLMODE:                           /* 2-byte reply, non-zero: accepted */
        if (value <= 1)
            m->cooling = value;
        reply_be16(m, value <= 1);
        break;
    case CMD_GET_AMBIENT:                            /* cooled to the target when cooling */
        reply_double(m, m->cooling && m->peltier ? m->target_temperature : 25.0);
        break;
    case CMD_START_CAPTURE:
        m->capture_kind = len >= 2 ? p[0] | p[1] << 8 : 0;
        m->capturing = 1;
        m->stop_requested = m->trigger_fired = m->cycles = 0;
        m->frame = 0;
        clear(&m->in1);
        clear(&m->in2);
        reply_be16(m, 1);
        break;
    case CMD_STOP_CAPTURE:
        if (m->capturing)
            m->stop_requested = 1;
        break;
    case CMD_FIRE_TRIGGER:
        m->trigger_fired = 1;
        break;
    case CMD_READ_EEPROM: {                          /* address, word count */
        uint32_t address = len >= 4 ? be16(p) : EEPROM_SIZE, bytes = len >= 4 ? be16(p + 2) * 2u : 0;
        if (address + bytes <= EEPROM_SIZE)
            memcpy(reply(m, bytes), m->eeprom + address, bytes);
        break;
    }
    case CMD_WRITE_EEPROM: {                         /* reply 0: written */
        uint32_t address = len >= 4 ? be16(p) : EEPROM_SIZE, bytes = len >= 4 ? be16(p + 2) * 2u : 0;
        int ok = address + bytes <= EEPROM_SIZE && bytes <= len - 4;
        if (ok)
            memcpy(m->eeprom + address, p + 4, bytes);
        reply_be16(m, ok ? 0 : 1);
        break;
    }
    case CMD_GET_STATUS_REQ:
        r = reply(m, 2);
        r[0] = (uint8_t)m->fw_phase;
        break;
    case CMD_GET_DEFECTIVE:
        r = reply(m, 12);
        put_be32(r, 17);
        put_be32(r + 4, 512);
        put_be32(r + 8, 1000);
        break;
    case CMD_GET_STATUS_DATA:                        /* mode, peltier, thermistor, fan, counter */
        r = reply(m, 10);
        put_be16(r, (uint16_t)m->cooling);
        put_be16(r + 2, (uint16_t)m->peltier);
        put_be16(r + 4, (uint16_t)(int16_t)((m->cooling && m->peltier ? m->target_temperature : 25.0) * 10));
        put_be16(r + 6, (uint16_t)(m->cooling && m->peltier));
        put_be16(r + 8, ++m->status_counter);
        break;
    case CMD_SHUT_DOWN_PELTIER:
        if (len >= 1)
            m->peltier = p[0] != 0;
        reply_be16(m, (uint16_t)m->peltier);
        break;
    case CMD_SET_ROM_DATA_START:
        if (!m->rom)
            m->rom = malloc(ROM_SIZE);
        memset(m->rom, 0xFF, ROM_SIZE);
        m->fw_data_size = 0;
        m->fw_phase = FW_RECEIVING;
        reply_be16(m, 1);
        break;
    case CMD_SET_ROM_DATA:
        if (m->fw_phase == FW_RECEIVING)
            store_srecord(m, (const char *)p, len);
        reply_be16(m, m->fw_phase == FW_RECEIVING);
        break;
    case CMD_SET_FIRM_RW_START:
        if (m->fw_phase == FW_RECEIVING)
            m->fw_phase = FW_WRITER;
        reply_be16(m, m->fw_phase == FW_WRITER);
        break;
    case CMD_SET_FIRM_RW_DATA: reply_be16(m, m->fw_phase == FW_WRITER); break;
    case CMD_GET_FIRM_RW_CTL:
        if (m->fw_phase == FW_WRITER) {
            m->fw_phase = FW_UPDATING;
            m->fw_polls = 0;
        }
        break;
    case CMD_GET_BOOT_VERSION:
        put_text(reply(m, 32), "BOOT30000 1.00", 32, 0xFF);
        break;
    default:
        break;
    }
}

/* ---- capture ----------------------------------------------------------------------------- */

static message *status_word(uint16_t status)
{
    message *msg = new_message(2);
    put_be16(msg->data, status);
    return msg;
}

/* Queues one capture cycle: status on IN1, header and frames on IN2, readout time on IN1.
 * A single capture sends its data count in cycles of at most one transfer (transmit frames). */
static void queue_cycle(module *m)
{
    int frames = m->capture_kind == 1 ? m->transmit : m->data_count;
    if (m->capture_kind == 0)
        frames = m->data_count - (int)m->frame < m->transmit ? m->data_count - (int)m->frame : m->transmit;
    uint32_t readout = 100 + 2u * m->size_x;
    if (frames < 1)
        frames = 1;
    if (frames > 100)
        frames = 100;
    push(&m->in1, status_word(0x0280));

    message *header = new_message(512);
    uint8_t *h = header->data;
    put_le16(h, 0x0280);
    put_le16(h + 2, PIXELS);
    put_le16(h + 4, 1);
    put_le16(h + 6, 512);
    put_le16(h + 8, (uint16_t)m->capture_kind);
    put_le16(h + 10, (uint16_t)m->trigger_mode);
    put_le16(h + 12, (uint16_t)m->trigger_polarity);
    put_le16(h + 64, m->pos_x);
    put_le16(h + 66, m->size_x);
    put_le16(h + 68, (uint16_t)m->transmit);
    put_le16(h + 70, m->pos_x);
    put_le32(h + 108, (uint32_t)m->cycles);
    for (int f = 0; f < frames; f++)
        put_le32(h + 112 + f * 4, m->frame + f + 1);
    push(&m->in2, header);

    double level = m->exposure_time / 100.0 * (1 + m->gain[0]) * m->gain[1];
    for (int f = 0; f < frames; f++, m->frame++) {
        message *msg = new_message(PIXELS * 2);
        for (int i = 0; i < PIXELS; i++) {
            double v = 0;
            if (i >= m->pos_x && i < m->pos_x + m->size_x)
                v = level + (i - m->pos_x) / m->bin_x + m->frame;
            put_le16(msg->data + i * 2, (uint16_t)(v > 65535 ? 65535 : v));
        }
        push(&m->in2, msg);
    }

    message *time = new_message(6);
    put_be16(time->data, 0x0480);
    put_be16(time->data + 2, (uint16_t)(readout >> 16));
    put_be16(time->data + 4, (uint16_t)readout);
    push(&m->in1, time);
    m->cycles++;
    if (m->capture_kind == 0 && (int)m->frame >= m->data_count)
        m->capturing = 0;                            /* single: all frames sent */
    if (m->capture_kind == 2)
        m->trigger_fired = 0;                        /* trigger: one cycle per trigger */
}

/* What the module has for a read of IN1 when nothing is queued; called with the lock held. */
static message *next_in1(module *m)
{
    if (m->capturing && m->stop_requested) {
        m->capturing = 0;
        return status_word(0x0180);                  /* cancelled */
    }
    if (m->reply) {
        message *msg = m->reply;
        m->reply = NULL;
        return msg;
    }
    if (!m->capturing)
        return NULL;
    if (m->capture_kind == 2 && !m->trigger_fired) {
        pthread_mutex_unlock(&lock);
        usleep(1000);
        pthread_mutex_lock(&lock);
        return status_word(0x0080);                  /* keep waiting */
    }
    /* expose: one cycle in continuous mode, the exposure time otherwise */
    double wait_us = m->capture_kind == 1 ? m->exposure_cycle : m->exposure_time;
    pthread_mutex_unlock(&lock);
    usleep((useconds_t)(wait_us < 1e6 ? wait_us : 1e6));
    pthread_mutex_lock(&lock);
    if (m->stop_requested) {
        m->capturing = 0;
        return status_word(0x0180);
    }
    queue_cycle(m);
    return pop(&m->in1);
}

/* ---- setupapi.dll ------------------------------------------------------------------------ */

typedef struct {
    int cbSize;
    uint8_t guid[16];
    int flags;
    void *reserved;
} interface_data;

void *SetupDiGetClassDevs(const void *guid, const void *enumerator, void *parent, int flags)
{
    (void)guid; (void)enumerator; (void)parent; (void)flags;
    pthread_mutex_lock(&lock);
    init_modules();
    pthread_mutex_unlock(&lock);
    return (void *)0x5E7;
}

int SetupDiEnumDeviceInterfaces(void *set, void *info, const uint8_t *guid, int index, interface_data *data)
{
    (void)set; (void)info;
    if (index < 0 || index >= module_count) {
        errno = ERROR_NO_MORE_ITEMS;
        return 0;
    }
    memcpy(data->guid, guid, 16);
    data->flags = 1;
    data->reserved = (void *)(intptr_t)(index + 1);
    return 1;
}

int SetupDiGetDeviceInterfaceDetail(void *set, interface_data *data, uint8_t *detail, int size, int *required, void *info)
{
    (void)set; (void)info;
    char path[128];
    device_path((int)(intptr_t)data->reserved - 1, path, sizeof path);
    int needed = 4 + (int)strlen(path) + 1;
    if (required)
        *required = needed;
    if (!detail || size < needed) {
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    memcpy(detail + 4, path, strlen(path) + 1);
    return 1;
}

int SetupDiDestroyDeviceInfoList(void *set)
{
    (void)set;
    return 1;
}

/* ---- kernel32.dll ------------------------------------------------------------------------ */

void *CreateFile(const char *name, uint32_t access, uint32_t share, void *security, uint32_t disposition, int flags, int template_file)
{
    (void)access; (void)share; (void)security; (void)disposition; (void)flags; (void)template_file;
    char path[128];
    for (int i = 0; i < module_count; i++) {
        device_path(i, path, sizeof path);
        if (name && strcasecmp(name, path) == 0)
            return (void *)(intptr_t)(HANDLE_BASE + i);
    }
    errno = 2;
    return (void *)(intptr_t)-1;
}

int CloseHandle(void *handle)
{
    (void)handle;
    return 1;
}

int QueryPerformanceFrequency(int64_t *frequency)
{
    *frequency = 1000000000LL;
    return 1;
}

int QueryPerformanceCounter(int64_t *counter)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    *counter = (int64_t)ts.tv_sec * 1000000000LL + ts.tv_nsec;
    return 1;
}

/* ---- user32.dll -------------------------------------------------------------------------- */

void *RegisterDeviceNotification(void *recipient, void *filter, int flags)
{
    (void)recipient; (void)filter; (void)flags;
    return (void *)1;
}

int UnregisterDeviceNotification(void *handle)
{
    (void)handle;
    return 1;
}

/* ---- winusb.dll -------------------------------------------------------------------------- */

typedef struct {
    int PipeType;
    uint8_t PipeId;
    uint16_t MaximumPacketSize;
    uint8_t Interval;
} pipe_information;

typedef struct __attribute__((packed)) {
    uint8_t RequestType, Request;
    uint16_t Value, Index, Length;
} setup_packet;

static module *module_of(winusb_handle *h)
{
    return h && h->valid && h->module < module_count ? &modules[h->module] : NULL;
}

int WinUsb_Initialize(void *file, winusb_handle **handle)
{
    intptr_t index = (intptr_t)file - HANDLE_BASE;
    if (index < 0 || index >= module_count)
        return 0;
    winusb_handle *h = calloc(1, sizeof *h);
    h->module = (int)index;
    h->valid = 1;
    *handle = h;
    return 1;
}

int WinUsb_Free(winusb_handle *h)
{
    if (!h || !h->valid)
        return 0;
    h->valid = 0;                                    /* kept, so a stale handle stays invalid */
    return 1;
}

int WinUsb_GetDescriptor(winusb_handle *h, uint8_t type, uint8_t index, uint16_t language, uint8_t *buffer, uint32_t length, uint32_t *transferred)
{
    (void)index; (void)language;
    static const uint8_t device[18] = { 18, 1, 0x00, 0x02, 0xFF, 0, 0, 64, 0xFE, 0xFF, 0x01, 0x00, 0x00, 0x01, 1, 2, 3, 1 };
    if (!module_of(h) || type != 1 || length < sizeof device)
        return 0;
    memcpy(buffer, device, sizeof device);
    *transferred = sizeof device;
    return 1;
}

int WinUsb_QueryInterfaceSettings(winusb_handle *h, uint8_t alternate, uint8_t *descriptor)
{
    static const uint8_t interface[9] = { 9, 4, 0, 0, 3, 0xFF, 0, 0, 0 };
    if (!module_of(h) || alternate != 0)
        return 0;
    memcpy(descriptor, interface, sizeof interface);
    return 1;
}

int WinUsb_QueryPipe(winusb_handle *h, uint8_t alternate, uint8_t index, pipe_information *info)
{
    static const uint8_t ids[3] = { PIPE_OUT, PIPE_IN1, PIPE_IN2 };
    if (!module_of(h) || alternate != 0 || index >= 3)
        return 0;
    info->PipeType = 2;                              /* bulk */
    info->PipeId = ids[index];
    info->MaximumPacketSize = 512;
    info->Interval = 0;
    return 1;
}

int WinUsb_WritePipe(winusb_handle *h, uint8_t pipe, const uint8_t *buffer, uint32_t length, uint32_t *written, void *overlapped)
{
    (void)overlapped;
    pthread_mutex_lock(&lock);
    module *m = module_of(h);
    if (!m || pipe != PIPE_OUT || length < 8) {
        pthread_mutex_unlock(&lock);
        return 0;
    }
    uint32_t payload = be32(buffer + 4);
    if (payload > length - 8)
        payload = length - 8;
    command(h->module, be32(buffer), buffer + 8, payload);
    *written = length;
    pthread_mutex_unlock(&lock);
    return 1;
}

int WinUsb_ReadPipe(winusb_handle *h, uint8_t pipe, uint8_t *buffer, uint32_t length, uint32_t *transferred, void *overlapped)
{
    (void)overlapped;
    message *msg = NULL;
    *transferred = 0;
    pthread_mutex_lock(&lock);
    module *m = module_of(h);
    if (m && pipe == PIPE_IN1)
        msg = m->in1.head ? pop(&m->in1) : next_in1(m);
    else if (m && pipe == PIPE_IN2)
        msg = pop(&m->in2);
    pthread_mutex_unlock(&lock);
    if (!msg)
        return 0;
    *transferred = msg->len < length ? msg->len : length;
    memcpy(buffer, msg->data, *transferred);
    free(msg);
    return 1;
}

int WinUsb_ResetPipe(winusb_handle *h, uint8_t pipe, void *overlapped)
{
    (void)overlapped;
    pthread_mutex_lock(&lock);
    module *m = module_of(h);
    if (m && pipe == PIPE_IN1)
        clear(&m->in1);
    else if (m && pipe == PIPE_IN2)
        clear(&m->in2);
    pthread_mutex_unlock(&lock);
    return m != NULL;
}

/* Vendor requests: an IN request reads the module's status data, an OUT request is taken.
 * As on Windows, no more bytes move than the setup packet's length asks for. */
int WinUsb_ControlTransfer(winusb_handle *h, setup_packet setup, uint8_t *buffer, uint32_t length, uint32_t *transferred, void *overlapped)
{
    (void)overlapped;
    pthread_mutex_lock(&lock);
    module *m = module_of(h);
    if (length > setup.Length)
        length = setup.Length;
    if (m && (setup.RequestType & 0x80)) {
        for (uint32_t i = 0; i < length; i++)
            buffer[i] = i == 0 ? (uint8_t)m->cooling : i == 1 ? (uint8_t)m->peltier : 0;
    }
    *transferred = m ? length : 0;
    pthread_mutex_unlock(&lock);
    return m != NULL;
}
