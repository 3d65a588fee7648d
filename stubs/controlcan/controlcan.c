/* Stand-in for the USB-CAN adapter's libcontrolcan.so (the VCI API exactly as 004's CanCommunication declares it).
 * No adapter: behind the two channels sit plain simulated CAN nodes.
 *   drive channel 0: drives 1-8, steering encoders 9-12;
 *   the other channel: arm drives 20-21, the ultrasonic controller (0x301 in, 0x401/0x6DF/0x6E0 out).
 * Drives: NMT start/stop/pre-operational/reset, the CiA-402 control-word sequence (0x06, 0x07, 0x0F, fault
 * reset 0x86), TPDO 0x180+n [status][error][mode][current] and 0x280+n [position][velocity] every period while
 * operational, velocity = the commanded one while enabled, position integrated; node-guarding replies (RTR
 * 0x700+n) with the toggle bit. CONTROLCAN_STARTUP_FAULT=<hex code> starts every drive in fault with that EMCY code.
 * Encoders: each module turns at (vRight - vLeft) / track from its two wheel speeds (wheel diameter 85 mm, reduction
 * ratio 8, track 160 mm); counts = (180 + angle) / 360 * 5 * 4096.
 * Ultrasonic: query reply, matrix-setting echo, then matrix distances (cm) every 100 ms, read from the list
 * CONTROLCAN_ULTRASONIC_CM, default 200 each. */
#include <math.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef struct {
    uint32_t ID, TimeStamp;
    uint8_t TimeFlag, SendType, RemoteFlag, ExternFlag, DataLen, Data[8], Reserved[3];
} VCI_CAN_OBJ;
typedef struct {
    uint32_t AccCode, AccMask, Reserved;
    uint8_t Filter, Timing0, Timing1, Mode;
} VCI_INIT_CONFIG;
_Static_assert(sizeof(VCI_CAN_OBJ) == 24, "CAN_OBJ is 24 bytes");
_Static_assert(sizeof(VCI_INIT_CONFIG) == 16, "INIT_CONFIG is 16 bytes");

#define ERR 0xFFFFFFFFu
#define QUEUE 4096
#define NDRIVE 10
enum { SOD = 0x0240, RTSO = 0x0221, SWITCHED_ON = 0x0223, ENABLED = 0x0227, FAULT = 0x0208 };

typedef struct { VCI_CAN_OBJ q[QUEUE]; int head, count, started; } channel_t;
typedef struct {
    int node, ch;
    uint8_t nmt, toggle, last_cw;
    int8_t mode;
    uint16_t status, error;
    int32_t command, velocity;
    double position;
} drive_t;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int opened;
static channel_t chans[2];
static drive_t drives[NDRIVE];
static double angle[4], t_last, t_open, t_pdo, t_sonic;
static int drive_ch, sonic_matrix, sonic_probes;

static double now_s(void) { struct timespec t; clock_gettime(CLOCK_MONOTONIC, &t); return t.tv_sec + t.tv_nsec * 1e-9; }

static void push(int ch, uint32_t id, const uint8_t *data, int len)
{
    channel_t *c = &chans[ch];
    if (!c->started || c->count == QUEUE) return; /* a full receive buffer drops the newest frame */
    VCI_CAN_OBJ *f = &c->q[(c->head + c->count++) % QUEUE];
    memset(f, 0, sizeof *f);
    f->ID = id; f->DataLen = (uint8_t)len; f->TimeFlag = 1;
    f->TimeStamp = (uint32_t)((now_s() - t_open) * 10000.0); /* 0.1 ms units */
    memcpy(f->Data, data, len);
}
static void put16(uint8_t *p, uint16_t v) { p[0] = v; p[1] = v >> 8; }
static void put32(uint8_t *p, uint32_t v) { p[0] = v; p[1] = v >> 8; p[2] = v >> 16; p[3] = v >> 24; }

static void power_on(drive_t *d)
{
    unsigned fault = (unsigned)strtoul(getenv("CONTROLCAN_STARTUP_FAULT") ? getenv("CONTROLCAN_STARTUP_FAULT") : "0", NULL, 16);
    d->nmt = 0x7F; d->toggle = 0; d->last_cw = 0; d->mode = 0; d->command = d->velocity = 0; d->position = 0;
    d->status = fault ? FAULT : SOD; d->error = (uint16_t)fault;
}

static void reset_all(void)
{
    memset(chans, 0, sizeof chans);
    drive_ch = 0;
    for (int i = 0; i < NDRIVE; i++) {
        drives[i].node = i < 8 ? i + 1 : i + 12;
        drives[i].ch = i < 8 ? drive_ch : 1 - drive_ch;
        power_on(&drives[i]);
    }
    memset(angle, 0, sizeof angle);
    sonic_matrix = 0; sonic_probes = 0;
    t_open = t_last = t_pdo = t_sonic = now_s();
}

