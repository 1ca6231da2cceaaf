/* Stands in for the Windows API entry points ValroLor calls directly (user32, gdi32, kernel32, dwmapi, dnsapi, MAPI32) under Mono on Linux. */
/* Mono's X11 Windows Forms has no Windows window system behind it, so window and message queries answer "no such window,
   no message" and the code takes its own no-window paths. Work that Linux can do is done: file identity by fstat, MX
   lookup by the resolver, and DrawText with GDI+, because under Mono a Graphics' HDC is the GDI+ graphics and a Font's
   HFONT is the GDI+ font. Built into libwinapi.so by ValroLor.csproj; App.config maps the DLL names to it. */
#include <stddef.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <sys/stat.h>
#include <netinet/in.h>
#include <arpa/nameser.h>
#include <resolv.h>
#include <netdb.h>

typedef void *HWND;
typedef struct { int left, top, right, bottom; } RECT;
typedef struct { int x, y; } POINT;

/* user32: no window, no focus, no keys down, no messages. */
intptr_t SendMessage(HWND w, int msg, intptr_t wp, intptr_t lp) { return 0; }
intptr_t DefWindowProc(HWND w, int msg, intptr_t wp, intptr_t lp) { return 0; }
int PostMessage(HWND w, unsigned msg, intptr_t wp, intptr_t lp) { return 0; }
void PostQuitMessage(int code) { }
int PeekMessage(void *msg, HWND w, unsigned first, unsigned last, unsigned remove) { return 0; }
int TranslateMessage(const void *msg) { return 0; }
intptr_t DispatchMessage(const void *msg) { return 0; }
int GetWindowLong(HWND w, int index) { return 0; }
int GetWindowRect(HWND w, RECT *r) { return 0; }
int GetClientRect(HWND w, RECT *r) { return 0; }
int GetUpdateRect(HWND w, RECT *r, int erase) { return 0; }
int GetComboBoxInfo(HWND w, void *info) { return 0; }
int IsWindowVisible(HWND w) { return 0; }
int RedrawWindow(HWND w, const RECT *r, void *rgn, unsigned flags) { return 0; }
int ValidateRect(HWND w, const RECT *r) { return 0; }
typedef struct { void *hdc; int erase; RECT paint; int restore, incUpdate; unsigned char reserved[32]; } PAINTSTRUCT;
/* No window to paint: BeginPaint hands back an empty paint area and no device context; EndPaint always succeeds. */
void *BeginPaint(HWND w, PAINTSTRUCT *ps) { memset(ps, 0, sizeof *ps); return 0; }
int EndPaint(HWND w, const PAINTSTRUCT *ps) { return 1; }
int SetWindowPos(HWND w, HWND after, int x, int y, int cx, int cy, unsigned flags) { return 0; }
int EnumChildWindows(HWND w, void *callback, intptr_t lp) { return 0; }
HWND WindowFromPoint(POINT p) { return 0; }
HWND FindWindowEx(HWND parent, HWND after, const uint16_t *cls, const uint16_t *title) { return 0; }
HWND GetFocus(void) { return 0; }
HWND SetFocus(HWND w) { return 0; }
HWND GetActiveWindow(void) { return 0; }
void *GetDC(HWND w) { return 0; }
int ReleaseDC(HWND w, void *dc) { return 0; }
short GetKeyState(int key) { return 0; }
int GetSystemMetrics(int index) { return 0; }
/* No message queue, and Mono's wait handles can't be watched from here: a short sleep, then a timeout, so the caller's
   loop checks its own handle again. */
unsigned MsgWaitForMultipleObjects(unsigned count, void **handles, int all, unsigned ms, unsigned mask)
{
  if (ms) usleep((ms < 10 ? ms : 10) * 1000);
  return 0x102; /* WAIT_TIMEOUT */
}

