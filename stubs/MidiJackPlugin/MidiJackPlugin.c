/* Stand-in for the MidiJack native plugin: reads a raw MIDI device named by the
   environment variable MIDIJACK_DEVICE (a Linux raw MIDI node such as
   /dev/snd/midiC1D0, a FIFO or a regular file of raw bytes). */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define ENDPOINT_ID 1u
#define QUEUE_SIZE 256

typedef struct { uint64_t items[QUEUE_SIZE]; int head, count; } Queue;

static int fd = -1, writable, regular;
static char path[4096];
static Queue incoming, sent;
static uint8_t status, pending[2];
static int ndata, in_sysex;

static int push(Queue *q, uint64_t v)
{
    if (q->count == QUEUE_SIZE) return 0;
    q->items[(q->head + q->count++) % QUEUE_SIZE] = v;
    return 1;
}

static uint64_t pop(Queue *q)
{
    if (q->count == 0) return 0;
    uint64_t v = q->items[q->head];
    q->head = (q->head + 1) % QUEUE_SIZE;
    q->count--;
    return v;
}

static uint64_t pack(uint32_t source, uint8_t st, uint8_t d1, uint8_t d2)
{
    return source | (uint64_t)st << 32 | (uint64_t)d1 << 40 | (uint64_t)d2 << 48;
}

static void close_device(void)
{
    if (fd >= 0) close(fd);
    fd = -1;
    path[0] = 0;
    status = 0;
    ndata = in_sysex = 0;
}

/* Opens the device named by MIDIJACK_DEVICE, reopening when the name changed. */
static void sync_device(void)
{
    const char *name = getenv("MIDIJACK_DEVICE");
    if (fd >= 0 && name && strcmp(name, path) == 0) return;
    close_device();
    if (!name || !*name || strlen(name) >= sizeof path) return;
    writable = 1;
    fd = open(name, O_RDWR | O_NONBLOCK);
    if (fd < 0) {
        writable = 0;
        fd = open(name, O_RDONLY | O_NONBLOCK);
    }
    if (fd < 0) return;
    struct stat st;
    regular = fstat(fd, &st) == 0 && S_ISREG(st.st_mode);
    strcpy(path, name);
}

static void parse(uint8_t b)
{
    if (b >= 0xF8) return;                  /* system realtime */
    if (b >= 0x80) {
        in_sysex = b == 0xF0;
        status = b < 0xF0 ? b : 0;          /* system common cancels running status */
        ndata = 0;
        return;
    }
    if (in_sysex || status == 0) return;
    pending[ndata++] = b;
    int need = (status & 0xE0) == 0xC0 ? 1 : 2;
    if (ndata < need) return;
    push(&incoming, pack(ENDPOINT_ID, status, pending[0], need == 2 ? pending[1] : 0));
    ndata = 0;
}

static void read_device(void)
{
    uint8_t buf[256];
    while (fd >= 0) {
        ssize_t n = read(fd, buf, sizeof buf);
        if (n < 0 && errno == EINTR) continue;
        if (n < 0 && errno != EAGAIN) close_device();
        if (n <= 0) return;
        for (ssize_t i = 0; i < n; i++) parse(buf[i]);
    }
}

int MidiJackCountEndpoints(void)
{
    sync_device();
    return fd >= 0;
}

uint64_t MidiJackDequeueIncomingData(void)
{
    sync_device();
    read_device();
    return pop(&incoming);
}

uint32_t MidiJackGetEndpointIDAtIndex(int index)
{
    sync_device();
    return index == 0 && fd >= 0 ? ENDPOINT_ID : 0;
}

const char *MidiJackGetEndpointName(uint32_t id)
{
    return id == ENDPOINT_ID && fd >= 0 ? path : "";
}

uint32_t MidiJackSendData(uint32_t dist, uint32_t data)
{
    uint8_t msg[3] = { data & 0xFF, data >> 8 & 0xFF, data >> 16 & 0xFF };
    sync_device();
    if (fd >= 0 && writable && !regular) {
        ssize_t n = write(fd, msg, (msg[0] & 0xE0) == 0xC0 ? 2 : 3);
        (void)n;
    }
    return push(&sent, pack(dist, msg[0], msg[1], msg[2]));
}

uint64_t MidiJackDequeueSendData(void)
{
    return pop(&sent);
}