static drive_t *find(int ch, int node)
{
    for (int i = 0; i < NDRIVE; i++) if (drives[i].ch == ch && drives[i].node == node) return &drives[i];
    return NULL;
}

/* CiA-402 device control: the state a control word leads to from the current one. */
static void control(drive_t *d, uint16_t cw)
{
    int rising_reset = (cw & 0x80) && !(d->last_cw & 0x80);
    d->last_cw = (uint8_t)cw;
    if (d->status == FAULT) { if (rising_reset) { d->status = SOD; d->error = 0; } return; }
    if ((cw & 0x02) == 0 || (cw & 0x06) == 0x02) d->status = SOD;            /* disable voltage / quick stop */
    else if ((cw & 0x87) == 0x06) d->status = RTSO;                           /* shutdown */
    else if ((cw & 0x8F) == 0x07 && d->status != SOD) d->status = SWITCHED_ON; /* switch on / disable operation */
    else if ((cw & 0x8F) == 0x0F && (d->status == SWITCHED_ON || d->status == ENABLED)) d->status = ENABLED;
}

static double wheel_speed(const drive_t *d) /* m/s of the motor's wheel, in the motor's own sense */
{
    double rpm = d->velocity * 1875.0 / 33554432.0;
    return rpm * M_PI * 85 / 8 / 60000.0;
}

static void read_distances(uint8_t *cm)
{
    char buf[512] = "";
    const char *list = getenv("CONTROLCAN_ULTRASONIC_CM");
    if (list) snprintf(buf, sizeof buf, "%s", list);
    char *p = buf;
    for (int i = 0; i < 12; i++) {
        char *end; long v = strtol(p, &end, 10);
        if (end == p) { cm[i] = i == 0 || !list ? 200 : cm[i - 1]; continue; }
        cm[i] = (uint8_t)(v < 0 ? 0 : v > 255 ? 255 : v);
        p = end; while (*p == ',' || *p == ' ' || *p == '\n' || *p == '\t' || *p == ';') p++;
    }
}

/* Brings the simulation up to now: integrates velocities and steering, and sends the periodic frames. */
static void advance(void)
{
    double t = now_s(), dt = t - t_last;
    t_last = t;
    for (int i = 0; i < NDRIVE; i++) {
        drive_t *d = &drives[i];
        d->velocity = d->status == ENABLED && d->nmt == 5 && d->mode == -3 ? d->command : 0;
        d->position += d->velocity * 1875.0 / 33554432.0 / 60.0 * 65536.0 * dt;
    }
    double track = 0.160;
    for (int m = 0; m < 4; m++) /* left wheel = +motor 2m+1, right wheel = -motor 2m+2 (the cart's direction signs) */
        angle[m] += (-wheel_speed(&drives[2 * m + 1]) - wheel_speed(&drives[2 * m])) / track * 180.0 / M_PI * dt;
    double period = 0.020;
    if (t - t_pdo >= period) {
        t_pdo = t;
        uint8_t p[8];
        for (int i = 0; i < NDRIVE; i++) {
            drive_t *d = &drives[i];
            if (d->nmt != 5) continue;
            memset(p, 0, 8);
            put16(p, d->status); put16(p + 2, d->error); p[4] = (uint8_t)d->mode; put16(p + 5, 0);
            push(d->ch, 0x180 + d->node, p, 8);
            put32(p, (uint32_t)(int32_t)llround(d->position)); put32(p + 4, (uint32_t)d->velocity);
            push(d->ch, 0x280 + d->node, p, 8);
        }
        /* encoder nodes 9-12 = LF, RF, LR, RR; modules in drive order LF(1,2), RF(3,4), LR(5,6), RR(7,8) */
        double zero = 180;
        for (int m = 0; m < 4; m++) {
            memset(p, 0, 8);
            put32(p, (uint32_t)llround((zero + angle[m]) / 360.0 * 5.0 * 4096.0));
            push(drive_ch, 0x189 + m, p, 4);
        }
    }
    if (sonic_matrix && t - t_sonic >= 0.1) {
        t_sonic = t;
        uint8_t cm[12], p[8] = {0};
        read_distances(cm);
        push(1 - drive_ch, 0x6DF, cm, 8);
        if (sonic_probes > 8) { memcpy(p, cm + 8, 4); push(1 - drive_ch, 0x6E0, p, 8); }
    }
}

