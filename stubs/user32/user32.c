/*
 * Ersatz für die Windows-DLLs, die das Programm einbindet (user32, kernel32, advapi32, dwmapi,
 * uxtheme), unter Linux benutzt: eine Bibliothek über X11 (Xlib, XTest, XFixes). Mono lädt sie als
 * libuser32.so und unter den anderen Namen aus LD_LIBRARY_PATH. Nur die aufgerufenen Funktionen.
 *
 * Window handles are X window ids. GetForegroundWindow gives the top-level (client) window.
 * Mono's WinForms gives a Control the id of its inner X window, while the title sits on the outer
 * top-level one; so FindWindow gives Mono's inner id, the one its WndProc answers to. A message
 * is an X ClientMessage of type _SWF_PostMessageAtom with data.l = {hwnd, msg, wParam, lParam}:
 * Mono hands it to the WndProc of the window whose Handle is data.l[0].
 */
#include <X11/Xlib.h>
#include <X11/Xlibint.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <X11/keysym.h>
#include <X11/extensions/XTest.h>
#include <X11/extensions/Xfixes.h>
#include <X11/extensions/XResproto.h>
#include <pthread.h>
#include <poll.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef uintptr_t HWND;
#define AUSSEN __attribute__((visibility("default")))

static pthread_mutex_t sperre = PTHREAD_MUTEX_INITIALIZER;
static Display *anz;     /* Aufrufe aus dem Programm */
static Display *wache;   /* eigener Faden: Tastengriffe und Zwischenablage */
static Window wurzel;
static Atom a_post, a_pid, a_netname, a_utf8, a_state, a_aktiv;
static int fixes_basis, xres_op;
static unsigned long folge = 1;   /* Zählung der Zwischenablage */
static int (*vorher)(Display *, XErrorEvent *);
static int fehler;

/* Angemeldete Tasten: Fenster, Nummer, Win32-Taste und -Zusatztasten, X-Tastencode und -Maske. */
static struct taste { HWND fenster; int id, vk, mod, gehalten; KeyCode code; unsigned maske; } tasten[32];
static int zahl;

/* X-Fehler der eigenen Verbindungen nur merken; fremde gehen an den Behandler davor. */
static int fangen(Display *d, XErrorEvent *e)
{
    if (d == anz || d == wache) { fehler = e->error_code; return 0; }
    return vorher ? vorher(d, e) : 0;
}

static void *wachen(void *);

/* Öffnet die Verbindungen beim ersten Aufruf; immer unter der Sperre. 0, wenn kein X da ist. */
static int bereit(void)
{
    int (*alt)(Display *, XErrorEvent *) = XSetErrorHandler(fangen);
    if (alt != fangen) vorher = alt;
    if (anz) { fehler = 0; return 1; }
    anz = XOpenDisplay(NULL);
    wache = XOpenDisplay(NULL);
    if (!anz || !wache)
    {
        if (anz) XCloseDisplay(anz);
        if (wache) XCloseDisplay(wache);
        anz = wache = NULL;
        return 0;
    }
    wurzel = DefaultRootWindow(anz);
    a_post = XInternAtom(anz, "_SWF_PostMessageAtom", False);
    a_pid = XInternAtom(anz, "_NET_WM_PID", False);
    a_netname = XInternAtom(anz, "_NET_WM_NAME", False);
    a_utf8 = XInternAtom(anz, "UTF8_STRING", False);
    a_state = XInternAtom(anz, "WM_STATE", False);
    a_aktiv = XInternAtom(anz, "_NET_ACTIVE_WINDOW", False);
    int e1, e2;
    if (!XQueryExtension(anz, XRES_NAME, &xres_op, &e1, &e2)) xres_op = 0;
    if (XFixesQueryExtension(wache, &fixes_basis, &e1))
        XFixesSelectSelectionInput(wache, wurzel, XInternAtom(wache, "CLIPBOARD", False),
            XFixesSetSelectionOwnerNotifyMask | XFixesSelectionWindowDestroyNotifyMask | XFixesSelectionClientCloseNotifyMask);
    XSync(wache, False);
    pthread_t faden;
    sigset_t alle, alte;
    sigfillset(&alle);
    pthread_sigmask(SIG_BLOCK, &alle, &alte);   /* Signale bleiben bei den Fäden der Laufzeit */
    pthread_create(&faden, NULL, wachen, NULL);
    pthread_sigmask(SIG_SETMASK, &alte, NULL);
    pthread_detach(faden);
    fehler = 0;
    return 1;
}

