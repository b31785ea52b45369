/*
 * A stand-in for the Windows DLLs user32, dwmapi, shcore and ole32, for running Recadia under
 * Mono on Linux. The README's build command compiles this same file with gcc into libuser32.so,
 * libdwmapi.so, libshcore.so and libole32.so. It prints each call with its arguments on stderr.
 *
 * user32, dwmapi and shcore: one 96-dpi monitor, and windows that only remember whether they were
 * last maximized. ole32: CoCreateInstance makes plain COM objects for the three classes the jump
 * list uses (destination list, object collection, shell link), and CommitList prints the tasks.
 */
#include <stdarg.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define WINAPI
typedef int32_t HRESULT;
typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;
typedef struct { int32_t x, y; } POINT;
typedef const uint16_t *LPCWSTR; /* UTF-16, 2 bytes a char */

#define S_OK 0
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_INVALIDARG ((HRESULT)0x80070057)
#define E_OUTOFMEMORY ((HRESULT)0x8007000E)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)

static void say(const char *format, ...)
{
    va_list args;
    va_start(args, format);
    vfprintf(stderr, format, args);
    va_end(args);
    fputc('\n', stderr);
    fflush(stderr);
}

/* ---- user32, dwmapi, shcore ---- */

/* the windows seen by ShowWindow, and whether each was last maximized */
static struct { void *hwnd; int zoomed; } windows[16];

static int window_slot(void *hwnd)
{
    int i, free_slot = 0;
    for (i = 15; i >= 0; i--) {
        if (windows[i].hwnd == hwnd) return i;
        if (!windows[i].hwnd) free_slot = i;
    }
    return free_slot; /* a new window, or slot 0 again when the table is full */
}

void *WINAPI MonitorFromPoint(POINT pt, uint32_t flags)
{
    say("user32 MonitorFromPoint(x=%d, y=%d, flags=%u)", pt.x, pt.y, flags);
    return (void *)1;
}

HRESULT WINAPI GetDpiForMonitor(void *monitor, int type, uint32_t *x, uint32_t *y)
{
    say("shcore GetDpiForMonitor(monitor=%p, type=%d)", monitor, type);
    *x = *y = 96;
    return S_OK;
}

HRESULT WINAPI DwmSetWindowAttribute(void *hwnd, uint32_t attribute, const void *value, uint32_t size)
{
    int v = 0;
    if (value && size >= sizeof(int)) memcpy(&v, value, sizeof(int));
    say("dwmapi DwmSetWindowAttribute(hwnd=%p, attribute=%u, value=%d, size=%u)",
        hwnd, attribute, v, size);
    return S_OK;
}

int32_t WINAPI SetWindowPos(void *hwnd, void *after, int x, int y, int cx, int cy, uint32_t flags)
{
    say("user32 SetWindowPos(hwnd=%p, after=%p, x=%d, y=%d, cx=%d, cy=%d, flags=0x%x)",
        hwnd, after, x, y, cx, cy, flags);
    return 1;
}

intptr_t WINAPI SendMessageW(void *hwnd, uint32_t msg, uintptr_t wparam, intptr_t lparam)
{
    say("user32 SendMessageW(hwnd=%p, msg=0x%x, wparam=0x%lx, lparam=0x%lx)",
        hwnd, msg, (unsigned long)wparam, (unsigned long)lparam);
    return 0;
}

int32_t WINAPI ShowWindow(void *hwnd, int cmd)
{
    int i = window_slot(hwnd);
    say("user32 ShowWindow(hwnd=%p, cmd=%d)", hwnd, cmd);
    windows[i].hwnd = hwnd;
    windows[i].zoomed = cmd == 3; /* SW_MAXIMIZE; any other command leaves it not zoomed */
    return 1;
}

int32_t WINAPI IsZoomed(void *hwnd)
{
    int i = window_slot(hwnd);
    int zoomed = windows[i].hwnd == hwnd && windows[i].zoomed;
    say("user32 IsZoomed(hwnd=%p) = %d", hwnd, zoomed);
    return zoomed;
}

/* fails, so the caller falls back to its own bookkeeping */
int32_t WINAPI GetWindowPlacement(void *hwnd, void *placement)
{
    say("user32 GetWindowPlacement(hwnd=%p, placement=%p) = 0", hwnd, placement);
    return 0;
}

/* ---- ole32 ---- */

static const GUID IID_IUnknown = { 0, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };

