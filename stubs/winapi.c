/*
 * Stand-in: o gerenciador de janelas e o GDI do Windows (user32.dll, gdi32.dll), so os pontos
 * de entrada que OverlayForm.cs declara, para o overlay rodar com Mono sob X11 (Xvfb).
 * O App.config mapeia user32.dll e gdi32.dll para esta biblioteca (libwinapi.so), que o
 * GammaOverlay.csproj compila com gcc (-lX11 -lXext -lgdiplus).
 *
 * - Sob Mono, o handle de um Form e a janela X11 "cliente"; a mae dela e a janela de topo.
 * - Bitmap.GetHbitmap() devolve uma imagem da libgdiplus (GpBitmap*), lida aqui com
 *   GdipBitmapLockBits; DeleteObject a libera (GdipDisposeImage).
 * - UpdateLayeredWindow poe os pixels (XPutImage) como fundo de uma janela filha que cobre a do
 *   Form e recorta a janela de topo (XShape) para que so os pixels desenhados (alpha > 0) cubram
 *   a tela. Sem compositor, a mistura dos pixels semitransparentes e feita aqui: a cada quadro a
 *   tela por baixo (XGetImage da raiz) e lida onde o quadro anterior nao cobria e guardada num
 *   "fundo" por janela; onde cobria vale o ultimo valor visto (supoe-se que o grafico nao mudou
 *   por baixo do desenho). O pixel mostrado e o do quadro misturado com esse fundo pelo alpha.
 * - A forma de entrada segue WS_EX_TRANSPARENT do estilo estendido guardado por SetWindowLong:
 *   com o bit ligado os cliques atravessam. Uma janela sem estilo guardado e tratada como
 *   atravessavel (o overlay nasce assim: CreateParams liga WS_EX_TRANSPARENT fora do modo
 *   interativo), e GetWindowLong dela devolve 0 como qualquer indice nunca gravado.
 * - RegisterHotKey agarra a tecla com os modificadores na raiz (XGrabKey, tambem com CapsLock e
 *   NumLock) numa conexao propria, que uma thread espera; cada aperto vira WM_HOTKEY postado a
 *   janela (PostMessage) e solta o teclado que o agarre tomou (XUngrabKeyboard), para que as
 *   solturas seguintes cheguem a janela, como no Windows, que so toma o aperto. A janela de topo
 *   sob o ponteiro no aperto (a que recebeu Ctrl/Alt/Shift) ganha tambem, por XSendEvent, a
 *   soltura de cada um deles: a soltura real pode ir a raiz (a janela deixou de tomar o mouse)
 *   ou ao agarre. Tecla ja agarrada por outro cliente (BadAccess) da 0, como no Windows.
 * - WindowFromPoint nao acha outra janela (0); GetWindow devolve 0.
 * Nenhuma verificacao de licenca ou chave vive aqui.
 */
#include <X11/Xlib.h>
#include <X11/keysym.h>
#include <X11/Xutil.h>
#include <X11/extensions/shape.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef struct { int x, y; } PONTO;
typedef struct { int cx, cy; } TAMANHO;
typedef struct { int esq, topo, dir, base; } RETANGULO;
typedef struct { unsigned char op, flags, alfaConst, formato; } MISTURA;

/* libgdiplus (sem cabecalho no Debian): so o que se usa aqui. */
typedef struct { int X, Y, Width, Height; } GpRect;
typedef struct { unsigned Width, Height; int Stride; int PixelFormat; void *Scan0; uintptr_t Reserved; } BitmapData;
extern int GdipBitmapLockBits(void *bmp, const GpRect *r, unsigned flags, int formato, BitmapData *d);
extern int GdipBitmapUnlockBits(void *bmp, BitmapData *d);
extern int GdipDisposeImage(void *img);
#define FORMATO_ARGB32 0x0026200A
#define LEITURA 1

#define GWL_EXSTYLE (-20)
#define WS_EX_TRANSPARENT 0x20
#define MAGICO_DC 0x44433332