#define BEGINN(fehlwert) pthread_mutex_lock(&sperre); if (!bereit()) { pthread_mutex_unlock(&sperre); return fehlwert; }
#define ENDE(wert) do { pthread_mutex_unlock(&sperre); return (wert); } while (0)

/* Die Nachricht als ClientMessage an das Fenster, wie Mono sie erwartet. */
static int senden(Display *d, HWND fenster, long nachricht, long w, long l)
{
    XEvent e;
    memset(&e, 0, sizeof e);
    e.xclient.type = ClientMessage;
    e.xclient.window = fenster;
    e.xclient.message_type = a_post;
    e.xclient.format = 32;
    e.xclient.data.l[0] = (long)fenster;
    e.xclient.data.l[1] = nachricht;
    e.xclient.data.l[2] = w;
    e.xclient.data.l[3] = l;
    fehler = 0;
    XSendEvent(d, fenster, False, NoEventMask, &e);
    XSync(d, False);
    return fehler == 0;
}

/* Liest die Ereignisse des Wächters: Besitzerwechsel der Zwischenablage und gedrückte Tasten. */
static void abholen(void)
{
    while (XPending(wache))
    {
        XEvent e;
        XNextEvent(wache, &e);
        if (fixes_basis && e.type == fixes_basis + XFixesSelectionNotify) { folge++; continue; }
        if (e.type != KeyPress) continue;
        /* Sofort freigeben: der Griff würde sonst auch das eigene Strg+C schlucken. */
        XUngrabKeyboard(wache, e.xkey.time);
        XFlush(wache);
        unsigned m = e.xkey.state & (ShiftMask | ControlMask | Mod1Mask | Mod4Mask);
        for (int i = 0; i < zahl; i++)
        {
            struct taste *t = &tasten[i];
            if (t->code != e.xkey.keycode || t->maske != m) continue;
            if (t->gehalten) break;                     /* MOD_NOREPEAT: Wiederholung der gehaltenen Taste */
            if (t->mod & 0x4000) t->gehalten = 1;
            senden(wache, t->fenster, 0x0312, t->id, (long)((t->vk << 16) | (t->mod & 0xF)));
            break;
        }
    }
}

static int unten(Display *d, KeyCode code)
{
    char tasten_an[32];
    XQueryKeymap(d, tasten_an);
    return code && (tasten_an[code / 8] >> (code % 8)) & 1;
}

static void *wachen(void *nichts)
{
    struct pollfd p = { ConnectionNumber(wache), POLLIN, 0 };
    for (;;)
    {
        int halten = 0;
        pthread_mutex_lock(&sperre);
        for (int i = 0; i < zahl; i++)
            if (tasten[i].gehalten) halten |= tasten[i].gehalten = unten(wache, tasten[i].code);
        abholen();
        pthread_mutex_unlock(&sperre);
        poll(&p, 1, halten ? 20 : 250);
    }
    return nichts;
}

/* ---------- Tasten ---------- */

