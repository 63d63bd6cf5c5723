/*
 * Stand-in for cabinet.dll (Windows) FDICreate / FDICopy / FDIDestroy, as CabFile.cs calls them.
 * The reading and decompression are done by libmspack; every byte of the cabinet is read through
 * the caller's open/read/seek/close callbacks and every extracted byte is written through its
 * write callback. Only single cabinets are handled.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <fcntl.h>
#include <mspack.h>

typedef intptr_t INT_PTR;
typedef void *(*PFNALLOC)(int32_t cb);
typedef void (*PFNFREE)(void *pv);
typedef INT_PTR (*PFNOPEN)(char *pszFile, int oflag, int pmode);
typedef int32_t (*PFNREADWRITE)(INT_PTR hf, void *pv, int32_t cb);
typedef int32_t (*PFNCLOSE)(INT_PTR hf);
typedef int32_t (*PFNSEEK)(INT_PTR hf, int32_t dist, int seektype);

/* Laid out as CabFile's FDINOTIFICATION (Sequential, Pack = 1): 60 bytes on 64-bit. */
#pragma pack(push, 1)
typedef struct {
    int32_t cb;
    char *psz1, *psz2, *psz3;
    void *pv;
    INT_PTR hf;
    uint16_t date, time, attribs, setID, iCabinet, iFolder;
    int32_t fdie;
} FDINOTIFICATION;
#pragma pack(pop)

typedef INT_PTR (*PFNFDINOTIFY)(int fdint, FDINOTIFICATION *pfdin);
typedef struct { int32_t erfOper, erfType, fError; } ERF;

enum { fdintCABINET_INFO, fdintPARTIAL_FILE, fdintCOPY_FILE, fdintCLOSE_FILE_INFO };
enum { FDIERROR_NONE, FDIERROR_CABINET_NOT_FOUND, FDIERROR_NOT_A_CABINET, FDIERROR_UNKNOWN_CABINET_VERSION,
       FDIERROR_CORRUPT_CABINET, FDIERROR_ALLOC_FAIL, FDIERROR_BAD_COMPR_TYPE, FDIERROR_MDI_FAIL,
       FDIERROR_TARGET_FILE, FDIERROR_RESERVE_MISMATCH, FDIERROR_WRONG_CABINET, FDIERROR_USER_ABORT };

typedef struct {
    struct mspack_system sys;
    PFNALLOC alloc; PFNFREE free; PFNOPEN open; PFNREADWRITE read, write; PFNCLOSE close; PFNSEEK seek;
    ERF *erf;
    INT_PTR target;    /* handle the caller returned for COPY_FILE: the file being extracted */
} FDI;

/* A file libmspack has open: a cabinet handle, or (owned == 0) the caller's target handle. */
typedef struct { FDI *fdi; INT_PTR hf; int owned; } FILEH;
#define F ((FILEH *)file)

/* libmspack hands copies of the mspack_system around, so the context of the FDICopy under way
   is kept here rather than found from the mspack_system pointer. */
static __thread FDI *current;

static struct mspack_file *sys_open(struct mspack_system *self, const char *name, int mode)
{
    FDI *fdi = current;
    FILEH *f = self->alloc(self, sizeof *f);
    if (!f) return NULL;
    f->fdi = fdi;
    f->owned = (mode == MSPACK_SYS_OPEN_READ);
    f->hf = f->owned ? fdi->open((char *)name, O_RDONLY, 0) : fdi->target;
    if (f->hf == 0 || f->hf == -1) { self->free(f); return NULL; }
    return (struct mspack_file *)f;
}

static void sys_close(struct mspack_file *file)
{
    FILEH *f = F;
    /* The target handle is the caller's: it is handed back with CLOSE_FILE_INFO, never closed here. */
    if (f->owned) f->fdi->close(f->hf);
    f->fdi->sys.free(f);
}

static int sys_read(struct mspack_file *file, void *buf, int n) { return F->fdi->read(F->hf, buf, n); }
static int sys_write(struct mspack_file *file, void *buf, int n) { return F->fdi->write(F->hf, buf, n); }

/* Offsets and results are 32-bit, as the caller's seek takes and returns them. */
static int sys_seek(struct mspack_file *file, off_t off, int mode)
{
    if (off != (int32_t)off) return -1;
    return F->fdi->seek(F->hf, (int32_t)off, mode) == -1 ? -1 : 0;
}

static off_t sys_tell(struct mspack_file *file) { return F->fdi->seek(F->hf, 0, MSPACK_SYS_SEEK_CUR); }
static void sys_message(struct mspack_file *file, const char *fmt, ...) { (void)file; (void)fmt; }

static void *sys_alloc(struct mspack_system *self, size_t n)
{
    (void)self;
    return n > INT32_MAX ? NULL : current->alloc((int32_t)n);
}

static void sys_free(void *p) { if (p) current->free(p); }
static void sys_copy(void *src, void *dst, size_t n) { memcpy(dst, src, n); }

static int fail(FDI *fdi, int oper, int type)
{
    fdi->erf->erfOper = oper;
    fdi->erf->erfType = type;
    fdi->erf->fError = 1;
    return 0;
}

static int oper_of(int err)
{
    switch (err) {
    case MSPACK_ERR_OPEN: return FDIERROR_CABINET_NOT_FOUND;
    case MSPACK_ERR_SIGNATURE: return FDIERROR_NOT_A_CABINET;
    case MSPACK_ERR_NOMEMORY: return FDIERROR_ALLOC_FAIL;
    case MSPACK_ERR_WRITE: return FDIERROR_TARGET_FILE;
    case MSPACK_ERR_DECRUNCH: return FDIERROR_MDI_FAIL;
    default: return FDIERROR_CORRUPT_CABINET;
    }
}

