/* A stand-in for the BASS audio library (un4seen), written for this project; it plays nothing aloud.
 * It has only the BASS_* entry points Media/Bass.cs declares. BASS_StreamCreateURL opens an http
 * stream with plain sockets (https gives BASS_ERROR_SSL), reads its ICY headers, and a thread reads
 * the stream, taking the StreamTitle out of the ICY metadata and firing the channel's syncs (meta,
 * stall, download, end, free). The audio bytes are read and dropped where a sound device would
 * play them. Built into libbass.so beside the program by stubs/bass/bass.targets. */
#include <errno.h>
#include <fcntl.h>
#include <netdb.h>
#include <poll.h>
#include <pthread.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <stdio.h>
#include <sys/socket.h>
#include <time.h>
#include <unistd.h>

typedef unsigned int DWORD;
typedef void SYNCPROC(DWORD handle, DWORD channel, DWORD data, void *user);

enum { OK = 0, E_MEM = 1, E_FILEOPEN = 2, E_HANDLE = 5, E_INIT = 8, E_SSL = 10, E_ALREADY = 14,
       E_ILLPARAM = 20, E_NOTAVAIL = 37, E_NONET = 32, E_TIMEOUT = 40, E_FILEFORM = 41, E_PROTOCOL = 48 };
enum { SYNC_END = 2, SYNC_META = 4, SYNC_STALL = 6, SYNC_DOWNLOAD = 7, SYNC_FREE = 8 };
enum { TAG_HTTP = 3, TAG_ICY = 4, TAG_META = 5 };
#define STREAM_AUTOFREE 0x40000
#define STALL_MS 3000   /* no data for this long is when a real player's buffer would run dry */
#define MAX_CH 64
#define MAX_SYNC 16

typedef struct { DWORD handle, type; SYNCPROC *proc; void *user; } Sync;
typedef struct {
    DWORD handle, flags;
    int fd, icy, playing, stalled, ended, dead;
    int metaint, readtimeout;
    char heads[8192];   /* header lines, each NUL-terminated, then an empty one */
    char meta[2][4081]; /* the last two metadata blocks; cur is the newer, so a reader isn't torn */
    int cur, nsync;
    Sync sync[MAX_SYNC];
} Chan;

static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t cv = PTHREAD_COND_INITIALIZER;
static Chan *chans[MAX_CH];
static DWORD next_handle = 0x10000;
static int inited, timeout_ms = 5000, readtimeout_ms = 0, playlist = 0;
static char agent[256] = "BASS/2.4";
static __thread int err;

static int fail(int code) { err = code; return 0; }
static long now_ms(void)
{
    struct timespec t; clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec * 1000L + t.tv_nsec / 1000000;
}

/* The channel with this handle, under mu; null (and E_HANDLE) when there is none. */
static Chan *find(DWORD h)
{
    for (int i = 0; i < MAX_CH; i++) if (chans[i] && chans[i]->handle == h) return chans[i];
    err = E_HANDLE;
    return NULL;
}

/* Takes the channel out of the table and wakes its thread, which fires SYNC_FREE and frees it. */
static void drop(Chan *c)
{
    for (int i = 0; i < MAX_CH; i++) if (chans[i] == c) chans[i] = NULL;
    c->dead = 1;
    shutdown(c->fd, SHUT_RDWR);
    pthread_cond_broadcast(&cv);
}

/* Calls the channel's syncs of one type, outside the lock, on the channel's thread. */
static void fire(Chan *c, DWORD type, DWORD data)
{
    Sync s[MAX_SYNC]; int n = 0;
    pthread_mutex_lock(&mu);
    for (int i = 0; i < c->nsync; i++) if (c->sync[i].type == type) s[n++] = c->sync[i];
    pthread_mutex_unlock(&mu);
    for (int i = 0; i < n; i++) s[i].proc(s[i].handle, c->handle, data, s[i].user);
}

/* Waits for fd to be readable (or writable) for up to ms; 0 on timeout. */
static int wait_fd(int fd, short ev, int ms)
{
    struct pollfd p = { fd, ev, 0 };
    return poll(&p, 1, ms > 0 ? ms : -1) > 0;
}