/* "{XXXXXXXX-XXXX-XXXX-XXXX-XXXXXXXXXXXX}" in upper case; four buffers in turn */
static const char *guid_text(const GUID *g)
{
    static char text[4][40];
    static int next;
    char *s = text[next++ % 4];
    if (!g) return "(null)";
    snprintf(s, 40, "{%08X-%04X-%04X-%02X%02X-%02X%02X%02X%02X%02X%02X}", g->a, g->b, g->c,
             g->d[0], g->d[1], g->d[2], g->d[3], g->d[4], g->d[5], g->d[6], g->d[7]);
    return s;
}

/* a UTF-16 string (2 bytes a char, surrogate pairs allowed) to a new UTF-8 one */
static char *utf8(LPCWSTR w)
{
    size_t n = 0, i;
    char *s, *p;
    while (w && w[n]) n++;
    if (!(p = s = malloc(n * 3 + 1))) return NULL;
    for (i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80) {
            *p++ = (char)c;
        } else if (c < 0x800) {
            *p++ = (char)(0xC0 | c >> 6);
            *p++ = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            *p++ = (char)(0xE0 | c >> 12);
            *p++ = (char)(0x80 | (c >> 6 & 0x3F));
            *p++ = (char)(0x80 | (c & 0x3F));
        } else {
            *p++ = (char)(0xF0 | c >> 18);
            *p++ = (char)(0x80 | (c >> 12 & 0x3F));
            *p++ = (char)(0x80 | (c >> 6 & 0x3F));
            *p++ = (char)(0x80 | (c & 0x3F));
        }
    }
    *p = 0;
    return s;
}

enum { LIST, COLLECTION, LINK };

/* One struct serves all three classes. A link's IPropertyStore is the address of its store field. */
typedef struct {
    void **vtbl;
    void **store;
    uint32_t refs;
    int kind;
    void *tasks;                             /* LIST: the IObjectArray given to AddUserTasks */
    void *items[16];                         /* COLLECTION */
    uint32_t count;
    char *path, *args, *desc, *icon, *title; /* LINK */
} Obj;

/* calls through any COM object's vtable */
typedef HRESULT (*QueryFn)(void *, const GUID *, void **);
typedef uint32_t (*RefFn)(void *);
typedef HRESULT (*CountFn)(void *, uint32_t *);
typedef HRESULT (*GetAtFn)(void *, uint32_t, const GUID *, void **);
#define METHOD(p, type, slot) ((type)(*(void ***)(p))[slot])
#define ADDREF(p) METHOD(p, RefFn, 1)(p)
#define RELEASE(p) METHOD(p, RefFn, 2)(p)

static void *list_vtbl[12], *collection_vtbl[9], *link_vtbl[21], *store_vtbl[8];

static HRESULT WINAPI QueryInterface(Obj *o, const GUID *iid, void **out)
{
    static const char *own[3][2] = {
        { "{6332DEBF-87B5-4670-90C0-5E57B408A49E}", "" },
        { "{92CA9DCD-5622-4BBA-A805-5E9F541BD8C9}", "{5632B1A4-E38A-400A-928A-D4CD63230295}" },
        { "{000214F9-0000-0000-C000-000000000046}", "" },
    };
    const char *id = guid_text(iid);
    *out = NULL;
    if (!strcmp(id, "{00000000-0000-0000-C000-000000000046}") || !strcmp(id, own[o->kind][0]) ||
        !strcmp(id, own[o->kind][1]))
        *out = o;
    else if (o->kind == LINK && !strcmp(id, "{886D8EEB-8CF2-4446-8D02-CDBA1DBDCF99}"))
        *out = &o->store;
    say("ole32 QueryInterface(%p, %s) = %s", (void *)o, id, *out ? "S_OK" : "E_NOINTERFACE");
    if (!*out) return E_NOINTERFACE;
    o->refs++;
    return S_OK;
}

static uint32_t WINAPI AddRef(Obj *o) { return ++o->refs; }

static uint32_t WINAPI Release(Obj *o)
{
    uint32_t i;
    if (--o->refs) return o->refs;
    say("ole32 Release(%p): freed", (void *)o);
    if (o->tasks) RELEASE(o->tasks);
    for (i = 0; i < o->count; i++) RELEASE(o->items[i]);
    free(o->path); free(o->args); free(o->desc); free(o->icon); free(o->title);
    free(o);
    return 0;
}

