/* Stand-in for the streaming engine (runtime/gpu/moonlight[-reuse]/Moonlight.exe), which is
   another program and not part of this source. It takes `stream <address> <app>` and the
   quality flags, prints the stderr lines the player reads, and shows an SDL_app window that
   draws what it was asked for. On WM_DELETE_WINDOW it parks (SELTEBEX_REUSE_FILE: its window
   goes away until the reuse file says resume, then a new one comes) or exits. */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/Xatom.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

static const char *reuse;
static char address[256], app[256];

static void say(const char *line) { fprintf(stderr, "%s\n", line); fflush(stderr); usleep(150000); }

static void read_line(const char *path, char *out, int size) {
    FILE *f = fopen(path, "r");
    out[0] = 0;
    if (!f) return;
    if (!fgets(out, size, f)) out[0] = 0;
    fclose(f);
    out[strcspn(out, "\r\n")] = 0;
}

/* Waits until the reuse file says "resume" or "resume <address>", then empties it.
   While it waits with a display, XPending notices a lost X connection (and exits). */
static void wait_resume(Display *d) {
    char text[300];
    for (;;) {
        read_line(reuse, text, sizeof text);
        if (!strcmp(text, "resume") || !strncmp(text, "resume ", 7)) break;
        if (d) XPending(d);
        usleep(100000);
    }
    if (text[6] == ' ' && text[7]) snprintf(address, sizeof address, "%s", text + 7);
    fclose(fopen(reuse, "w"));
}

static void connect_lines(void) {
    char line[400];
    snprintf(line, sizeof line, "Executing request: https://%s:47984/serverinfo?uniqueid=0&uuid=0", address); say(line);
    snprintf(line, sizeof line, "Executing request: https://%s:47984/launch?uniqueid=0&uuid=0&appid=1", address); say(line);
    say("Launch response: 200");
    say("Starting RTSP handshake");
    say("Starting control stream");
    say("SELTEBEX_ENET_QOS dscp=1");
}

/* Like a real stream session, each connection gets its own top-level SDL window. */
static Window open_window(Display *d) {
    int s = DefaultScreen(d);
    Window w = XCreateSimpleWindow(d, RootWindow(d, s), 0, 0, 960, 540, 0, WhitePixel(d, s), 0x202830);
    XClassHint hint = { "SDL_app", "SDL_app" };
    XSetClassHint(d, w, &hint);
    char title[300];
    snprintf(title, sizeof title, "Moonlight stream %s", address);
    XStoreName(d, w, title);
    long pid = getpid();
    XChangeProperty(d, w, XInternAtom(d, "_NET_WM_PID", False), XA_CARDINAL, 32, PropModeReplace, (unsigned char *)&pid, 1);
    Atom del = XInternAtom(d, "WM_DELETE_WINDOW", False);
    XSetWMProtocols(d, w, &del, 1);
    XSelectInput(d, w, ExposureMask | StructureNotifyMask);
    XMapWindow(d, w);
    XFlush(d);
    say("Received first video packet");
    return w;
}

int main(int argc, char **argv) {
    int width = 1920, height = 1080, fps = 60, kbps = 15000;
    if (argc < 4 || strcmp(argv[1], "stream")) { fprintf(stderr, "usage: stream <address> <app> [options]\n"); return 1; }
    snprintf(address, sizeof address, "%s", argv[2]);
    snprintf(app, sizeof app, "%s", argv[3]);
    for (int i = 4; i < argc; i++) {
        const char *value = i + 1 < argc ? argv[i + 1] : "";
        if (!strcmp(argv[i], "--fps")) fps = atoi(value);
        else if (!strcmp(argv[i], "--bitrate")) kbps = atoi(value);
        else if (!strcmp(argv[i], "--720")) width = 1280, height = 720;
        else if (!strcmp(argv[i], "--1080")) width = 1920, height = 1080;
        else if (!strcmp(argv[i], "--resolution")) sscanf(value, "%dx%d", &width, &height);
    }
    reuse = getenv("SELTEBEX_REUSE_FILE");
    if (reuse && *reuse == 0) reuse = NULL;
    const char *wait = getenv("SELTEBEX_INITIAL_WAIT");
    if (reuse && wait && !strcmp(wait, "1")) wait_resume(NULL);

    Display *d = XOpenDisplay(NULL);
    if (!d) { fprintf(stderr, "Unable to open X display\n"); return 1; }
    connect_lines();
    Window w = open_window(d);
    int s = DefaultScreen(d);
    long pid = getpid();
    Atom protocols = XInternAtom(d, "WM_PROTOCOLS", False), del = XInternAtom(d, "WM_DELETE_WINDOW", False);
    GC gc = XCreateGC(d, w, 0, NULL);
    char audio_file[300], cursor_file[600];
    const char *tmp = getenv("TMPDIR"), *data = getenv("XDG_DATA_HOME");
    snprintf(audio_file, sizeof audio_file, "%s/seltebex-audio-%ld.txt", tmp && *tmp ? tmp : "/tmp", pid);
    if (data && *data) snprintf(cursor_file, sizeof cursor_file, "%s/SelteBex/cursor-size.txt", data);
    else snprintf(cursor_file, sizeof cursor_file, "%s/.local/share/SelteBex/cursor-size.txt", getenv("HOME") ? getenv("HOME") : "");
    const char *cursor_default = getenv("SELTEBEX_CURSOR_SIZE_DEFAULT");
    long frames = 0;
    for (;;) {
        while (XPending(d)) {
            XEvent e;
            XNextEvent(d, &e);
            if (e.type == ClientMessage && e.xclient.message_type == protocols && (Atom)e.xclient.data.l[0] == del) {
                if (!reuse) return 0;
                XDestroyWindow(d, w);
                XFlush(d);
                char idle[600];
                snprintf(idle, sizeof idle, "%s.idle", reuse);
                fclose(fopen(idle, "w"));
                wait_resume(d);
                w = open_window(d);
            }
        }
        char sound[16], cursor[16], text[5][300];
        read_line(audio_file, sound, sizeof sound);
        read_line(cursor_file, cursor, sizeof cursor);
        if (!*cursor) snprintf(cursor, sizeof cursor, "%s", cursor_default && *cursor_default ? cursor_default : "75");
        snprintf(text[0], 300, "address: %s   app: %s", address, app);
        snprintf(text[1], 300, "resolution: %dx%d   FPS: %d   bitrate: %d kbps", width, height, fps, kbps);
        snprintf(text[2], 300, "frame: %ld", frames++);
        snprintf(text[3], 300, "sound: %s", strcmp(sound, "1") ? "on" : "off");
        snprintf(text[4], 300, "cursor size: %s", cursor);
        XClearWindow(d, w);
        XSetForeground(d, gc, WhitePixel(d, s));
        for (int i = 0; i < 5; i++) XDrawString(d, w, gc, 20, 30 + 20 * i, text[i], strlen(text[i]));
        XFlush(d);
        usleep(250000);
    }
}