static void receive_frame(int ch, const VCI_CAN_OBJ *f)
{
    const uint8_t *b = f->Data;
    if (f->ExternFlag) return;
    if (f->RemoteFlag) { /* node guarding */
        drive_t *d = f->ID > 0x700 ? find(ch, (int)(f->ID - 0x700)) : NULL;
        if (!d) return;
        uint8_t reply = (uint8_t)(d->nmt | d->toggle);
        d->toggle ^= 0x80;
        push(ch, f->ID, &reply, 1);
        return;
    }
    if (f->ID == 0 && f->DataLen >= 2) { /* NMT */
        for (int i = 0; i < NDRIVE; i++) {
            drive_t *d = &drives[i];
            if (d->ch != ch || (b[1] && b[1] != d->node)) continue;
            if (b[0] == 1) d->nmt = 5;
            else if (b[0] == 2) d->nmt = 4;
            else if (b[0] == 0x80) d->nmt = 0x7F;
            else if (b[0] == 0x81 || b[0] == 0x82) { power_on(d); d->status = SOD; d->error = 0; }
        }
        return;
    }
    if (f->ID > 0x200 && f->ID <= 0x27F && f->DataLen == 8) { /* RPDO [cw][mode][velocity][0] */
        drive_t *d = find(ch, (int)(f->ID - 0x200));
        if (!d || d->nmt != 5) return;
        d->mode = (int8_t)b[2];
        d->command = (int32_t)(b[3] | b[4] << 8 | b[5] << 16 | (uint32_t)b[6] << 24);
        control(d, (uint16_t)(b[0] | b[1] << 8));
        return;
    }
    if (f->ID == 0x301 && ch != drive_ch && f->DataLen == 8) { /* ultrasonic controller */
        static const uint8_t query[8] = {0xE8, 0x01, 0x01, 0xE8, 0, 0, 0, 0}, matrix[6] = {0xE8, 0x99, 0xAD, 0x4C, 0x4C, 0x60};
        if (!memcmp(b, query, 8)) { uint8_t r[8] = {0xE8, 0x01}; push(ch, 0x401, r, 8); }
        else if (!memcmp(b, matrix, 6) && ((b[6] == 0x17 && b[7] == 0xAB) || (b[6] == 0x19 && b[7] == 0xA5))) {
            push(ch, 0x401, b, 8);
            sonic_matrix = 1; sonic_probes = b[6] == 0x17 ? 8 : 12;
        }
    }
}

static int valid(uint32_t type, uint32_t index) { return type > 0 && index == 0; }
static int channel_ok(uint32_t type, uint32_t index, uint32_t ch) { return opened && valid(type, index) && ch < 2; }

uint32_t VCI_OpenDevice(uint32_t type, uint32_t index, uint32_t reserved)
{
    (void)reserved;
    pthread_mutex_lock(&lock);
    uint32_t r = 0;
    if (valid(type, index) && !opened) { reset_all(); opened = 1; r = 1; }
    pthread_mutex_unlock(&lock);
    return r;
}

uint32_t VCI_CloseDevice(uint32_t type, uint32_t index)
{
    pthread_mutex_lock(&lock);
    uint32_t r = opened && valid(type, index);
    if (r) opened = 0;
    pthread_mutex_unlock(&lock);
    return r;
}

uint32_t VCI_InitCAN(uint32_t type, uint32_t index, uint32_t ch, VCI_INIT_CONFIG *config)
{
    pthread_mutex_lock(&lock);
    /* only 500 kbit/s (Timing0 0x00, Timing1 0x1C) matches the simulated bus */
    uint32_t r = channel_ok(type, index, ch) && config && config->Timing0 == 0x00 && config->Timing1 == 0x1C && config->Mode <= 2;
    pthread_mutex_unlock(&lock);
    return r;
}

uint32_t VCI_StartCAN(uint32_t type, uint32_t index, uint32_t ch)
{
    pthread_mutex_lock(&lock);
    uint32_t r = channel_ok(type, index, ch);
    if (r) chans[ch].started = 1;
    pthread_mutex_unlock(&lock);
    return r;
}

uint32_t VCI_Transmit(uint32_t type, uint32_t index, uint32_t ch, VCI_CAN_OBJ *frames, uint32_t count)
{
    pthread_mutex_lock(&lock);
    uint32_t sent = 0;
    if (channel_ok(type, index, ch) && chans[ch].started && frames) {
        advance();
        for (; sent < count; sent++) {
            if (frames[sent].DataLen > 8) break;
            receive_frame((int)ch, &frames[sent]);
        }
    }
    pthread_mutex_unlock(&lock);
    return sent;
}

uint32_t VCI_GetReceiveNum(uint32_t type, uint32_t index, uint32_t ch)
{
    pthread_mutex_lock(&lock);
    uint32_t r = ERR;
    if (channel_ok(type, index, ch) && chans[ch].started) { advance(); r = (uint32_t)chans[ch].count; }
    pthread_mutex_unlock(&lock);
    return r;
}

uint32_t VCI_Receive(uint32_t type, uint32_t index, uint32_t ch, VCI_CAN_OBJ *frames, uint32_t len, int wait_ms)
{
    (void)wait_ms;
    pthread_mutex_lock(&lock);
    uint32_t n = ERR;
    if (channel_ok(type, index, ch) && chans[ch].started && frames) {
        advance();
        channel_t *c = &chans[ch];
        for (n = 0; n < len && c->count > 0; n++, c->count--, c->head = (c->head + 1) % QUEUE) frames[n] = c->q[c->head];
    }
    pthread_mutex_unlock(&lock);
    return n;
}
