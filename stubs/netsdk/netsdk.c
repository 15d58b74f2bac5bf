/*
 * stubs/netsdk: a stand-in for the recorder vendor's NetSDK (libdhnetsdk.so), which no registry
 * serves. It exports only the CLIENT_* functions that the collector binds. It does the socket
 * work for real and passes the recorder's answers through unchanged; it invents no value. The
 * recorder is whatever connects to the listener and speaks this line protocol (words separated
 * by one space, binary data as hex):
 *   recorder to SDK: REGISTER <id>, ALARM <command> <hex>, STREAM <hex>, OK [<hex>], ERROR <code>
 *   SDK to recorder, one request at a time, each answered by OK or ERROR: LOGIN <user> <password>,
 *   LISTEN, STATE <type>, CONFIG <type> <channel>, NEWCONFIG <command> <channel>, TIME,
 *   SNAP <channel> <serial>, DOWNLOAD <channel> <type> <start> <end>, PLAY <channel> <type>
 * Build: gcc -shared -fPIC -O2 -o libdhnetsdk.so netsdk.c -lpthread
 */
#include <arpa/inet.h>
#include <errno.h>
#include <netinet/in.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <time.h>
#include <unistd.h>

typedef int BOOL;
typedef long LLONG;
typedef uintptr_t LDWORD;
typedef unsigned int DWORD;
typedef unsigned short WORD;
typedef int LONG;

typedef void (*fDisConnect)(LLONG login, char *ip, LONG port, LDWORD user);
typedef int (*fServiceCallBack)(LLONG server, char *ip, WORD port, LONG command, void *data, DWORD length, LDWORD user);
typedef BOOL (*fMessCallBackEx1)(LONG command, LLONG login, char *data, DWORD length, char *ip, LONG port, BOOL acknowledged, LONG event, LDWORD user);
typedef void (*fSnapRev)(LLONG login, unsigned char *data, unsigned int length, unsigned int encoding, DWORD serial, LDWORD user);
typedef void (*fRealDataCallBackEx)(LLONG handle, DWORD type, unsigned char *data, DWORD length, LONG param, LDWORD user);

typedef struct { DWORD year, month, day, hour, minute, second; } NET_TIME;
typedef struct { unsigned int channel, quality, size, mode, interval, serial, reserved[4]; } SNAP_PARAMS;

struct server;

struct connection {
    int fd, listening, closed, waiting, answered, ok;
    char ip[INET_ADDRSTRLEN];
    WORD port;
    LLONG login, play;
    DWORD code;
    unsigned char *answer;
    size_t length;
    fRealDataCallBackEx live;
    LDWORD live_user;
    pthread_t thread;
    struct server *server;
    struct connection *next;
};

struct server {
    int fd;
    LLONG handle;
    fServiceCallBack callback;
    LDWORD user;
    pthread_t thread;
    struct connection *connections;
    struct server *next;
};

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t changed = PTHREAD_COND_INITIALIZER;
static struct server *servers;
static LLONG next_handle = 1;
static DWORD last_error;
static fDisConnect disconnected;
static LDWORD disconnected_user;
static fMessCallBackEx1 messages;
static LDWORD messages_user;
static fSnapRev snaps;
static LDWORD snaps_user;
static struct { LLONG handle; size_t size; } downloads[64];
static int next_download;

static unsigned char *unhex(const char *text, size_t *length)
{
    size_t count = text ? strlen(text) / 2 : 0;
    unsigned char *data = malloc(count + 1);
    for (size_t i = 0; i < count; i++) {
        unsigned int value = 0;
        sscanf(text + 2 * i, "%2x", &value);
        data[i] = (unsigned char)value;
    }
    *length = count;
    return data;
}

/* The open connection that holds a login or play handle; the caller holds the lock. */
static struct connection *find(LLONG login, LLONG play)
{
    for (struct server *s = servers; s; s = s->next)
        for (struct connection *c = s->connections; c; c = c->next)
            if (!c->closed && ((login && c->login == login) || (play && c->play == play))) return c;
    return NULL;
}

/* Sends one request and waits up to wait ms (5 s for 0) for its answer; the caller holds the
 * lock. Returns the OK data, which the caller frees, or NULL. */