/* Win32-Tastennummer -> X-Tastensymbol. */
static KeySym symbol(int vk)
{
    static const unsigned short feste[][2] = {
        { 0x08, XK_BackSpace }, { 0x09, XK_Tab }, { 0x0D, XK_Return }, { 0x10, XK_Shift_L }, { 0x11, XK_Control_L },
        { 0x12, XK_Alt_L }, { 0x13, XK_Pause }, { 0x1B, XK_Escape }, { 0x20, XK_space }, { 0x21, XK_Prior },
        { 0x22, XK_Next }, { 0x23, XK_End }, { 0x24, XK_Home }, { 0x25, XK_Left }, { 0x26, XK_Up },
        { 0x27, XK_Right }, { 0x28, XK_Down }, { 0x2C, XK_Print }, { 0x2D, XK_Insert }, { 0x2E, XK_Delete },
        { 0x5B, XK_Super_L }, { 0x5C, XK_Super_R }, { 0x6A, XK_KP_Multiply }, { 0x6B, XK_KP_Add },
        { 0x6D, XK_KP_Subtract }, { 0x6E, XK_KP_Decimal }, { 0x6F, XK_KP_Divide }, { 0xA0, XK_Shift_L },
        { 0xA1, XK_Shift_R }, { 0xA2, XK_Control_L }, { 0xA3, XK_Control_R }, { 0xA4, XK_Alt_L }, { 0xA5, XK_Alt_R },
    };
    if (vk >= '0' && vk <= '9') return XK_0 + vk - '0';
    if (vk >= 'A' && vk <= 'Z') return XK_a + vk - 'A';
    if (vk >= 0x60 && vk <= 0x69) return XK_KP_0 + vk - 0x60;
    if (vk >= 0x70 && vk <= 0x87) return XK_F1 + vk - 0x70;
    for (size_t i = 0; i < sizeof feste / sizeof feste[0]; i++)
        if (feste[i][0] == vk) return feste[i][1];
    return NoSymbol;
}

/* X-Tastencode zur Win32-Taste. 0xE8 (bei Windows unbelegt) wird ein Code ohne Zeichen. */
static KeyCode code(Display *d, int vk)
{
    if (vk != 0xE8) { KeySym s = symbol(vk); return s == NoSymbol ? 0 : XKeysymToKeycode(d, s); }
    int min, max, breite;
    XDisplayKeycodes(d, &min, &max);
    KeySym *karte = XGetKeyboardMapping(d, min, max - min + 1, &breite);
    KeyCode frei = 0;
    for (int k = min; karte && k <= max && !frei; k++)
    {
        int leer = 1;
        for (int j = 0; j < breite; j++) if (karte[(k - min) * breite + j] != NoSymbol) leer = 0;
        if (leer) frei = k;
    }
    if (karte) XFree(karte);
    return frei;
}

/* Win32-Zusatztasten (Alt 1, Strg 2, Umschalt 4, Win 8) als X-Maske. */
static unsigned maske(int mod)
{
    return (mod & 1 ? Mod1Mask : 0) | (mod & 2 ? ControlMask : 0) | (mod & 4 ? ShiftMask : 0) | (mod & 8 ? Mod4Mask : 0);
}

/* Jede Taste auch mit Feststell- und Num-Taste greifen, sonst reagiert sie dann nicht. */
static const unsigned beiwerk[] = { 0, LockMask, Mod2Mask, LockMask | Mod2Mask };

static void loslassen(struct taste *t)
{
    for (int j = 0; j < 4; j++) XUngrabKey(wache, t->code, t->maske | beiwerk[j], wurzel);
}

AUSSEN int RegisterHotKey(HWND fenster, int id, unsigned mod, unsigned vk)
{
    BEGINN(0)
    KeyCode c = code(wache, (int)vk);
    unsigned m = maske((int)mod);
    if (!c || zahl >= 32) ENDE(0);
    for (int i = 0; i < zahl; i++)
        if (tasten[i].code == c && tasten[i].maske == m) ENDE(0);   /* schon vergeben, auch an uns */
    struct taste t = { fenster, id, (int)vk, (int)mod, 0, c, m };
    fehler = 0;
    for (int j = 0; j < 4; j++) XGrabKey(wache, c, m | beiwerk[j], wurzel, False, GrabModeAsync, GrabModeAsync);
    XSync(wache, False);
    if (fehler) { loslassen(&t); XSync(wache, False); ENDE(0); }   /* ein anderes Programm hält die Taste */
    tasten[zahl++] = t;
    ENDE(1);
}

