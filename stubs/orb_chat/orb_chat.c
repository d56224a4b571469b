/*
 * Stand-in for the native core orb_chat that src/OrbChat.cs binds: builds the client's frames and
 * request bodies, reads reply fields, and turns socket records and time into a queue of events.
 * JSON is handled by cJSON.
 */
#include <cjson/cJSON.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

enum { IDLE, HANDSHAKING, READY, JOINED };

typedef struct event {
    char *name;
    char *json;
    struct event *next;
} event;

typedef struct {
    int state;
    char *channel;
    int64_t last_receive;
    int64_t last_send;
    event *head;
    event *tail;
} orb_client;

/* A compact JSON object from key and string value pairs ending with NULL. */
static char *object(const char *key, ...)
{
    cJSON *json = cJSON_CreateObject();
    va_list pairs;
    va_start(pairs, key);
    for (; key != NULL; key = va_arg(pairs, const char *)) {
        cJSON_AddStringToObject(json, key, va_arg(pairs, const char *));
    }
    va_end(pairs);
    char *text = cJSON_PrintUnformatted(json);
    cJSON_Delete(json);
    return text;
}

/* Queues an event; json is taken over. */
static void push(orb_client *c, const char *name, char *json)
{
    event *e = malloc(sizeof *e);
    e->name = strdup(name);
    e->json = json;
    e->next = NULL;
    if (c->tail != NULL) {
        c->tail->next = e;
    } else {
        c->head = e;
    }
    c->tail = e;
}

static int fail(orb_client *c, const char *reason)
{
    push(c, "error", object("error", reason, NULL));
    return 0;
}

static void send_frame(orb_client *c, char *frame, int64_t now)
{
    push(c, "send", frame);
    c->last_send = now;
}

void *orb_create(void *callback, void *context)
{
    (void)callback;
    (void)context;
    return calloc(1, sizeof(orb_client));
}

int orb_poll_event(orb_client *c, char **name, char **json)
{
    event *e = c->head;
    if (e == NULL) {
        return 0;
    }
    c->head = e->next;
    if (c->head == NULL) {
        c->tail = NULL;
    }
    *name = e->name;
    *json = e->json;
    free(e);
    return 1;
}

static void drop(orb_client *c)
{
    char *name, *json;
    while (orb_poll_event(c, &name, &json)) {
        free(name);
        free(json);
    }
    free(c->channel);
    c->channel = NULL;
}

void orb_disconnected(orb_client *c)
{
    drop(c);
    c->state = IDLE;
    push(c, "disconnected", strdup("{}"));
}

void orb_destroy(orb_client *c)
{
    drop(c);
    free(c);
}

int orb_connected(orb_client *c, const char *token, int64_t now)
{
    if (token == NULL || *token == '\0') {
        return fail(c, "empty token");
    }
    c->state = HANDSHAKING;
    c->last_receive = now;
    send_frame(c, object("type", "hello", "token", token, NULL), now);
    return 1;
}

int orb_receive(orb_client *c, const char *frame, int64_t now)
{
    c->last_receive = now;
    cJSON *json = cJSON_Parse(frame);
    const char *type = cJSON_GetStringValue(cJSON_GetObjectItemCaseSensitive(json, "type"));
    if (type == NULL) {
        cJSON_Delete(json);
        return fail(c, "invalid frame");
    }
    const char *name = NULL;
    if (strcmp(type, "ready") == 0) {
        c->state = READY;
        name = type;
    } else if (strcmp(type, "joined") == 0) {
        const char *channel =
            cJSON_GetStringValue(cJSON_GetObjectItemCaseSensitive(json, "channel"));
        free(c->channel);
        c->channel = strdup(channel != NULL ? channel : "");
        c->state = JOINED;
        name = type;
    } else if (strcmp(type, "message") == 0 || strcmp(type, "error") == 0) {
        name = type;
    }
    if (name != NULL) {
        push(c, name, strdup(frame));
    }
    cJSON_Delete(json);
    return 1;
}

int orb_join(orb_client *c, const char *channel, int64_t now)
{
    if (c->state != READY) {
        return fail(c, "not ready");
    }
    send_frame(c, object("type", "join", "channel", channel, NULL), now);
    return 1;
}

int orb_send(orb_client *c, const char *text, const char *id, int64_t now)
{
    if (c->state != JOINED) {
        return fail(c, "not joined");
    }
    size_t length = text != NULL ? strlen(text) : 0;
    if (length < 1 || length > 1000) {
        return fail(c, "text must be 1 to 1000 bytes");
    }
    send_frame(c, object("type", "message", "id", id, "channel", c->channel, "text", text, NULL),
               now);
    return 1;
}

void orb_tick(orb_client *c, int64_t now)
{
    if (c->state == IDLE) {
        return;
    }
    if (now - c->last_receive >= 30000) {
        fail(c, "timed out");
        push(c, "close", strdup("{}"));
    } else if (c->state >= READY && now - c->last_send >= 10000) {
        send_frame(c, object("type", "ping", NULL), now);
    }
}

char *orb_pair_body(const char *challenge, const char *channel, const char *name)
{
    return object("challenge", challenge, "channelId", channel, "gameName", name, NULL);
}

char *orb_exchange_body(const char *code, const char *verifier)
{
    return object("code", code, "verifier", verifier, NULL);
}

char *orb_json_string(const char *json, const char *key)
{
    cJSON *root = cJSON_Parse(json);
    cJSON *item = cJSON_GetObjectItemCaseSensitive(root, key);
    char *value = NULL;
    if (cJSON_IsString(item)) {
        value = strdup(item->valuestring);
    } else if (cJSON_IsNumber(item)) {
        char number[32];
        snprintf(number, sizeof number, "%lld", (long long)item->valuedouble);
        value = strdup(number);
    }
    cJSON_Delete(root);
    return value;
}

void orb_string_free(void *p)
{
    free(p);
}