typedef struct { int magico; void *objeto; } DC;   /* HDC: o objeto selecionado (GpBitmap*) */

typedef struct { Window w; int indice; intptr_t valor; } LONGO;
static LONGO longos[256];
static int nLongos;

static Display *dpy, *dpyAtalhos;   /* dpyAtalhos: so os atalhos, lida pela thread Esperar */
static pthread_mutex_t trava = PTHREAD_MUTEX_INITIALIZER;
static int erroX;
static XErrorHandler tratadorAnterior;

/* Erros das proprias conexoes ficam aqui (janela que sumiu etc.); os do Mono seguem adiante. */
static int TratarErro(Display *d, XErrorEvent *e)
{
    if (d == dpy || (d && d == dpyAtalhos)) { erroX = e->error_code; return 0; }
    return tratadorAnterior ? tratadorAnterior(d, e) : 0;
}

/* Trava, abre a conexao se ainda nao ha (NULL sem display) e captura os erros X ate Sair(). */
static Display *Entrar(void)
{
    pthread_mutex_lock(&trava);
    if (!dpy) dpy = XOpenDisplay(NULL);
    if (dpy) { erroX = 0; tratadorAnterior = XSetErrorHandler(TratarErro); }
    return dpy;
}

/* Espera o servidor responder (erros chegam antes de soltar); 1 se havia display e nao houve erro. */
static int Sair(void)
{
    int ok = 0;
    if (dpy) {
        XSync(dpy, False);
        XSetErrorHandler(tratadorAnterior);
        ok = erroX == 0;
    }
    pthread_mutex_unlock(&trava);
    return ok;
}

static Window Mae(Display *d, Window w)
{
    Window raiz = 0, mae = 0, *filhos = NULL;
    unsigned n = 0;
    if (!XQueryTree(d, w, &raiz, &mae, &filhos, &n)) return 0;
    if (filhos) XFree(filhos);
    return mae;
}

/* Janela de topo do Form: a mae da janela cliente (ou a propria, se ja for filha da raiz). */
static Window Topo(Display *d, Window w)
{
    Window m = Mae(d, w);
    return (m == 0 || m == DefaultRootWindow(d)) ? w : m;
}

static LONGO *AcharLongo(Window w, int indice, int criar)
{
    for (int i = 0; i < nLongos; i++)
        if (longos[i].w == w && longos[i].indice == indice) return &longos[i];
    if (!criar || nLongos == (int)(sizeof longos / sizeof longos[0])) return NULL;
    longos[nLongos].w = w; longos[nLongos].indice = indice; longos[nLongos].valor = 0;
    return &longos[nLongos++];
}

/* Forma de entrada da janela de topo: vazia (cliques atravessam) ou igual a forma visivel. */
static void AplicarEntrada(Display *d, Window w)
{
    LONGO *ex = AcharLongo(w, GWL_EXSTYLE, 0);
    Window topo = Topo(d, w);
    if (!ex || (ex->valor & WS_EX_TRANSPARENT))
        XShapeCombineRectangles(d, topo, ShapeInput, 0, 0, NULL, 0, ShapeSet, Unsorted);
    else
        XShapeCombineMask(d, topo, ShapeInput, 0, 0, None, ShapeSet);
}

void *WindowFromPoint(PONTO p) { (void)p; return NULL; }
void *GetWindow(void *h, unsigned cmd) { (void)h; (void)cmd; return NULL; }

unsigned GetWindowThreadProcessId(void *h, unsigned *pid)
{
    (void)h;
    if (pid) *pid = (unsigned)getpid();
    return (unsigned)getpid();   /* a thread da interface e a principal: no Linux, tid == pid */
}

void *GetDesktopWindow(void)
{
    Display *d = Entrar();
    Window r = d ? DefaultRootWindow(d) : 0;
    Sair();
    return (void *)r;
}