AUSSEN int UnregisterHotKey(HWND fenster, int id)
{
    BEGINN(0)
    int gefunden = 0;
    for (int i = 0; i < zahl; )
    {
        if (tasten[i].fenster == fenster && tasten[i].id == id)
        {
            loslassen(&tasten[i]);
            tasten[i] = tasten[--zahl];
            gefunden = 1;
        }
        else i++;
    }
    XSync(wache, False);
    ENDE(gefunden);
}

AUSSEN short GetAsyncKeyState(int vk)
{
    BEGINN(0)
    int an = 0;
    if (vk == 0x10) an = unten(anz, code(anz, 0xA0)) || unten(anz, code(anz, 0xA1));
    else if (vk == 0x11) an = unten(anz, code(anz, 0xA2)) || unten(anz, code(anz, 0xA3));
    else if (vk == 0x12) an = unten(anz, code(anz, 0xA4)) || unten(anz, code(anz, 0xA5));
    else an = unten(anz, code(anz, vk));
    ENDE(an ? (short)0x8000 : 0);
}

/* INPUT wie in Win32 für 64 Bit: Art an 0, KEYBDINPUT an 8, 40 Bytes je Eintrag. */
AUSSEN unsigned SendInput(unsigned anzahl, const unsigned char *eingaben, int groesse)
{
    if (groesse != 40) return 0;
    BEGINN(0)
    unsigned n = 0;
    for (; n < anzahl; n++)
    {
        const unsigned char *e = eingaben + 40 * n;
        uint32_t art, flags;
        uint16_t vk;
        memcpy(&art, e, 4);
        memcpy(&vk, e + 8, 2);
        memcpy(&flags, e + 12, 4);
        KeyCode c = art == 1 && !(flags & 0x0C) ? code(anz, vk) : 0;   /* nur Tastatur, ohne UNICODE/SCANCODE */
        if (!c) break;
        XTestFakeKeyEvent(anz, c, !(flags & 2), CurrentTime);
    }
    XSync(anz, False);
    ENDE(n);
}

/* ---------- Fenster ---------- */

static long eigenschaft(Window w, Atom name, Atom art)
{
    Atom typ;
    int format;
    unsigned long n, rest;
    unsigned char *daten = NULL;
    long wert = -1;
    if (XGetWindowProperty(anz, w, name, 0, 1, False, art, &typ, &format, &n, &rest, &daten) == Success
        && daten && n == 1 && format == 32)
        wert = *(long *)daten;
    if (daten) XFree(daten);
    return wert;
}

static Window eltern(Window w)
{
    Window r, e = 0, *kinder = NULL;
    unsigned n;
    if (!XQueryTree(anz, w, &r, &e, &kinder, &n)) return 0;
    if (kinder) XFree(kinder);
    return e;
}

/* Das Fenster mit WM_STATE unter w (bei einer Fensterverwaltung das Programmfenster im Rahmen). */
static Window mit_zustand(Window w, int tiefe)
{
    if (eigenschaft(w, a_state, a_state) != -1) return w;
    Window r, e, *kinder = NULL, f = 0;
    unsigned n;
    if (tiefe > 0 && XQueryTree(anz, w, &r, &e, &kinder, &n))
        for (unsigned i = 0; i < n && !f; i++) f = mit_zustand(kinder[i], tiefe - 1);
    if (kinder) XFree(kinder);
    return f;
}

AUSSEN HWND GetForegroundWindow(void)
{
    BEGINN(0)
    Window f, e;
    int zurueck;
    XGetInputFocus(anz, &f, &zurueck);
    if (f == None || f == PointerRoot || f == wurzel)
    {
        /* Fokus folgt dem Zeiger: das Fenster oberster Ebene darunter. */
        Window r;
        int x, y, wx, wy;
        unsigned m;
        f = 0;
        XQueryPointer(anz, wurzel, &r, &f, &x, &y, &wx, &wy, &m);
    }
    while (f && (e = eltern(f)) && e != wurzel) f = e;
    if (!f || fehler) ENDE(0);
    Window k = mit_zustand(f, 3);
    ENDE(k ? k : f);
}

AUSSEN int IsWindow(HWND fenster)
{
    if (!fenster) return 0;
    BEGINN(0)
    XWindowAttributes a;
    ENDE(XGetWindowAttributes(anz, fenster, &a) && !fehler);
}

