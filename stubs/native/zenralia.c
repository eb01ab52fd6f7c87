/* Stands in for the native streaming engine "zenralia" (zenralia.dll), which decodes and renders a
   GameStream session: no network, decoder or renderer here. It checks the config, sends the
   engine's events at the config's fps, and its input part watches for Ctrl+Alt+Home on X11. */
#include <X11/Xlib.h>
#include <X11/keysym.h>
#include <pthread.h>
#include <stdlib.h>
#include <time.h>
#include <unistd.h>

typedef struct {
    const char *address, *app_version, *gfe_version, *rtsp_session_url;
    int server_codec_mode_support, width, height, fps, bitrate_kbps, supported_video_formats, audio_configuration;
    unsigned char aes_key[16], aes_iv[16];
    void *parent_hwnd;
} zenralia_config;
typedef void (*zenralia_cb)(int type, int a, int b);
enum { EV_STAGEFAILED = 3, EV_CONNECTED = 4, EV_TERMINATED = 5, EV_DECODE_OUT = 7, EV_MENU = 8 };

static volatile int stopping, running, attached, menu_open;
static zenralia_cb volatile cur_cb;
static pthread_t input_thread;

int zenralia_stream_start(const zenralia_config *c, zenralia_cb cb)
{
    if (!c->address || !*c->address || !c->rtsp_session_url || !*c->rtsp_session_url
        || c->width <= 0 || c->height <= 0 || c->fps <= 0) {
        cb(EV_STAGEFAILED, 1, 22); /* stage 1 (config), EINVAL */
        return 22;
    }
    const char *secs = getenv("ZENRALIA_STUB_SECONDS");
    long limit = secs ? atol(secs) * c->fps : 0;
    stopping = 0; running = 1; cur_cb = cb;
    cb(EV_CONNECTED, 0, 0);
    struct timespec next;
    clock_gettime(CLOCK_MONOTONIC, &next);
    for (long n = 0; !stopping && (limit <= 0 || n < limit); n++) {
        cb(EV_DECODE_OUT, (int)n, 0);
        next.tv_nsec += 1000000000L / c->fps;
        if (next.tv_nsec >= 1000000000L) { next.tv_sec++; next.tv_nsec -= 1000000000L; }
        clock_nanosleep(CLOCK_MONOTONIC, TIMER_ABSTIME, &next, NULL);
    }
    cb(EV_TERMINATED, 0, 0);
    cur_cb = NULL; running = 0;
    return 0;
}

/* Waits (up to 1 s) for the stream loop to end, so TERMINATED is sent before the caller goes on. */
void zenralia_stream_stop(void)
{
    stopping = 1;
    for (int i = 0; running && i < 100; i++) usleep(10000);
}

static int down(const char *keys, Display *d, KeySym s)
{
    KeyCode k = XKeysymToKeycode(d, s);
    return k && (keys[k / 8] & (1 << (k % 8)));
}

/* Polls the keyboard on its own X connection; a press of the chord (an edge) sends event 8. */
static void *input_loop(void *arg)
{
    (void)arg;
    Display *d = XOpenDisplay(NULL);
    if (!d) return NULL;
    int was = 0;
    char keys[32];
    while (attached) {
        XQueryKeymap(d, keys);
        int now = (down(keys, d, XK_Control_L) || down(keys, d, XK_Control_R))
               && (down(keys, d, XK_Alt_L) || down(keys, d, XK_Alt_R)) && down(keys, d, XK_Home);
        zenralia_cb cb = cur_cb;
        if (now && !was && cb) cb(EV_MENU, menu_open, 0);
        was = now;
        usleep(5000);
    }
    XCloseDisplay(d);
    return NULL;
}

void zenralia_input_attach(void *window)
{
    (void)window;
    if (attached) return;
    attached = 1;
    pthread_create(&input_thread, NULL, input_loop, NULL);
}

void zenralia_input_detach(void)
{
    if (!attached) return;
    attached = 0;
    pthread_join(input_thread, NULL);
}

void zenralia_input_set_menu(int open) { menu_open = open; }