/* Connects to host:port within the connect timeout; -1 with err set when it can't. */
static int dial(const char *host, const char *port)
{
    struct addrinfo hint = { 0 }, *ai, *a;
    hint.ai_socktype = SOCK_STREAM;
    if (getaddrinfo(host, port, &hint, &ai)) { err = E_FILEOPEN; return -1; }
    int fd = -1;
    err = E_FILEOPEN;
    for (a = ai; a && fd < 0; a = a->ai_next) {
        fd = socket(a->ai_family, SOCK_STREAM, 0);
        if (fd < 0) continue;
        fcntl(fd, F_SETFL, O_NONBLOCK);
        int e = connect(fd, a->ai_addr, a->ai_addrlen) ? errno : 0;
        if (e == EINPROGRESS) {
            socklen_t l = sizeof e;
            if (!wait_fd(fd, POLLOUT, timeout_ms)) e = ETIMEDOUT;
            else getsockopt(fd, SOL_SOCKET, SO_ERROR, &e, &l);
        }
        if (e) { err = e == ETIMEDOUT ? E_TIMEOUT : e == ENETUNREACH ? E_NONET : E_FILEOPEN; close(fd); fd = -1; }
    }
    freeaddrinfo(ai);
    return fd;
}

/* Sends the request and reads the response headers into c->heads; the HTTP status, or 0 with err
 * set. A redirect's target is copied into loc. */
static int request(Chan *c, const char *url, char *loc, size_t locsize)
{
    char host[256], port[8] = "80", req[2048];
    const char *p = url + 7, *path = strchr(p, '/');
    size_t hl = path ? (size_t)(path - p) : strlen(p);
    if (!path) path = "/";
    if (hl >= sizeof host) return fail(E_FILEOPEN);
    memcpy(host, p, hl); host[hl] = 0;
    char *colon = strrchr(host, ':'), *h = host;
    if (colon && !strchr(colon, ']')) { *colon = 0; snprintf(port, sizeof port, "%s", colon + 1); }
    if (*h == '[') { h++; h[strcspn(h, "]")] = 0; }   /* an IPv6 literal */
    snprintf(req, sizeof req, "GET %s HTTP/1.0\r\nHost: %.*s\r\nUser-Agent: %s\r\nAccept: */*\r\n"
             "Icy-MetaData: 1\r\nConnection: close\r\n\r\n", path, (int)hl, p, agent);
    if ((c->fd = dial(h, port)) < 0) return 0;
    fcntl(c->fd, F_SETFL, 0);
    if (send(c->fd, req, strlen(req), MSG_NOSIGNAL) < 0) return fail(E_FILEOPEN);

    /* Headers are read a byte at a time, so the stream's first bytes stay in the socket. */
    size_t n = 0; char ch;
    for (;;) {
        if (!wait_fd(c->fd, POLLIN, timeout_ms)) return fail(E_TIMEOUT);
        if (recv(c->fd, &ch, 1, 0) != 1) return fail(E_FILEOPEN);
        if (ch == '\r') continue;
        if (n + 2 >= sizeof c->heads) return fail(E_FILEFORM);
        if (ch != '\n') { c->heads[n++] = ch; continue; }
        if (n == 0 || c->heads[n - 1] == 0) break;   /* an empty line ends the headers */
        c->heads[n++] = 0;
    }
    c->heads[n] = 0;
    c->icy = !strncmp(c->heads, "ICY", 3);
    int status = 0;
    if (sscanf(c->heads, "%*s %d", &status) != 1) return fail(E_FILEFORM);
    for (char *l = c->heads + strlen(c->heads) + 1; *l; l += strlen(l) + 1) {
        char *v = strchr(l, ':');
        if (!v) continue;
        for (v++; *v == ' '; v++) ;
        if (!strncasecmp(l, "icy-metaint:", 12)) c->metaint = atoi(v);
        else if (!strncasecmp(l, "location:", 9)) {
            if (*v == '/') snprintf(loc, locsize, "http://%.*s%s", (int)hl, p, v);
            else snprintf(loc, locsize, "%s", v);
        } else if (!strncasecmp(l, "content-type:", 13) && !strncasecmp(v, "text/", 5) && status / 100 == 2)
            return fail(E_FILEFORM);   /* a web page, not a stream */
    }
    return status;
}