/* Prozessnummer des X-Programms über die Erweiterung X-Resource (für Fenster ohne _NET_WM_PID). */
static long xres_pid(Window w)
{
    Display *dpy = anz;   /* so heißt sie in den Makros von Xlibint.h */
    xXResQueryClientIdsReq *anfrage;
    xXResQueryClientIdsReply antwort;
    long pid = -1;
    LockDisplay(dpy);
    GetReqExtra(XResQueryClientIds, sz_xXResClientIdSpec, anfrage);
    anfrage->reqType = xres_op;
    anfrage->XResReqType = X_XResQueryClientIds;
    anfrage->numSpecs = 1;
    xXResClientIdSpec *spec = (xXResClientIdSpec *)(anfrage + 1);
    spec->client = w;
    spec->mask = X_XResLocalClientPIDMask;
    if (_XReply(dpy, (xReply *)&antwort, 0, xFalse))
    {
        unsigned laenge = antwort.length * 4;
        unsigned char *daten = malloc(laenge ? laenge : 1);
        _XRead(dpy, (char *)daten, laenge);
        for (unsigned pos = 0; antwort.numIds-- && pos + 12 <= laenge; )
        {
            xXResClientIdValue wert;
            memcpy(&wert, daten + pos, 12);
            if (wert.spec.mask == X_XResLocalClientPIDMask && wert.length == 4 && pos + 16 <= laenge)
            {
                uint32_t p;
                memcpy(&p, daten + pos + 12, 4);
                pid = p;
            }
            pos += 12 + wert.length;
        }
        free(daten);
    }
    UnlockDisplay(dpy);
    SyncHandle();
    return pid;
}

AUSSEN unsigned GetWindowThreadProcessId(HWND fenster, unsigned *prozess)
{
    if (prozess) *prozess = 0;
    if (!fenster) return 0;
    BEGINN(0)
    long pid = -1;
    /* Zum Fenster gehen, das die Nummer trägt; Monos Fenster tragen keine, dann fragt X den Server. */
    for (Window w = fenster; w && w != wurzel && pid == -1 && !fehler; w = eltern(w))
        pid = eigenschaft(w, a_pid, XA_CARDINAL);
    if (pid == -1 && xres_op && !fehler) pid = xres_pid(fenster);
    if (pid <= 0 || fehler) ENDE(0);
    if (prozess) *prozess = (unsigned)pid;
    ENDE((unsigned)pid);
}

/* UTF-16 -> UTF-8 in einen Puffer fester Größe. */
static void utf8(const uint16_t *t, char *aus, size_t platz)
{
    size_t n = 0;
    for (; t && *t && n + 5 < platz; t++)
    {
        uint32_t z = *t;
        if (z >= 0xD800 && z < 0xDC00 && t[1] >= 0xDC00 && t[1] < 0xE000) { z = 0x10000 + ((z - 0xD800) << 10) + (t[1] - 0xDC00); t++; }
        if (z < 0x80) aus[n++] = (char)z;
        else if (z < 0x800) { aus[n++] = (char)(0xC0 | z >> 6); aus[n++] = (char)(0x80 | (z & 0x3F)); }
        else if (z < 0x10000) { aus[n++] = (char)(0xE0 | z >> 12); aus[n++] = (char)(0x80 | (z >> 6 & 0x3F)); aus[n++] = (char)(0x80 | (z & 0x3F)); }
        else { aus[n++] = (char)(0xF0 | z >> 18); aus[n++] = (char)(0x80 | (z >> 12 & 0x3F)); aus[n++] = (char)(0x80 | (z >> 6 & 0x3F)); aus[n++] = (char)(0x80 | (z & 0x3F)); }
    }
    aus[n] = 0;
}