static unsigned char *ask(struct connection *c, const char *line, int wait, size_t *length)
{
    struct timespec deadline;
    clock_gettime(CLOCK_REALTIME, &deadline);
    if (wait <= 0) wait = 5000;
    deadline.tv_sec += wait / 1000 + (deadline.tv_nsec + (wait % 1000) * 1000000L) / 1000000000L;
    deadline.tv_nsec = (deadline.tv_nsec + (wait % 1000) * 1000000L) % 1000000000L;
    while (c->waiting && !c->closed)
        if (pthread_cond_timedwait(&changed, &lock, &deadline) == ETIMEDOUT) return NULL;
    if (c->closed) return NULL;
    c->waiting = 1;
    c->answered = 0;
    char *text = malloc(strlen(line) + 2);
    sprintf(text, "%s\n", line);
    int sent = send(c->fd, text, strlen(text), MSG_NOSIGNAL) == (ssize_t)strlen(text);
    free(text);
    while (sent && !c->answered && !c->closed)
        if (pthread_cond_timedwait(&changed, &lock, &deadline) == ETIMEDOUT) break;
    unsigned char *data = NULL;
    if (c->answered && c->ok) {
        data = c->answer;
        *length = c->length;
    } else {
        if (c->answered) last_error = c->code;
        free(c->answer);
    }
    c->answer = NULL;
    c->waiting = c->answered = 0;
    pthread_cond_broadcast(&changed);
    return data;
}

/* Asks the connection of a login handle; returns the OK data or NULL. */
static unsigned char *call(LLONG login, const char *line, int wait, size_t *length)
{
    pthread_mutex_lock(&lock);
    struct connection *c = find(login, 0);
    unsigned char *data = c ? ask(c, line, wait, length) : NULL;
    pthread_mutex_unlock(&lock);
    return data;
}

/* Copies at most size bytes of the answer; returns the count copied, or -1 on failure. */
static long copy(LLONG login, const char *line, int wait, void *buffer, size_t size)
{
    size_t length;
    unsigned char *data = call(login, line, wait, &length);
    if (!data) return -1;
    if (length > size) length = size;
    memcpy(buffer, data, length);
    free(data);
    return (long)length;
}

static void *reader(void *argument)
{
    struct connection *c = argument;
    struct server *s = c->server;
    FILE *input = fdopen(dup(c->fd), "r");
    char *line = NULL, *rest;
    size_t capacity = 0, length;
    while (input && getline(&line, &capacity, input) > 0) {
        line[strcspn(line, "\r\n")] = 0;
        char *word = strtok_r(line, " ", &rest);
        if (!word) continue;
        pthread_mutex_lock(&lock);
        LLONG login = c->listening ? c->login : 0, play = c->play;
        fRealDataCallBackEx live = c->live;
        LDWORD live_user = c->live_user;
        pthread_mutex_unlock(&lock);
        if (!strcmp(word, "REGISTER") && (word = strtok_r(NULL, " ", &rest))) {
            s->callback(s->handle, c->ip, c->port, 1, word, (DWORD)strlen(word), s->user);
        } else if (!strcmp(word, "ALARM") && (word = strtok_r(NULL, " ", &rest))) {
            LONG command = atoi(word);
            unsigned char *data = unhex(strtok_r(NULL, " ", &rest), &length);
            if (login && messages) messages(command, login, (char *)data, (DWORD)length, c->ip, c->port, 0, 0, messages_user);
            free(data);
        } else if (!strcmp(word, "STREAM")) {
            unsigned char *data = unhex(strtok_r(NULL, " ", &rest), &length);
            if (play && live) live(play, 0, data, (DWORD)length, 0, live_user);
            free(data);
        } else if (!strcmp(word, "OK") || !strcmp(word, "ERROR")) {
            char *value = strtok_r(NULL, " ", &rest);
            pthread_mutex_lock(&lock);
            if (c->waiting && !c->answered) {
                c->answered = 1;
                c->ok = word[0] == 'O';
                if (c->ok) c->answer = unhex(value, &c->length);
                else c->code = value ? (DWORD)strtoul(value, NULL, 0) : 0;
                pthread_cond_broadcast(&changed);
            }
            pthread_mutex_unlock(&lock);
        }
    }
    free(line);
    if (input) fclose(input);
    pthread_mutex_lock(&lock);
    LLONG login = c->login;
    c->closed = 1;
    c->login = c->play = 0;
    pthread_cond_broadcast(&changed);
    pthread_mutex_unlock(&lock);
    if (login && disconnected) disconnected(login, c->ip, c->port, disconnected_user);
    s->callback(s->handle, c->ip, c->port, -1, NULL, 0, s->user);
    return NULL;
}

static void *acceptor(void *argument)
{
    struct server *s = argument;
    for (;;) {
        struct sockaddr_in peer;
        socklen_t size = sizeof peer;
        int fd = accept(s->fd, (struct sockaddr *)&peer, &size);
        if (fd < 0) {
            if (errno == EINTR) continue;
            return NULL;
        }
        struct connection *c = calloc(1, sizeof *c);
        c->fd = fd;
        c->server = s;
        c->port = ntohs(peer.sin_port);
        inet_ntop(AF_INET, &peer.sin_addr, c->ip, sizeof c->ip);
        pthread_mutex_lock(&lock);
        c->next = s->connections;
        s->connections = c;
        pthread_create(&c->thread, NULL, reader, c);
        pthread_mutex_unlock(&lock);
    }
}