/* a new object of that kind, handed out as interface iid */
static HRESULT create(int kind, const GUID *iid, void **out)
{
    static void **vtbls[] = { list_vtbl, collection_vtbl, link_vtbl };
    Obj *o = calloc(1, sizeof(Obj));
    HRESULT hr;
    *out = NULL;
    if (!o) return E_OUTOFMEMORY;
    o->vtbl = vtbls[kind];
    o->store = store_vtbl;
    o->refs = 1;
    o->kind = kind;
    hr = QueryInterface(o, iid, out);
    Release(o);
    return hr;
}

HRESULT WINAPI CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid,
                                void **out)
{
    const char *id = guid_text(clsid);
    say("ole32 CoCreateInstance(%s, outer=%p, context=%u, %s)", id, outer, context, guid_text(iid));
    if (!strcmp(id, "{77F10CF0-3DB5-4966-B520-B7C54FD35ED6}")) return create(LIST, iid, out);
    if (!strcmp(id, "{2D3468C1-36A7-43B6-AC24-D3F02FD9607A}")) return create(COLLECTION, iid, out);
    if (!strcmp(id, "{00021401-0000-0000-C000-000000000046}")) return create(LINK, iid, out);
    *out = NULL;
    return REGDB_E_CLASSNOTREG;
}

/* ICustomDestinationList */
static HRESULT WINAPI SetAppID(Obj *o, LPCWSTR id) { return S_OK; }
static HRESULT WINAPI AppendCategory(Obj *o, LPCWSTR name, void *items) { return S_OK; }
static HRESULT WINAPI AppendKnownCategory(Obj *o, int category) { return S_OK; }
static HRESULT WINAPI DeleteList(Obj *o, LPCWSTR id) { return S_OK; }
static HRESULT WINAPI AbortList(Obj *o) { return S_OK; }

/* nothing was ever removed: an empty collection */
static HRESULT WINAPI GetRemovedDestinations(Obj *o, const GUID *iid, void **out)
{
    return create(COLLECTION, iid, out);
}

static HRESULT WINAPI BeginList(Obj *o, uint32_t *min_slots, const GUID *iid, void **removed)
{
    say("ole32 BeginList(%s)", guid_text(iid));
    *min_slots = 10;
    return GetRemovedDestinations(o, iid, removed);
}

static HRESULT WINAPI AddUserTasks(Obj *o, void *tasks)
{
    say("ole32 AddUserTasks(%p)", tasks);
    if (tasks) ADDREF(tasks);
    if (o->tasks) RELEASE(o->tasks);
    o->tasks = tasks;
    return S_OK;
}

static HRESULT WINAPI CommitList(Obj *o)
{
    uint32_t i, n = 0;
    void *item;
    say("ole32 CommitList");
    if (o->tasks) METHOD(o->tasks, CountFn, 3)(o->tasks, &n);
    for (i = 0; i < n; i++) {
        Obj *t;
        if (METHOD(o->tasks, GetAtFn, 4)(o->tasks, i, &IID_IUnknown, &item) != S_OK) continue;
        t = item; /* IUnknown of one of our objects: the Obj itself */
        if (t->vtbl == link_vtbl)
            say("ole32 CommitList task \"%s\" path=%s args=%s", t->title ? t->title : "",
                t->path ? t->path : "", t->args ? t->args : "");
        RELEASE(t);
    }
    return S_OK;
}

/* IObjectArray and IObjectCollection (AddFromArray, never called, is not implemented) */
static HRESULT WINAPI GetCount(Obj *o, uint32_t *count) { *count = o->count; return S_OK; }

static HRESULT WINAPI GetAt(Obj *o, uint32_t index, const GUID *iid, void **out)
{
    *out = NULL;
    if (index >= o->count) return E_INVALIDARG;
    return METHOD(o->items[index], QueryFn, 0)(o->items[index], iid, out);
}

static HRESULT WINAPI AddObject(Obj *o, void *item)
{
    say("ole32 AddObject(%p)", item);
    if (!item || o->count == 16) return E_INVALIDARG;
    ADDREF(item);
    o->items[o->count++] = item;
    return S_OK;
}

static HRESULT WINAPI RemoveObjectAt(Obj *o, uint32_t index)
{
    if (index >= o->count) return E_INVALIDARG;
    RELEASE(o->items[index]);
    memmove(&o->items[index], &o->items[index + 1], (--o->count - index) * sizeof(void *));
    return S_OK;
}

static HRESULT WINAPI Clear(Obj *o) { while (o->count) RemoveObjectAt(o, o->count - 1); return S_OK; }