/* Fenstertitel als UTF-8: _NET_WM_NAME, sonst WM_NAME (Latin-1). */
static int titel(Window w, char *aus, size_t platz)
{
    Atom typ;
    int format;
    unsigned long n, rest;
    unsigned char *daten = NULL;
    aus[0] = 0;
    if (XGetWindowProperty(anz, w, a_netname, 0, 1024, False, a_utf8, &typ, &format, &n, &rest, &daten) == Success && daten && typ == a_utf8)
        snprintf(aus, platz, "%s", (char *)daten);
    else
    {
        if (daten) XFree(daten);
        daten = NULL;
        char *name = NULL;
        if (!XFetchName(anz, w, &name) || !name) return 0;
        size_t k = 0;
        for (unsigned char *z = (unsigned char *)name; *z && k + 3 < platz; z++)
            if (*z < 0x80) aus[k++] = (char)*z;
            else { aus[k++] = (char)(0xC0 | *z >> 6); aus[k++] = (char)(0x80 | (*z & 0x3F)); }
        aus[k] = 0;
        XFree(name);
        return 1;
    }
    XFree(daten);
    return 1;
}

static int passt(Window w, const char *klasse, const char *name)
{
    char t[1024];
    if (name && (!titel(w, t, sizeof t) || strcmp(t, name))) return 0;
    if (!klasse) return 1;
    XClassHint h = { NULL, NULL };
    int ja = XGetClassHint(anz, w, &h) && h.res_class && !strcmp(h.res_class, klasse);
    if (h.res_name) XFree(h.res_name);
    if (h.res_class) XFree(h.res_class);
    return ja;
}

AUSSEN HWND FindWindowW(const uint16_t *klasse, const uint16_t *name)
{
    BEGINN(0)
    char k[512], n[1024];
    utf8(klasse, k, sizeof k);
    utf8(name, n, sizeof n);
    Window r, e, *kinder = NULL, gefunden = 0;
    unsigned zahl_k;
    if (XQueryTree(anz, wurzel, &r, &e, &kinder, &zahl_k))
        for (unsigned i = zahl_k; i-- > 0 && !gefunden; )   /* oben liegende zuerst */
        {
            Window w = mit_zustand(kinder[i], 2);
            if (!w) w = kinder[i];
            if (passt(w, klasse ? k : NULL, name ? n : NULL)) gefunden = w;
        }
    if (kinder) XFree(kinder);
    /* Monos Fenster tragen den Titel außen, ohne WM_CLASS; ihr Griff ist das einzige Kind darin. */
    XClassHint h = { NULL, NULL };
    if (gefunden && !XGetClassHint(anz, gefunden, &h) && XQueryTree(anz, gefunden, &r, &e, &kinder, &zahl_k))
    {
        if (zahl_k == 1) gefunden = kinder[0];
        if (kinder) XFree(kinder);
    }
    if (h.res_name) XFree(h.res_name);
    if (h.res_class) XFree(h.res_class);
    ENDE(gefunden);
}

AUSSEN int GetClassNameW(HWND fenster, uint16_t *aus, int platz)
{
    if (!fenster || platz <= 0) return 0;
    BEGINN(0)
    XClassHint h = { NULL, NULL };
    int n = 0;
    if (XGetClassHint(anz, fenster, &h) && h.res_class)
        for (; h.res_class[n] && n < platz - 1; n++) aus[n] = (unsigned char)h.res_class[n];
    aus[n] = 0;
    if (h.res_name) XFree(h.res_name);
    if (h.res_class) XFree(h.res_class);
    ENDE(n);
}

AUSSEN int PostMessage(HWND fenster, int nachricht, intptr_t w, intptr_t l)
{
    if (!fenster) return 0;
    BEGINN(0)
    ENDE(senden(anz, fenster, nachricht, w, l));
}

AUSSEN int IsIconic(HWND fenster)
{
    BEGINN(0)
    ENDE(eigenschaft(fenster, a_state, a_state) == IconicState);
}

AUSSEN int ShowWindow(HWND fenster, int art)
{
    BEGINN(0)
    XWindowAttributes a;
    int sichtbar = XGetWindowAttributes(anz, fenster, &a) && a.map_state == IsViewable;
    if (art == 0) XUnmapWindow(anz, fenster);   /* SW_HIDE */
    else XMapRaised(anz, fenster);
    XSync(anz, False);
    ENDE(sichtbar);
}