/* gdi32: no memory DCs or bitmaps. One DC's selected font, text colour and background mode are kept for DrawText. */
static void *dc_now, *font_now;
static int color_now, mode_now = 2; /* OPAQUE */
static void Use(void *dc) { if (dc != dc_now) { dc_now = dc; font_now = 0; color_now = 0; mode_now = 2; } }
void *SelectObject(void *dc, void *o) { void *old; Use(dc); old = font_now; font_now = o; return old; }
int SetTextColor(void *dc, int color) { int old; Use(dc); old = color_now; color_now = color; return old; }
int SetBkMode(void *dc, int mode) { int old; Use(dc); old = mode_now; mode_now = mode; return old; }
int DeleteObject(void *o) { return 1; } /* Mono's ToHfont hands out the font itself, so there is nothing to free */
int GdiFlush(void) { return 1; }
void *CreateCompatibleDC(void *dc) { return 0; }
void *CreateCompatibleBitmap(void *dc, int w, int h) { return 0; }
int DeleteDC(void *dc) { return 0; }
int BitBlt(void *d, int x, int y, int w, int h, void *s, int sx, int sy, unsigned rop) { return 0; }

typedef struct { float x, y, w, h; } RectF;
int GdipCreateStringFormat(int flags, int language, void **format);
int GdipSetStringFormatAlign(void *format, int align);
int GdipSetStringFormatLineAlign(void *format, int align);
int GdipSetStringFormatTrimming(void *format, int trimming);
int GdipSetStringFormatHotkeyPrefix(void *format, int prefix);
int GdipDeleteStringFormat(void *format);
int GdipCreateSolidFill(unsigned argb, void **brush);
int GdipDeleteBrush(void *brush);
int GdipDrawString(void *graphics, const uint16_t *text, int length, void *font, const RectF *r, void *format, void *brush);

/* The DT_ flags the callers pass, drawn with GDI+ on the graphics behind the HDC in the selected font and colour. */
int DrawText(void *dc, const uint16_t *text, int count, RECT *r, unsigned format)
{
  void *f = 0, *brush = 0; RectF box; int ok;
  Use(dc);
  if (!font_now || !r) return 0;
  if (count < 0) for (count = 0; text[count]; count++) ;
  box.x = r->left; box.y = r->top; box.w = r->right - r->left; box.h = r->bottom - r->top;
  /* without DT_WORDBREAK (0x10) nothing wraps; DT_NOCLIP (0x100) lets text past the rectangle */
  if (GdipCreateStringFormat(((format & 0x10) ? 0 : 0x1000) | ((format & 0x100) ? 0x4000 : 0), 0, &f)) return 0;
  GdipSetStringFormatAlign(f, (format & 1) ? 1 : (format & 2) ? 2 : 0);                    /* DT_CENTER, DT_RIGHT */
  GdipSetStringFormatLineAlign(f, !(format & 0x20) ? 0 : (format & 4) ? 1 : (format & 8) ? 2 : 0); /* DT_VCENTER, DT_BOTTOM */
  GdipSetStringFormatTrimming(f, (format & 0x8000) ? 3 : (format & 0x40000) ? 4 : (format & 0x4000) ? 5 : 0); /* ellipses */
  GdipSetStringFormatHotkeyPrefix(f, (format & 0x800) ? 0 : 1);                             /* DT_NOPREFIX */
  ok = !GdipCreateSolidFill(0xFF000000u | (color_now & 0xFF) << 16 | (color_now & 0xFF00) | (color_now >> 16 & 0xFF), &brush)
       && !GdipDrawString(dc, text, count, font_now, &box, f, brush);
  if (brush) GdipDeleteBrush(brush);
  GdipDeleteStringFormat(f);
  return ok ? (box.h > 0 ? (int)box.h : 1) : 0;
}

/* kernel32 */
static unsigned error_mode;
unsigned SetErrorMode(unsigned mode) { unsigned old = error_mode; error_mode = mode; return old; }

typedef struct { uint32_t low, high; } FILETIME;
typedef struct {
  uint32_t attributes; FILETIME creation, access, write; uint32_t volume, size_high, size_low, links, index_high, index_low;
} BY_HANDLE_FILE_INFORMATION;
static FILETIME Time(struct timespec t)
{
  uint64_t v = ((uint64_t)t.tv_sec + 11644473600ULL) * 10000000ULL + (uint64_t)t.tv_nsec / 100; /* 100 ns since 1601 */
  FILETIME f = { (uint32_t)v, (uint32_t)(v >> 32) };
  return f;
}
/* Under Mono a FileStream's handle is its file descriptor. Linux keeps no creation time in stat; the inode change time
   stands in for it. */
