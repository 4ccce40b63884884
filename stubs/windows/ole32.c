/*
 * Stand-in for Windows' ole32.dll and the shell's link object, for running the launcher under
 * Mono on Linux. It holds only CoCreateInstance, and that makes one class, CLSID_ShellLink: an
 * object answering IUnknown, IShellLinkW and IPersistFile. The link keeps its target, its
 * working folder and its description; IPersistFile.Save writes them to the file given, in this
 * stand-in's own plain form, not a binary .lnk:
 *     target=<path>
 *     folder=<path>
 *     description=<text>
 * Every other slot answers E_NOTIMPL. Mono looks for ole32.dll as libole32.so on
 * LD_LIBRARY_PATH.
 */
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "utf8.h"

/* GUID, field for field. */
typedef struct {
    uint32_t Data1;
    uint16_t Data2;
    uint16_t Data3;
    uint8_t Data4[8];
} GUID;

#define S_OK 0
#define E_NOTIMPL ((int32_t)0x80004001)
#define E_NOINTERFACE ((int32_t)0x80004002)
#define E_POINTER ((int32_t)0x80004003)
#define E_FAIL ((int32_t)0x80004005)
#define E_OUTOFMEMORY ((int32_t)0x8007000E)
#define REGDB_E_CLASSNOTREG ((int32_t)0x80040154)

/* The GUIDs used here all read xxxxxxxx-0000-0000-C000-000000000046. */
#define CLSID_SHELL_LINK 0x00021401
#define IID_IUNKNOWN 0x00000000
#define IID_ISHELL_LINK_W 0x000214F9
#define IID_IPERSIST_FILE 0x0000010B

static int is(const GUID *g, uint32_t first)
{
    static const uint8_t tail[8] = { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 };
    return g != NULL && g->Data1 == first && g->Data2 == 0 && g->Data3 == 0 && memcmp(g->Data4, tail, 8) == 0;
}

/* The link object: a table pointer for each interface, then what it keeps. */
typedef struct {
    void *const *link;      /* IShellLinkW, also the object's IUnknown */
    void *const *persist;   /* IPersistFile */
    uint32_t references;
    char *target, *folder, *description;
} ShellLink;

static ShellLink *from_persist(void *self) { return (ShellLink *)((char *)self - offsetof(ShellLink, persist)); }

static int32_t query(ShellLink *o, const GUID *iid, void **out)
{
    if (out == NULL) return E_POINTER;
    if (is(iid, IID_IUNKNOWN) || is(iid, IID_ISHELL_LINK_W)) *out = &o->link;
    else if (is(iid, IID_IPERSIST_FILE)) *out = &o->persist;
    else { *out = NULL; return E_NOINTERFACE; }
    o->references++;
    return S_OK;
}

static uint32_t release(ShellLink *o)
{
    uint32_t left = --o->references;
    if (left == 0) {
        free(o->target); free(o->folder); free(o->description);
        free(o);
    }
    return left;
}

static int32_t keep(char **into, const uint16_t *value)
{
    if (value == NULL) return E_POINTER;
    char *copy = utf8(value);
    if (copy == NULL) return E_OUTOFMEMORY;
    free(*into);
    *into = copy;
    return S_OK;
}

static const char *or_empty(const char *s) { return s != NULL ? s : ""; }

static int32_t link_query(void *self, const GUID *iid, void **out) { return query(self, iid, out); }
static uint32_t link_add_ref(void *self) { return ++((ShellLink *)self)->references; }
static uint32_t link_release(void *self) { return release(self); }
static int32_t set_description(void *self, const uint16_t *name) { return keep(&((ShellLink *)self)->description, name); }
static int32_t set_working_directory(void *self, const uint16_t *dir) { return keep(&((ShellLink *)self)->folder, dir); }
static int32_t set_path(void *self, const uint16_t *file) { return keep(&((ShellLink *)self)->target, file); }

static int32_t persist_query(void *self, const GUID *iid, void **out) { return query(from_persist(self), iid, out); }
static uint32_t persist_add_ref(void *self) { return ++from_persist(self)->references; }
static uint32_t persist_release(void *self) { return release(from_persist(self)); }

/* A failure when the file cannot be written, so the launcher says so. */
static int32_t save(void *self, const uint16_t *name, int32_t remember)
{
    ShellLink *o = from_persist(self);
    (void)remember;
    char *path = name != NULL ? utf8(name) : NULL;
    FILE *f = path != NULL ? fopen(path, "w") : NULL;
    free(path);
    if (f == NULL) return E_FAIL;
    int written = fprintf(f, "target=%s\nfolder=%s\ndescription=%s\n",
                          or_empty(o->target), or_empty(o->folder), or_empty(o->description)) >= 0;
    return fclose(f) == 0 && written ? S_OK : E_FAIL;
}

/* Every slot not kept. Its arguments, whatever they are, are left unread. */
static int32_t not_implemented(void) { return E_NOTIMPL; }
#define NOT_IMPLEMENTED ((void *)not_implemented)

/* IShellLinkW's table, in Windows' order up to SetPath, as src/Native.cs declares it. */
static void *const link_slots[] = {
    (void *)link_query, (void *)link_add_ref, (void *)link_release,
    NOT_IMPLEMENTED,                /* GetPath */
    NOT_IMPLEMENTED,                /* GetIDList */
    NOT_IMPLEMENTED,                /* SetIDList */
    NOT_IMPLEMENTED,                /* GetDescription */
    (void *)set_description,
    NOT_IMPLEMENTED,                /* GetWorkingDirectory */
    (void *)set_working_directory,
    NOT_IMPLEMENTED,                /* GetArguments */
    NOT_IMPLEMENTED,                /* SetArguments */
    NOT_IMPLEMENTED,                /* GetHotkey */
    NOT_IMPLEMENTED,                /* SetHotkey */
    NOT_IMPLEMENTED,                /* GetShowCmd */
    NOT_IMPLEMENTED,                /* SetShowCmd */
    NOT_IMPLEMENTED,                /* GetIconLocation */
    NOT_IMPLEMENTED,                /* SetIconLocation */
    NOT_IMPLEMENTED,                /* SetRelativePath */
    NOT_IMPLEMENTED,                /* Resolve */
    (void *)set_path,
};

/* IPersistFile's table: IUnknown, IPersist.GetClassID, then IPersistFile. */
static void *const persist_slots[] = {
    (void *)persist_query, (void *)persist_add_ref, (void *)persist_release,
    NOT_IMPLEMENTED,                /* GetClassID */
    NOT_IMPLEMENTED,                /* IsDirty */
    NOT_IMPLEMENTED,                /* Load */
    (void *)save,
    NOT_IMPLEMENTED,                /* SaveCompleted */
    NOT_IMPLEMENTED,                /* GetCurFile */
};

int32_t CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid, void **out)
{
    (void)outer; (void)context;
    if (out == NULL) return E_POINTER;
    *out = NULL;
    if (!is(clsid, CLSID_SHELL_LINK)) return REGDB_E_CLASSNOTREG;
    ShellLink *o = calloc(1, sizeof *o);
    if (o == NULL) return E_OUTOFMEMORY;
    o->link = link_slots;
    o->persist = persist_slots;
    o->references = 1;
    int32_t result = query(o, iid, out);
    release(o);
    return result;
}