AUSSEN int SetForegroundWindow(HWND fenster)
{
    BEGINN(0)
    XWindowAttributes a;
    if (!XGetWindowAttributes(anz, fenster, &a) || a.map_state != IsViewable) ENDE(0);
    /* Eine Fensterverwaltung bittet man; ohne sie setzt man den Fokus selbst. */
    XEvent e;
    memset(&e, 0, sizeof e);
    e.xclient.type = ClientMessage;
    e.xclient.window = fenster;
    e.xclient.message_type = a_aktiv;
    e.xclient.format = 32;
    e.xclient.data.l[0] = 2;
    XSendEvent(anz, wurzel, False, SubstructureRedirectMask | SubstructureNotifyMask, &e);
    Window oben = fenster, e2;
    while ((e2 = eltern(oben)) && e2 != wurzel) oben = e2;
    XRaiseWindow(anz, oben);
    XSetInputFocus(anz, fenster, RevertToPointerRoot, CurrentTime);
    XSync(anz, False);
    ENDE(fehler == 0);
}

/* ---------- Zwischenablage ---------- */

AUSSEN unsigned GetClipboardSequenceNumber(void)
{
    BEGINN(0)
    /* Eine Rundreise holt alle Besitzerwechsel ab, die der Server bis jetzt gesehen hat. */
    XSync(wache, False);
    abholen();
    ENDE((unsigned)folge);
}

/* ---------- Kosmetik: gelingt, ohne etwas zu tun ---------- */

AUSSEN int SetProcessDPIAware(void) { return 1; }
AUSSEN int AllowSetForegroundWindow(unsigned prozess) { (void)prozess; return 1; }
/* Monos Icon aus einem Griff kann den Griff weiter nutzen; er wird deshalb nicht freigegeben. */
AUSSEN int DestroyIcon(void *griff) { (void)griff; return 1; }
AUSSEN int DwmSetWindowAttribute(HWND fenster, int art, int *wert, int groesse) { (void)fenster; (void)art; (void)wert; (void)groesse; return 0; }
AUSSEN int SetWindowTheme(HWND fenster, const uint16_t *programm, const uint16_t *liste) { (void)fenster; (void)programm; (void)liste; return 0; }

/* ---------- Prozesse (kernel32, advapi32) ---------- */

/* Ein Prozessgriff ist hier die Prozessnummer selbst. */
AUSSEN void *OpenProcess(unsigned zugriff, int erben, unsigned pid)
{
    char pfad[64];
    (void)zugriff; (void)erben;
    snprintf(pfad, sizeof pfad, "/proc/%u/status", pid);
    FILE *f = pid ? fopen(pfad, "r") : NULL;
    if (!f) return NULL;
    fclose(f);
    return (void *)(uintptr_t)pid;
}

AUSSEN int CloseHandle(void *griff) { return griff != NULL; }

AUSSEN int OpenProcessToken(void *prozess, unsigned zugriff, void **token)
{
    (void)zugriff;
    *token = prozess;
    return prozess != NULL;
}

/* Nur TokenElevation (20): erhöht heißt hier, die wirksame Benutzernummer ist 0. */
AUSSEN int GetTokenInformation(void *token, int klasse, void *aus, unsigned laenge, unsigned *geliefert)
{
    char pfad[64], zeile[256];
    unsigned echt, wirksam;
    int gefunden = 0;
    if (klasse != 20 || laenge < 4) return 0;
    snprintf(pfad, sizeof pfad, "/proc/%u/status", (unsigned)(uintptr_t)token);
    FILE *f = fopen(pfad, "r");
    if (!f) return 0;
    while (!gefunden && fgets(zeile, sizeof zeile, f))
        gefunden = sscanf(zeile, "Uid: %u %u", &echt, &wirksam) == 2;
    fclose(f);
    if (!gefunden) return 0;
    uint32_t erhoeht = wirksam == 0;
    memcpy(aus, &erhoeht, 4);
    if (geliefert) *geliefert = 4;
    return 1;
}