/* GA_PARENT (1) = a mae; GA_ROOT (2) e GA_ROOTOWNER (3) = a janela filha da raiz. */
void *GetAncestor(void *h, unsigned flags)
{
    Display *d = Entrar();
    if (!d) { Sair(); return NULL; }
    Window w = (Window)h, raiz = DefaultRootWindow(d), m = Mae(d, w);
    if (flags != 1)
        while (m != 0 && m != raiz) { w = m; m = Mae(d, w); }
    else w = m;
    int ok = Sair();
    return (ok && m != 0 && (Window)h != raiz) ? (void *)w : NULL;
}

int GetWindowRect(void *h, RETANGULO *r)
{
    Display *d = Entrar();
    if (!d) { Sair(); return 0; }
    XWindowAttributes a;
    Window filho;
    int x = 0, y = 0;
    int ok = XGetWindowAttributes(d, (Window)h, &a)
        && XTranslateCoordinates(d, (Window)h, DefaultRootWindow(d), 0, 0, &x, &y, &filho);
    if (!Sair() || !ok) return 0;
    r->esq = x - a.border_width; r->topo = y - a.border_width;
    r->dir = x + a.width + a.border_width; r->base = y + a.height + a.border_width;
    return 1;
}

/* Mensagem postada do jeito que o driver X11 do Mono entrega na fila do Form. */
int PostMessage(void *h, int msg, void *w, void *l)
{
    Display *d = Entrar();
    if (!d) { Sair(); return 0; }
    XEvent e;
    memset(&e, 0, sizeof e);
    e.xclient.type = ClientMessage;
    e.xclient.window = (Window)h;
    e.xclient.message_type = XInternAtom(d, "_SWF_PostMessageAtom", False);
    e.xclient.format = 32;
    e.xclient.data.l[0] = (long)h;
    e.xclient.data.l[1] = msg;
    e.xclient.data.l[2] = (long)w;
    e.xclient.data.l[3] = (long)l;
    XSendEvent(d, (Window)h, False, NoEventMask, &e);
    return Sair();
}

#define WM_HOTKEY 0x0312

typedef struct { void *h; int id; KeyCode tecla; unsigned mods; } ATALHO;
static ATALHO atalhos[64];
static int nAtalhos;
static const unsigned travas[] = { 0, LockMask, Mod2Mask, LockMask | Mod2Mask };   /* CapsLock, NumLock */

/* A thread dos atalhos: espera a conexao (sem a trava) e le os eventos com ela. */
static void *Esperar(void *arg)
{
    (void)arg;
    for (;;) {
        ATALHO achados[8];
        int n = 0;
        pthread_mutex_lock(&trava);
        while (XPending(dpyAtalhos)) {
            XEvent e;
            XNextEvent(dpyAtalhos, &e);
            if (e.type != KeyPress) continue;
            XUngrabKeyboard(dpyAtalhos, e.xkey.time);   /* solturas de Ctrl/Alt vao para a janela */
            if (e.xkey.subwindow != None) {   /* e a janela que tomou os apertos as recebe mesmo assim */
                static const struct { unsigned mascara; KeySym tecla; } modificadores[] = {
                    { ControlMask, XK_Control_L }, { Mod1Mask, XK_Alt_L }, { ShiftMask, XK_Shift_L } };
                XEvent s = e;
                s.type = KeyRelease; s.xkey.window = e.xkey.subwindow; s.xkey.subwindow = None;
                for (int i = 0; i < 3; i++)
                    if (e.xkey.state & modificadores[i].mascara) {
                        s.xkey.keycode = XKeysymToKeycode(dpyAtalhos, modificadores[i].tecla);
                        XSendEvent(dpyAtalhos, s.xkey.window, False, KeyReleaseMask, &s);
                    }
            }
            unsigned mods = e.xkey.state & (ShiftMask | ControlMask | Mod1Mask);
            for (int i = 0; i < nAtalhos && n < 8; i++)
                if (atalhos[i].tecla == e.xkey.keycode && atalhos[i].mods == mods) achados[n++] = atalhos[i];
        }
        pthread_mutex_unlock(&trava);
        for (int i = 0; i < n; i++) PostMessage(achados[i].h, WM_HOTKEY, (void *)(intptr_t)achados[i].id, NULL);
        /* Com prazo: um XSync de RegisterHotKey pode ter posto um evento na fila sem acordar o poll. */
        struct pollfd p = { ConnectionNumber(dpyAtalhos), POLLIN, 0 };
        poll(&p, 1, 200);
    }
    return NULL;
}