int GetFileInformationByHandle(intptr_t handle, BY_HANDLE_FILE_INFORMATION *info)
{
  struct stat s;
  if (fstat((int)handle, &s) != 0) return 0;
  info->attributes = S_ISDIR(s.st_mode) ? 0x10 : (s.st_mode & 0222) ? 0x80 : 0x1; /* directory, normal, read-only */
  info->creation = Time(s.st_ctim); info->access = Time(s.st_atim); info->write = Time(s.st_mtim);
  info->volume = (uint32_t)s.st_dev;
  info->size_high = (uint32_t)((uint64_t)s.st_size >> 32); info->size_low = (uint32_t)s.st_size;
  info->links = (uint32_t)s.st_nlink;
  info->index_high = (uint32_t)((uint64_t)s.st_ino >> 32); info->index_low = (uint32_t)s.st_ino;
  return 1;
}

/* dwmapi: no desktop composition. */
int DwmIsCompositionEnabled(int *on) { *on = 0; return 0; }
int DwmFlush(void) { return (int)0x80263001; } /* DWM_E_COMPOSITIONDISABLED */

/* dnsapi: MX records from the system resolver, as a DNS_RECORD chain (name, preference); other types have no records. */
typedef struct Record {
  struct Record *next; uint16_t *name; uint16_t type, length; uint32_t flags, ttl, reserved;
  uint16_t *exchange; uint16_t preference, pad;
} Record;
static uint16_t *Wide(uint16_t *to, const char *from) { int i = 0; do to[i] = (unsigned char)from[i]; while (from[i++]); return to; }
int DnsQuery_W(const uint16_t *name, uint16_t type, uint32_t options, void *servers, Record **results, void *reserved)
{
  unsigned char answer[8192]; char host[NS_MAXDNAME], mx[NS_MAXDNAME]; ns_msg msg; ns_rr rr; Record *r, **tail = results;
  int i, n;
  *results = 0;
  for (i = 0; name[i]; i++) { if (name[i] > 127 || i + 1 >= NS_MAXDNAME) return 123; host[i] = (char)name[i]; } /* ERROR_INVALID_NAME */
  host[i] = 0;
  if (type != 15) return 9501; /* DNS_INFO_NO_RECORDS */
  n = res_query(host, ns_c_in, ns_t_mx, answer, sizeof answer);
  if (n < 0) return h_errno == HOST_NOT_FOUND ? 9003 : h_errno == NO_DATA ? 9501 : 1460; /* NAME_ERROR, NO_RECORDS, TIMEOUT */
  if (ns_initparse(answer, n < (int)sizeof answer ? n : (int)sizeof answer, &msg) < 0) return 9002; /* DNS_ERROR_RCODE_SERVER_FAILURE */
  for (i = 0; i < ns_msg_count(msg, ns_s_an); i++) {
    if (ns_parserr(&msg, ns_s_an, i, &rr) < 0 || ns_rr_type(rr) != ns_t_mx || ns_rr_rdlen(rr) < 3) continue;
    if (dn_expand(ns_msg_base(msg), ns_msg_end(msg), ns_rr_rdata(rr) + 2, mx, sizeof mx) < 0) continue;
    if (!(r = calloc(1, sizeof *r + 2 * (strlen(ns_rr_name(rr)) + strlen(mx) + 2)))) break;
    r->name = Wide((uint16_t *)(r + 1), ns_rr_name(rr));
    r->exchange = Wide(r->name + strlen(ns_rr_name(rr)) + 1, mx);
    r->type = 15; r->length = sizeof *r - offsetof(Record, exchange); r->ttl = ns_rr_ttl(rr); r->preference = ns_get16(ns_rr_rdata(rr));
    *tail = r; tail = &r->next;
  }
  return *results ? 0 : 9501;
}
void DnsRecordListFree(Record *list, int kind) { while (list) { Record *next = list->next; free(list); list = next; } }

/* MAPI32: no Simple MAPI mail client; MAPI_E_FAILURE sends the callers to their plain-draft path. */
unsigned MAPISendMailW(void *session, void *parent, void *message, unsigned flags, unsigned reserved) { return 2; }