BOOL CLIENT_Init(fDisConnect callback, LDWORD user)
{
    pthread_mutex_lock(&lock);
    disconnected = callback;
    disconnected_user = user;
    pthread_mutex_unlock(&lock);
    return 1;
}

DWORD CLIENT_GetSDKVersion(void) { return 0x00010000; }

DWORD CLIENT_GetLastError(void) { return last_error; }

void CLIENT_SetDVRMessCallBackEx1(fMessCallBackEx1 callback, LDWORD user)
{
    pthread_mutex_lock(&lock);
    messages = callback;
    messages_user = user;
    pthread_mutex_unlock(&lock);
}

void CLIENT_SetSnapRevCallBack(fSnapRev callback, LDWORD user)
{
    pthread_mutex_lock(&lock);
    snaps = callback;
    snaps_user = user;
    pthread_mutex_unlock(&lock);
}

LLONG CLIENT_ListenServer(char *ip, WORD port, int wait, fServiceCallBack callback, LDWORD user)
{
    struct sockaddr_in address = { .sin_family = AF_INET, .sin_port = htons(port) };
    int fd = socket(AF_INET, SOCK_STREAM, 0), one = 1;
    if (fd < 0) return 0;
    setsockopt(fd, SOL_SOCKET, SO_REUSEADDR, &one, sizeof one);
    if (inet_pton(AF_INET, ip, &address.sin_addr) != 1 || bind(fd, (struct sockaddr *)&address, sizeof address) || listen(fd, 16)) {
        close(fd);
        return 0;
    }
    struct server *s = calloc(1, sizeof *s);
    s->fd = fd;
    s->callback = callback;
    s->user = user;
    pthread_mutex_lock(&lock);
    s->handle = next_handle++;
    s->next = servers;
    servers = s;
    pthread_mutex_unlock(&lock);
    pthread_create(&s->thread, NULL, acceptor, s);
    return s->handle;
}

BOOL CLIENT_StopListenServer(LLONG handle)
{
    pthread_mutex_lock(&lock);
    struct server **link = &servers, *s;
    while ((s = *link) && s->handle != handle) link = &s->next;
    if (s) *link = s->next;
    pthread_mutex_unlock(&lock);
    if (!s) return 0;
    shutdown(s->fd, SHUT_RDWR);
    pthread_join(s->thread, NULL);
    close(s->fd);
    for (struct connection *c = s->connections; c; c = c->next) shutdown(c->fd, SHUT_RDWR);
    while (s->connections) {
        struct connection *c = s->connections;
        pthread_join(c->thread, NULL);
        close(c->fd);
        s->connections = c->next;
        free(c->answer);
        free(c);
    }
    free(s);
    return 1;
}

void CLIENT_Cleanup(void)
{
    while (servers) CLIENT_StopListenServer(servers->handle);
}

LLONG CLIENT_LoginEx2(char *ip, WORD port, char *user, char *password, int mode, void *parameter, void *device, int *error)
{
    char line[1024];
    size_t length;
    LLONG login = 0;
    snprintf(line, sizeof line, "LOGIN %s %s", user, password);
    pthread_mutex_lock(&lock);
    struct connection *found = NULL;
    for (struct server *s = servers; s; s = s->next)
        for (struct connection *c = s->connections; c; c = c->next)
            if (!c->closed && c->port == port && !strcmp(c->ip, ip)) found = c;
    unsigned char *data = found ? ask(found, line, 0, &length) : NULL;
    if (data) {
        memcpy(device, data, length < 100 ? length : 100);
        login = found->login = next_handle++;
        free(data);
    }
    pthread_mutex_unlock(&lock);
    return login;
}

/* Sets the subscription of the connection that holds a login; with clear, it logs out. */
static BOOL mark(LLONG login, int listening, int clear)
{
    pthread_mutex_lock(&lock);
    struct connection *c = find(login, 0);
    if (c) {
        c->listening = listening;
        if (clear) {
            c->login = c->play = 0;
            c->live = NULL;
        }
    }
    pthread_mutex_unlock(&lock);
    return c != NULL;
}

BOOL CLIENT_Logout(LLONG login) { return mark(login, 0, 1); }

BOOL CLIENT_StartListenEx(LLONG login)
{
    size_t length;
    unsigned char *data = call(login, "LISTEN", 0, &length);
    if (!data) return 0;
    free(data);
    return mark(login, 1, 0);
}

BOOL CLIENT_StopListen(LLONG login) { return mark(login, 0, 0); }

BOOL CLIENT_QueryDevState(LLONG login, int type, char *buffer, int size, int *returned, int wait)
{
    char line[64];
    snprintf(line, sizeof line, "STATE %d", type);
    long copied = copy(login, line, wait, buffer, size > 0 ? (size_t)size : 0);
    if (copied < 0) return 0;
    *returned = (int)copied;
    return 1;
}