/* The channel's thread: reads the stream, drops the audio, keeps the metadata, fires the syncs. */
static void *reader(void *arg)
{
    Chan *c = arg;
    unsigned char buf[16384];
    int left = c->metaint, mlen = -1, mpos = 0;   /* mlen: -1 while in audio, else the block's size */
    char *m = NULL;
    long last = now_ms();
    while (!c->dead) {
        if (!wait_fd(c->fd, POLLIN, 250)) {
            long idle = now_ms() - last;
            if (c->readtimeout > 0 && idle >= c->readtimeout) break;
            if (c->playing && !c->stalled && idle >= STALL_MS) { c->stalled = 1; fire(c, SYNC_STALL, 0); }
            continue;
        }
        ssize_t got = recv(c->fd, buf, sizeof buf, 0);
        if (got <= 0) break;
        last = now_ms();
        if (c->stalled) { c->stalled = 0; fire(c, SYNC_STALL, 1); }
        for (ssize_t i = 0; i < got && c->metaint > 0; ) {
            if (mlen < 0 && left > 0) { ssize_t k = got - i < left ? got - i : left; i += k; left -= k; continue; }
            if (mlen < 0) { mlen = buf[i++] * 16; mpos = 0; m = c->meta[!c->cur]; }
            while (mpos < mlen && i < got) m[mpos++] = buf[i++];
            if (mpos < mlen) continue;
            m[mlen] = 0;   /* the block is padded with NULs, which end the string too */
            if (m[0]) {
                pthread_mutex_lock(&mu); c->cur = !c->cur; pthread_mutex_unlock(&mu);
                fire(c, SYNC_META, 0);
            }
            mlen = -1; left = c->metaint;
        }
    }
    if (!c->dead) fire(c, SYNC_DOWNLOAD, 0);
    /* The stream ends once it is playing and the download is over; an AUTOFREE one is freed then. */
    pthread_mutex_lock(&mu);
    while (!c->playing && !c->dead) pthread_cond_wait(&cv, &mu);
    int end = !c->dead;
    c->ended = 1;
    pthread_mutex_unlock(&mu);
    if (end) fire(c, SYNC_END, 0);
    pthread_mutex_lock(&mu);
    if ((c->flags & STREAM_AUTOFREE) && !c->dead) drop(c);
    while (!c->dead) pthread_cond_wait(&cv, &mu);
    pthread_mutex_unlock(&mu);
    fire(c, SYNC_FREE, 0);
    close(c->fd);
    free(c);
    return NULL;
}

DWORD BASS_GetVersion(void) { return 0x02041100; }
int BASS_ErrorGetCode(void) { return err; }

int BASS_Init(int device, DWORD freq, DWORD flags, void *win, void *guid)
{
    (void)device; (void)freq; (void)flags; (void)win; (void)guid;
    pthread_mutex_lock(&mu);
    int was = inited; inited = 1;
    pthread_mutex_unlock(&mu);
    return was ? fail(E_ALREADY) : (err = OK, 1);
}

int BASS_Free(void)
{
    pthread_mutex_lock(&mu);
    int was = inited; inited = 0;
    for (int i = 0; i < MAX_CH; i++) if (chans[i]) drop(chans[i]);
    pthread_mutex_unlock(&mu);
    return was ? (err = OK, 1) : fail(E_INIT);
}

int BASS_SetConfig(DWORD option, DWORD value)
{
    if (option == 11) timeout_ms = value;
    else if (option == 37) readtimeout_ms = value;
    else if (option == 21) playlist = value;
    else return fail(E_ILLPARAM);
    return err = OK, 1;
}

int BASS_SetConfigPtr(DWORD option, const char *value)
{
    if (option != 16) return fail(E_ILLPARAM);
    snprintf(agent, sizeof agent, "%s", value ? value : "BASS/2.4");
    return err = OK, 1;
}

