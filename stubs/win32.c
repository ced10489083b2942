/* Stand-in for the Windows system libraries the program calls (user32, gdi32, crypt32, mapi32),
   which Mono does not have. Mono maps those DLL names to this library (003_SolbeVel/App.config).
   There is no Windows window manager here, so each call answers as Windows does when the request
   has no effect: messages get 0, caret, icon and region calls fail, protected storage and mail
   report that they are not available. Nothing is drawn, stored or sent. */
#include <stdint.h>
#include <stddef.h>

typedef intptr_t HANDLE;

/* user32 */
HANDLE SendMessage(HANDLE wnd, int msg, HANDLE w, HANDLE l) { (void)wnd; (void)msg; (void)w; (void)l; return 0; }
HANDLE SendMessageW(HANDLE wnd, int msg, HANDLE w, HANDLE l) { return SendMessage(wnd, msg, w, l); }
int MapWindowPoints(HANDLE from, HANDLE to, void *points, int n) { (void)from; (void)to; (void)points; (void)n; return 0; }
int CreateCaret(HANDLE wnd, HANDLE bmp, int w, int h) { (void)wnd; (void)bmp; (void)w; (void)h; return 0; }
int SetCaretPos(int x, int y) { (void)x; (void)y; return 0; }
int ShowCaret(HANDLE wnd) { (void)wnd; return 0; }
int HideCaret(HANDLE wnd) { (void)wnd; return 0; }
int DestroyCaret(void) { return 0; }
HANDLE CreateIconIndirect(void *info) { (void)info; return 0; }
int GetIconInfo(HANDLE icon, void *info) { (void)icon; (void)info; return 0; }
int DestroyIcon(HANDLE icon) { return icon != 0; }

/* gdi32 */
int DeleteObject(HANDLE obj) { return obj != 0; }
int PatBlt(HANDLE dc, int x, int y, int w, int h, int rop) { (void)dc; (void)x; (void)y; (void)w; (void)h; (void)rop; return 0; }

/* crypt32: the per-user protected store (DPAPI) does not exist here. */
int CryptProtectData(void *in, const void *desc, void *ent, HANDLE r, HANDLE p, int f, void *out) { (void)in; (void)desc; (void)ent; (void)r; (void)p; (void)f; (void)out; return 0; }
int CryptUnprotectData(void *in, HANDLE desc, void *ent, HANDLE r, HANDLE p, int f, void *out) { (void)in; (void)desc; (void)ent; (void)r; (void)p; (void)f; (void)out; return 0; }

/* mapi32: no mail client. 26 = MAPI_E_NOT_SUPPORTED. */
int MAPISendMailW(HANDLE s, HANDLE ui, void *msg, int flags, int reserved) { (void)s; (void)ui; (void)msg; (void)flags; (void)reserved; return 26; }