/* IShellLinkW: the setters keep their strings as UTF-8, the rest are not implemented */
#define NOT_IMPLEMENTED(name) \
    static HRESULT WINAPI name(Obj *o) { say("ole32 " #name " (not implemented)"); return E_NOTIMPL; }
NOT_IMPLEMENTED(GetPath) NOT_IMPLEMENTED(GetIDList) NOT_IMPLEMENTED(SetIDList)
NOT_IMPLEMENTED(GetDescription) NOT_IMPLEMENTED(GetWorkingDirectory) NOT_IMPLEMENTED(SetWorkingDirectory)
NOT_IMPLEMENTED(GetArguments) NOT_IMPLEMENTED(GetHotkey) NOT_IMPLEMENTED(SetHotkey)
NOT_IMPLEMENTED(GetShowCmd) NOT_IMPLEMENTED(SetShowCmd) NOT_IMPLEMENTED(GetIconLocation)
NOT_IMPLEMENTED(SetRelativePath) NOT_IMPLEMENTED(Resolve)
NOT_IMPLEMENTED(AddFromArray) /* IObjectCollection */
/* IPropertyStore */
NOT_IMPLEMENTED(StoreGetCount) NOT_IMPLEMENTED(StoreGetAt) NOT_IMPLEMENTED(StoreGetValue)

static HRESULT keep(const char *name, char **slot, LPCWSTR s)
{
    free(*slot);
    *slot = utf8(s);
    say("ole32 %s(%s)", name, *slot ? *slot : "");
    return S_OK;
}

static HRESULT WINAPI SetPath(Obj *o, LPCWSTR s) { return keep("SetPath", &o->path, s); }
static HRESULT WINAPI SetArguments(Obj *o, LPCWSTR s) { return keep("SetArguments", &o->args, s); }
static HRESULT WINAPI SetDescription(Obj *o, LPCWSTR s) { return keep("SetDescription", &o->desc, s); }
static HRESULT WINAPI SetIconLocation(Obj *o, LPCWSTR s, int index)
{
    return keep("SetIconLocation", &o->icon, s); /* the index is not kept */
}

/* IPropertyStore: "self" is the address of the store field, one pointer past the start of the Obj */
#define OWNER(self) ((Obj *)((char *)(self) - offsetof(Obj, store)))
static HRESULT WINAPI StoreQueryInterface(void *self, const GUID *iid, void **out)
{
    return QueryInterface(OWNER(self), iid, out);
}
static uint32_t WINAPI StoreAddRef(void *self) { return AddRef(OWNER(self)); }
static uint32_t WINAPI StoreRelease(void *self) { return Release(OWNER(self)); }
static HRESULT WINAPI StoreCommit(void *self) { say("ole32 Commit"); return S_OK; }

/* key: a GUID then a uint32 pid; value: a PROPVARIANT, its uint16 type at 0 and a pointer at 8 */
static HRESULT WINAPI StoreSetValue(void *self, const GUID *key, const void *value)
{
    uint32_t pid = *(const uint32_t *)(key + 1);
    uint16_t vt = *(const uint16_t *)value;
    LPCWSTR text = *(const LPCWSTR *)((const char *)value + 8);
    say("ole32 SetValue(%s, pid=%u, vt=%u)", guid_text(key), pid, vt);
    /* PKEY_Title as VT_LPWSTR: copied, since the caller frees its string after Commit */
    if (!strcmp(guid_text(key), "{F29F85E0-4FF9-1068-AB91-08002B27B3D9}") && pid == 2 && vt == 31)
        keep("SetValue title", &OWNER(self)->title, text);
    return S_OK;
}

static void *list_vtbl[12] = {
    QueryInterface, AddRef, Release, SetAppID, BeginList, AppendCategory, AppendKnownCategory,
    AddUserTasks, CommitList, GetRemovedDestinations, DeleteList, AbortList,
};
static void *collection_vtbl[9] = {
    QueryInterface, AddRef, Release, GetCount, GetAt, AddObject, AddFromArray, RemoveObjectAt, Clear,
};
static void *link_vtbl[21] = {
    QueryInterface, AddRef, Release, GetPath, GetIDList, SetIDList, GetDescription, SetDescription,
    GetWorkingDirectory, SetWorkingDirectory, GetArguments, SetArguments, GetHotkey, SetHotkey,
    GetShowCmd, SetShowCmd, GetIconLocation, SetIconLocation, SetRelativePath, Resolve, SetPath,
};
static void *store_vtbl[8] = {
    StoreQueryInterface, StoreAddRef, StoreRelease, StoreGetCount, StoreGetAt, StoreGetValue,
    StoreSetValue, StoreCommit,
};