DWORD BASS_StreamCreateURL(const char *url, DWORD offset, DWORD flags, void *proc, void *user)
{
    (void)offset; (void)proc; (void)user;
    if (!inited) return fail(E_INIT);
    if (!strncasecmp(url, "https://", 8)) return fail(E_SSL);
    if (strncasecmp(url, "http://", 7)) return fail(E_PROTOCOL);
    Chan *c = calloc(1, sizeof *c);
    if (!c) return fail(E_MEM);
    char here[2048], loc[2048];
    snprintf(here, sizeof here, "%s", url);
    int status = 0;
    /* A redirect is followed only when told to follow links (BASS_CONFIG_NET_PLAYLIST), a few times. */
    for (int hop = 0; hop < 5; hop++) {
        loc[0] = 0;
        c->fd = -1; c->metaint = 0;
        status = request(c, here, loc, sizeof loc);
        if (status / 100 != 3 || !loc[0] || !playlist) break;
        close(c->fd);
        if (!strncasecmp(loc, "https://", 8)) { status = fail(E_SSL); c->fd = -1; break; }
        if (strncasecmp(loc, "http://", 7)) { status = fail(E_PROTOCOL); c->fd = -1; break; }
        snprintf(here, sizeof here, "%s", loc);
    }
    if (status / 100 != 2) {
        if (status) err = E_FILEOPEN;
        if (c->fd >= 0) close(c->fd);
        free(c);
        return 0;
    }
    c->flags = flags;
    c->readtimeout = readtimeout_ms;
    pthread_mutex_lock(&mu);
    int slot = 0;
    while (slot < MAX_CH && chans[slot]) slot++;
    if (slot == MAX_CH) { pthread_mutex_unlock(&mu); close(c->fd); free(c); return fail(E_MEM); }
    c->handle = next_handle++;
    chans[slot] = c;
    pthread_t t;
    if (pthread_create(&t, NULL, reader, c)) {
        chans[slot] = NULL; pthread_mutex_unlock(&mu); close(c->fd); free(c); return fail(E_MEM);
    }
    pthread_detach(t);
    DWORD h = c->handle;
    pthread_mutex_unlock(&mu);
    err = OK;
    return h;
}

int BASS_StreamFree(DWORD handle)
{
    pthread_mutex_lock(&mu);
    Chan *c = find(handle);
    if (c) { drop(c); err = OK; }
    pthread_mutex_unlock(&mu);
    return c != NULL;
}

int BASS_ChannelPlay(DWORD handle, int restart)
{
    (void)restart;
    pthread_mutex_lock(&mu);
    Chan *c = find(handle);
    if (c) { c->playing = 1; err = OK; pthread_cond_broadcast(&cv); }
    pthread_mutex_unlock(&mu);
    return c != NULL;
}

int BASS_ChannelStop(DWORD handle)
{
    pthread_mutex_lock(&mu);
    Chan *c = find(handle);
    if (c) { c->playing = 0; err = OK; if (c->flags & STREAM_AUTOFREE) drop(c); }
    pthread_mutex_unlock(&mu);
    return c != NULL;
}

DWORD BASS_ChannelIsActive(DWORD handle)
{
    pthread_mutex_lock(&mu);
    Chan *c = find(handle);
    DWORD a = !c || !c->playing || c->ended ? 0 : c->stalled ? 2 : 1;
    if (c) err = OK;
    pthread_mutex_unlock(&mu);
    return a;
}

int BASS_ChannelSetAttribute(DWORD handle, DWORD attrib, float value)
{
    (void)attrib; (void)value;   /* the volume would go to the sound device */
    pthread_mutex_lock(&mu);
    Chan *c = find(handle);
    if (c) err = OK;
    pthread_mutex_unlock(&mu);
    return c != NULL;
}

const char *BASS_ChannelGetTags(DWORD handle, DWORD tags)
{
    const char *r = NULL;
    pthread_mutex_lock(&mu);
    Chan *c = find(handle);
    if (c) {
        if ((tags == TAG_ICY && c->icy) || (tags == TAG_HTTP && !c->icy)) r = c->heads;
        else if (tags == TAG_META && c->meta[c->cur][0]) r = c->meta[c->cur];
        err = r ? OK : E_NOTAVAIL;
    }
    pthread_mutex_unlock(&mu);
    return r;
}

DWORD BASS_ChannelSetSync(DWORD handle, DWORD type, unsigned long long param, SYNCPROC *proc, void *user)
{
    (void)param;
    DWORD h = 0;
    pthread_mutex_lock(&mu);
    Chan *c = find(handle);
    if (c && c->nsync == MAX_SYNC) err = E_MEM;
    else if (c) {
        h = handle << 8 | c->nsync;
        c->sync[c->nsync++] = (Sync){ h, type & 0xffffff, proc, user };   /* less the MIXTIME/ONETIME flags */
        err = OK;
    }
    pthread_mutex_unlock(&mu);
    return h;
}