/* Agarra ou solta a combinacao nas quatro variantes de CapsLock/NumLock. */
static void Agarrar(ATALHO *a, int agarrar)
{
    Window raiz = DefaultRootWindow(dpyAtalhos);
    for (int i = 0; i < 4; i++)
        if (agarrar) XGrabKey(dpyAtalhos, a->tecla, a->mods | travas[i], raiz, False, GrabModeAsync, GrabModeAsync);
        else XUngrabKey(dpyAtalhos, a->tecla, a->mods | travas[i], raiz);
}

/* MOD_ALT 1, MOD_CONTROL 2, MOD_SHIFT 4; vk de letra (o codigo ASCII da maiuscula). */
int RegisterHotKey(void *h, int id, int mod, int vk)
{
    Display *d = Entrar();
    if (d && !dpyAtalhos && (dpyAtalhos = XOpenDisplay(NULL))) {
        pthread_t t;
        if (pthread_create(&t, NULL, Esperar, NULL) == 0) pthread_detach(t);
        else { XCloseDisplay(dpyAtalhos); dpyAtalhos = NULL; }
    }
    KeySym k = vk >= 'A' && vk <= 'Z' ? XK_a + (vk - 'A') : NoSymbol;
    ATALHO a = { h, id, dpyAtalhos && k != NoSymbol ? XKeysymToKeycode(dpyAtalhos, k) : 0,
                 (mod & 1 ? Mod1Mask : 0) | (mod & 2 ? ControlMask : 0) | (mod & 4 ? ShiftMask : 0) };
    int ok = a.tecla != 0 && nAtalhos < (int)(sizeof atalhos / sizeof atalhos[0]);
    for (int i = 0; ok && i < nAtalhos; i++)
        if (atalhos[i].tecla == a.tecla && atalhos[i].mods == a.mods) ok = 0;   /* ja registrado */
    if (ok) {
        Agarrar(&a, 1);
        XSync(dpyAtalhos, False);
        if (erroX) { Agarrar(&a, 0); XSync(dpyAtalhos, False); ok = 0; }   /* BadAccess: de outro */
        else atalhos[nAtalhos++] = a;
    }
    return Sair() && ok;
}

int UnregisterHotKey(void *h, int id)
{
    Display *d = Entrar();
    int achou = 0;
    for (int i = 0; d && dpyAtalhos && i < nAtalhos; i++)
        if (atalhos[i].h == h && atalhos[i].id == id) {
            Agarrar(&atalhos[i], 0);
            atalhos[i--] = atalhos[--nAtalhos];
            achou = 1;
        }
    if (achou) XSync(dpyAtalhos, False);
    return Sair() && achou;
}

void *GetWindowLongPtr(void *h, int i)
{
    pthread_mutex_lock(&trava);
    LONGO *v = AcharLongo((Window)h, i, 0);
    intptr_t r = v ? v->valor : 0;
    pthread_mutex_unlock(&trava);
    return (void *)r;
}
#define LONGO32(p) ((void *)(intptr_t)(int32_t)(intptr_t)(p))   /* LONG de 32 bits, com sinal */
void *GetWindowLong(void *h, int i) { return LONGO32(GetWindowLongPtr(h, i)); }

/* Guarda o valor e devolve o anterior; o estilo estendido ja vale para os cliques. */
void *SetWindowLongPtr(void *h, int i, void *v)
{
    Display *d = Entrar();   /* sem display o valor fica guardado do mesmo jeito */
    LONGO *l = AcharLongo((Window)h, i, 1);
    intptr_t antes = l ? l->valor : 0;
    if (l) l->valor = (intptr_t)v;
    if (d && l && i == GWL_EXSTYLE) AplicarEntrada(d, (Window)h);
    Sair();
    return (void *)antes;
}
void *SetWindowLong(void *h, int i, void *v) { return LONGO32(SetWindowLongPtr(h, i, LONGO32(v))); }