/* Names without the UTF-8 attribute are ISO-8859-1; the caller reads them as UTF-8. */
static void utf8_name(const struct mscabd_file *file, char *out, size_t size)
{
    const unsigned char *s = (const unsigned char *)file->filename;
    size_t i = 0;
    for (; *s && i + 3 < size; s++) {
        if (*s < 0x80 || (file->attribs & MSCAB_ATTRIB_UTF_NAME)) out[i++] = (char)*s;
        else { out[i++] = (char)(0xC0 | (*s >> 6)); out[i++] = (char)(0x80 | (*s & 0x3F)); }
    }
    out[i] = 0;
}

void *FDICreate(PFNALLOC pfnalloc, PFNFREE pfnfree, PFNOPEN pfnopen, PFNREADWRITE pfnread,
                PFNREADWRITE pfnwrite, PFNCLOSE pfnclose, PFNSEEK pfnseek, int cpuType, ERF *perf)
{
    /* The context itself uses malloc, so FDIDestroy calls back into nothing (it can run from a finalizer). */
    FDI *fdi = calloc(1, sizeof *fdi);
    (void)cpuType;
    if (!fdi) {
        perf->erfOper = FDIERROR_ALLOC_FAIL; perf->erfType = 0; perf->fError = 1;
        return NULL;
    }
    fdi->sys = (struct mspack_system){ sys_open, sys_close, sys_read, sys_write, sys_seek, sys_tell,
                                       sys_message, sys_alloc, sys_free, sys_copy, NULL };
    fdi->alloc = pfnalloc; fdi->free = pfnfree; fdi->open = pfnopen; fdi->read = pfnread;
    fdi->write = pfnwrite; fdi->close = pfnclose; fdi->seek = pfnseek; fdi->erf = perf;
    return fdi;
}

int FDIDestroy(void *hfdi)
{
    free(hfdi);
    return 1;
}

static int copy(FDI *fdi, struct mscab_decompressor *cabd, struct mscabd_cabinet *cab, const char *path,
                PFNFDINOTIFY notify, void *pvUser)
{
    FDINOTIFICATION n;
    char name[1024];
    struct mscabd_file *file;
    int err;

    memset(&n, 0, sizeof n);
    n.pv = pvUser;
    n.psz1 = cab->nextname ? cab->nextname : "";
    n.psz2 = cab->nextinfo ? cab->nextinfo : "";
    n.psz3 = (char *)path;
    n.setID = cab->set_id;
    n.iCabinet = cab->set_index;
    if (notify(fdintCABINET_INFO, &n) == -1) return fail(fdi, FDIERROR_USER_ABORT, 0);

    for (file = cab->files; file; file = file->next) {
        utf8_name(file, name, sizeof name);
        memset(&n, 0, sizeof n);
        n.pv = pvUser;
        n.psz1 = name;
        n.cb = (int32_t)file->length;
        n.date = (uint16_t)(((file->date_y - 1980) << 9) | (file->date_m << 5) | file->date_d);
        n.time = (uint16_t)((file->time_h << 11) | (file->time_m << 5) | (file->time_s / 2));
        n.attribs = (uint16_t)file->attribs;

        fdi->target = notify(fdintCOPY_FILE, &n);
        if (fdi->target == -1) return fail(fdi, FDIERROR_USER_ABORT, 0);
        if (fdi->target == 0) continue;

        if ((err = cabd->extract(cabd, file, name)) != MSPACK_ERR_OK) {
            /* No CLOSE_FILE_INFO follows, so the target handle is closed here, as FDI does. */
            fdi->close(fdi->target);
            return fail(fdi, oper_of(err), err);
        }

        n.hf = fdi->target;
        n.cb = (file->attribs & MSCAB_ATTRIB_EXEC) != 0;
        if (!notify(fdintCLOSE_FILE_INFO, &n)) return fail(fdi, FDIERROR_USER_ABORT, 0);
    }
    return 1;
}

int FDICopy(void *hfdi, char *pszCabinet, char *pszCabPath, int flags, PFNFDINOTIFY pfnfdin,
            void *pfnfdid, void *pvUser)
{
    FDI *fdi = hfdi;
    struct mscab_decompressor *cabd;
    struct mscabd_cabinet *cab;
    char *path;
    int ok;
    (void)flags; (void)pfnfdid;

    current = fdi;
    fdi->erf->erfOper = fdi->erf->erfType = fdi->erf->fError = 0;
    if (!(path = malloc(strlen(pszCabPath) + strlen(pszCabinet) + 1))) return fail(fdi, FDIERROR_ALLOC_FAIL, 0);
    strcat(strcpy(path, pszCabPath), pszCabinet);

    if (!(cabd = mspack_create_cab_decompressor(&fdi->sys))) {
        free(path);
        return fail(fdi, FDIERROR_ALLOC_FAIL, 0);
    }
    if ((cab = cabd->open(cabd, path))) {
        ok = copy(fdi, cabd, cab, pszCabPath, pfnfdin, pvUser);
        cabd->close(cabd, cab);
    }
    else ok = fail(fdi, oper_of(cabd->last_error(cabd)), cabd->last_error(cabd));

    mspack_destroy_cab_decompressor(cabd);
    free(path);
    return ok;
}