BOOL CLIENT_GetConfig(LLONG login, DWORD type, LONG channel, void *buffer, DWORD size, int wait, void *reserved)
{
    char line[64];
    snprintf(line, sizeof line, "CONFIG %u %d", type, channel);
    return copy(login, line, wait, buffer, size) >= 0;
}

BOOL CLIENT_GetNewDevConfig(LLONG login, char *command, int channel, char *buffer, DWORD size, int *error, int wait)
{
    char line[256];
    snprintf(line, sizeof line, "NEWCONFIG %s %d", command, channel);
    long copied = size ? copy(login, line, wait, buffer, size - 1) : -1;
    if (copied < 0) return 0;
    buffer[copied] = 0;
    return 1;
}

BOOL CLIENT_QueryDeviceTime(LLONG login, NET_TIME *clock, int wait)
{
    return copy(login, "TIME", wait, clock, sizeof *clock) >= 0;
}

BOOL CLIENT_SnapPictureEx(LLONG login, SNAP_PARAMS *parameters, int *reserved)
{
    char line[64];
    size_t length;
    snprintf(line, sizeof line, "SNAP %u %u", parameters->channel, parameters->serial);
    unsigned char *data = call(login, line, 0, &length);
    if (!data) return 0;
    pthread_mutex_lock(&lock);
    fSnapRev callback = snaps;
    LDWORD user = snaps_user;
    pthread_mutex_unlock(&lock);
    if (callback) callback(login, data, (unsigned int)length, 0, parameters->serial, user);
    free(data);
    return 1;
}

LLONG CLIENT_DownloadByTimeEx(LLONG login, int channel, int type, NET_TIME *start, NET_TIME *end, char *file, void *position, LDWORD position_user, void *received, LDWORD received_user, void *reserved)
{
    char line[128];
    size_t length;
    snprintf(line, sizeof line, "DOWNLOAD %d %d %04u%02u%02u%02u%02u%02u %04u%02u%02u%02u%02u%02u", channel, type,
             start->year, start->month, start->day, start->hour, start->minute, start->second,
             end->year, end->month, end->day, end->hour, end->minute, end->second);
    unsigned char *data = call(login, line, 0, &length);
    if (!data) return 0;
    FILE *output = fopen(file, "wb");
    int written = output && fwrite(data, 1, length, output) == length;
    if (output) fclose(output);
    free(data);
    if (!written) return 0;
    pthread_mutex_lock(&lock);
    LLONG handle = next_handle++;
    downloads[next_download].handle = handle;
    downloads[next_download].size = length;
    next_download = (next_download + 1) % 64;
    pthread_mutex_unlock(&lock);
    return handle;
}

/* The download table's slot of a handle, or -1; the caller holds the lock. */
static int download(LLONG handle)
{
    for (int i = 0; i < 64; i++)
        if (handle && downloads[i].handle == handle) return i;
    return -1;
}

BOOL CLIENT_GetDownloadPos(LLONG handle, int *total, int *position)
{
    pthread_mutex_lock(&lock);
    int slot = download(handle);
    if (slot >= 0) *total = *position = (int)downloads[slot].size;
    pthread_mutex_unlock(&lock);
    return slot >= 0;
}

BOOL CLIENT_StopDownload(LLONG handle)
{
    pthread_mutex_lock(&lock);
    int slot = download(handle);
    if (slot >= 0) downloads[slot].handle = 0;
    pthread_mutex_unlock(&lock);
    return slot >= 0;
}

LLONG CLIENT_RealPlayEx(LLONG login, int channel, void *window, int type)
{
    char line[64];
    size_t length;
    LLONG handle = 0;
    snprintf(line, sizeof line, "PLAY %d %d", channel, type);
    pthread_mutex_lock(&lock);
    struct connection *c = find(login, 0);
    unsigned char *data = c ? ask(c, line, 0, &length) : NULL;
    if (data) handle = c->play = next_handle++;
    free(data);
    pthread_mutex_unlock(&lock);
    return handle;
}

BOOL CLIENT_SetRealDataCallBackEx(LLONG handle, fRealDataCallBackEx callback, LDWORD user, DWORD flag)
{
    pthread_mutex_lock(&lock);
    struct connection *c = find(0, handle);
    if (c) {
        c->live = callback;
        c->live_user = user;
    }
    pthread_mutex_unlock(&lock);
    return c != NULL;
}

BOOL CLIENT_StopRealPlayEx(LLONG handle)
{
    pthread_mutex_lock(&lock);
    struct connection *c = handle ? find(0, handle) : NULL;
    if (c) {
        c->play = 0;
        c->live = NULL;
    }
    pthread_mutex_unlock(&lock);
    return c != NULL;
}