static DC *NovoDC(void)
{
    DC *dc = calloc(1, sizeof(DC));
    if (dc) dc->magico = MAGICO_DC;
    return dc;
}
static int LiberarDC(DC *dc)
{
    if (!dc || dc->magico != MAGICO_DC) return 0;
    dc->magico = 0;
    free(dc);
    return 1;
}

void *GetDC(void *h) { (void)h; return NovoDC(); }
int ReleaseDC(void *h, void *dc) { (void)h; return LiberarDC(dc); }
void *CreateCompatibleDC(void *dc) { (void)dc; return NovoDC(); }
int DeleteDC(void *dc) { return LiberarDC(dc); }

void *SelectObject(void *hdc, void *o)
{
    DC *dc = hdc;
    if (!dc || dc->magico != MAGICO_DC) return NULL;
    void *antes = dc->objeto;
    dc->objeto = o;
    return antes;
}

int DeleteObject(void *o) { return o && GdipDisposeImage(o) == 0; }

typedef struct {
    Window jan, tela;
    uint32_t *fundo;     /* a tela por baixo de cada pixel do quadro (0xRRGGBB) */
    char *mascara;       /* forma do quadro anterior, 1 bit por pixel: o que ele cobria */
    int x, y, w, a;      /* posicao na tela e tamanho do quadro a que fundo e mascara se referem */
} TELA;
static TELA telas[16];
static int proximaTela;

/*
 * Janela filha (desta conexao) que cobre a janela do Form e mostra o quadro como fundo: o
 * servidor a repinta sozinho quando exposta, e o Mono, que nao a conhece, nao pinta por cima.
 * Ela nao escolhe eventos, entao os cliques sobem para a janela do Form.
 */
static TELA *Tela(Display *d, Window jan, XWindowAttributes *at)
{
    int n = sizeof telas / sizeof telas[0], i = 0;
    XWindowAttributes ta;
    while (i < n && telas[i].jan != jan) i++;
    if (i < n) {
        if (XGetWindowAttributes(d, telas[i].tela, &ta)) {
            if (ta.width != at->width || ta.height != at->height)
                XResizeWindow(d, telas[i].tela, at->width, at->height);
            return &telas[i];
        }
        erroX = 0;   /* sumiu com uma janela antiga de mesmo numero: cria outra */
    } else i = proximaTela++ % n;
    free(telas[i].fundo);
    free(telas[i].mascara);
    memset(&telas[i], 0, sizeof telas[i]);
    telas[i].jan = jan;
    telas[i].tela = XCreateWindow(d, jan, 0, 0, at->width, at->height, 0, CopyFromParent,
                                  InputOutput, CopyFromParent, 0, NULL);
    XMapWindow(d, telas[i].tela);
    return &telas[i];
}

/* Cor 0xRRGGBB no formato de pixel da janela (visual que nao seja o comum de 24 bits). */
static unsigned long Cor(XImage *img, uint32_t p)
{
    return ((p >> 16 & 0xff) * img->red_mask / 0xff & img->red_mask)
        | ((p >> 8 & 0xff) * img->green_mask / 0xff & img->green_mask)
        | ((p & 0xff) * img->blue_mask / 0xff & img->blue_mask);
}

/* O contrario de Cor: componente de 0 a 255 do pixel p sob a mascara m. */
static uint32_t Canal(unsigned long p, unsigned long m)
{
    unsigned long baixo = m & (~m + 1);
    return m ? (uint32_t)((p & m) / baixo * 255 / (m / baixo)) : 0;
}

/*
 * Atualiza o fundo de t para o quadro w x a no ponto de tela (sx, sy): le a raiz (o que a tela
 * mostra) e copia os pixels que o quadro anterior nao cobria. Sem quadro anterior do mesmo
 * tamanho e lugar, a janela de topo e recortada a nada antes, para a leitura nao pegar o fundo
 * nao pintado do Form, e quem esta por baixo ganha um instante para se repintar.
 */
static void Fundo(Display *x, TELA *t, Window topo, int sx, int sy, int w, int a)
{
    if (!t->fundo || t->w != w || t->a != a || t->x != sx || t->y != sy) {
        free(t->fundo);
        free(t->mascara);
        t->fundo = calloc((size_t)w * a, sizeof(uint32_t));
        t->mascara = calloc((size_t)(w + 7) / 8 * a, 1);
        t->x = sx; t->y = sy; t->w = w; t->a = a;
        if (!t->fundo || !t->mascara) { free(t->fundo); free(t->mascara); t->fundo = NULL; t->mascara = NULL; return; }
        XShapeCombineRectangles(x, topo, ShapeBounding, 0, 0, NULL, 0, ShapeSet, Unsorted);
        XSync(x, False);
        usleep(100000);
    }
    int scr = DefaultScreen(x), linhaMascara = (w + 7) / 8;
    int x0 = sx < 0 ? 0 : sx, y0 = sy < 0 ? 0 : sy;
    int x1 = sx + w < DisplayWidth(x, scr) ? sx + w : DisplayWidth(x, scr);
    int y1 = sy + a < DisplayHeight(x, scr) ? sy + a : DisplayHeight(x, scr);
    if (x1 <= x0 || y1 <= y0) return;
    XImage *g = XGetImage(x, DefaultRootWindow(x), x0, y0, x1 - x0, y1 - y0, AllPlanes, ZPixmap);
    if (!g) return;
    int direto = g->bits_per_pixel == 32 && g->red_mask == 0xff0000
        && g->green_mask == 0xff00 && g->blue_mask == 0xff && g->byte_order == LSBFirst;
    for (int y = 0; y < y1 - y0; y++) {
        int fy = y0 - sy + y, fx = x0 - sx;
        uint32_t *lido = (uint32_t *)(g->data + (size_t)y * g->bytes_per_line);
        uint32_t *f = t->fundo + (size_t)fy * w + fx;
        char *m = t->mascara + (size_t)fy * linhaMascara;
        for (int i = 0; i < x1 - x0; i++, fx++) {
            if (m[fx / 8] & (1 << (fx % 8))) continue;   /* coberto pelo quadro anterior */
            if (direto) f[i] = lido[i] & 0xffffff;
            else {
                unsigned long p = XGetPixel(g, i, y);
                f[i] = Canal(p, g->red_mask) << 16 | Canal(p, g->green_mask) << 8 | Canal(p, g->blue_mask);
            }
        }
    }
    XDestroyImage(g);
}

/* O pixel p (ARGB nao pre-multiplicado) com opacidade alfa sobre o fundo f. */
static uint32_t Misturar(uint32_t p, uint32_t f, unsigned alfa)
{
    uint32_t r = 0;
    for (int s = 0; s < 24; s += 8)
        r |= (((p >> s & 0xff) * alfa + (f >> s & 0xff) * (255 - alfa) + 127) / 255) << s;
    return r;
}

/*
 * Mostra o quadro do bitmap selecionado em src na janela h: pixels em (ps) do bitmap, tamanho s,
 * no ponto de tela d. A janela nao e movida (o Mono cuida da geometria): o quadro e posto
 * deslocado de d menos a origem atual da janela.
 */
int UpdateLayeredWindow(void *h, void *dst, PONTO *d, TAMANHO *s, void *src, PONTO *ps,
                        int chave, MISTURA *b, int f)
{
    DC *dc = src;
    (void)dst; (void)chave; (void)f;
    if (!dc || dc->magico != MAGICO_DC || !dc->objeto || !s || s->cx <= 0 || s->cy <= 0) return 0;
    int w = s->cx, a = s->cy;
    GpRect r = { ps ? ps->x : 0, ps ? ps->y : 0, w, a };
    /* A libgdiplus escreve campos privados depois de Reserved: area folgada. */
    union { BitmapData bd; unsigned char folga[256]; } u;
    memset(&u, 0, sizeof u);
    if (GdipBitmapLockBits(dc->objeto, &r, LEITURA, FORMATO_ARGB32, &u.bd) != 0) return 0;

    Display *x = Entrar();
    if (!x) { Sair(); GdipBitmapUnlockBits(dc->objeto, &u.bd); return 0; }
    Window jan = (Window)h, topo = Topo(x, jan), filho;
    XWindowAttributes at;
    int ox = 0, oy = 0, cx = 0, cy = 0, ok = 0;
    XImage *img = NULL;
    int linhaMascara = (w + 7) / 8;
    char *mascara = calloc((size_t)linhaMascara * a, 1);
    if (mascara && XGetWindowAttributes(x, jan, &at)
        && XTranslateCoordinates(x, jan, DefaultRootWindow(x), 0, 0, &ox, &oy, &filho)
        && XTranslateCoordinates(x, jan, topo, 0, 0, &cx, &cy, &filho))
        img = XCreateImage(x, at.visual, at.depth, ZPixmap, 0, NULL, w, a, 32, 0);
    if (img && (img->data = malloc((size_t)img->bytes_per_line * a))) {
        int alfaConst = b ? b->alfaConst : 255;
        int direto = img->bits_per_pixel == 32 && img->red_mask == 0xff0000
            && img->green_mask == 0xff00 && img->blue_mask == 0xff && img->byte_order == LSBFirst;
        int px = (d ? d->x : ox) - ox, py = (d ? d->y : oy) - oy;
        TELA *t = Tela(x, jan, &at);
        Fundo(x, t, topo, ox + px, oy + py, w, a);
        for (int y = 0; y < a; y++) {
            uint32_t *lin = (uint32_t *)((char *)u.bd.Scan0 + (size_t)y * u.bd.Stride);
            uint32_t *sai = (uint32_t *)(img->data + (size_t)y * img->bytes_per_line);
            for (int i = 0; i < w; i++) {
                uint32_t p = lin[i];
                unsigned alfa = (p >> 24) * alfaConst / 255;
                if (alfa == 0) p = 0;   /* transparente: fora da forma */
                else {
                    mascara[(size_t)y * linhaMascara + i / 8] |= (char)(1 << (i % 8));
                    if (alfa < 255 && t->fundo) p = Misturar(p, t->fundo[(size_t)y * w + i], alfa);
                }
                if (direto) sai[i] = p & 0xffffff; else XPutPixel(img, i, y, Cor(img, p));
            }
        }
        Window tela = t->tela;
        Pixmap fundo = XCreatePixmap(x, tela, at.width, at.height, at.depth);
        GC gc = XCreateGC(x, fundo, 0, NULL);
        XFillRectangle(x, fundo, gc, 0, 0, at.width, at.height);
        XPutImage(x, fundo, gc, img, 0, 0, px, py, w, a);
        XSetWindowBackgroundPixmap(x, tela, fundo);
        XClearWindow(x, tela);
        XFreeGC(x, gc);
        XFreePixmap(x, fundo);
        /* So depois do fundo novo: o que a forma nova expuser ja aparece com o quadro. */
        Pixmap m = XCreateBitmapFromData(x, topo, mascara, w, a);
        XShapeCombineMask(x, topo, ShapeBounding, cx + px, cy + py, m, ShapeSet);
        XFreePixmap(x, m);
        if (t->fundo) { free(t->mascara); t->mascara = mascara; mascara = NULL; }   /* o que este quadro cobre */
        AplicarEntrada(x, jan);
        ok = 1;
    }
    if (img) XDestroyImage(img);   /* libera img->data */
    free(mascara);
    ok = Sair() && ok;
    GdipBitmapUnlockBits(dc->objeto, &u.bd);
    return ok;
}
