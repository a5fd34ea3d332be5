/*
 * msi.c - a stand-in for Windows' msi.dll, for running the program under Mono on Linux.
 *
 * It exports the msi.dll functions that MSILayer.MSIAPI declares (Unicode "W" entry points,
 * UTF-16 strings) and hands each to Debian's libmsi (libmsi-dev), which reads and writes real
 * MSI files. A Mono <dllmap dll="msi.dll" target="libmsidll.so"/> maps the P/Invokes here.
 * Handles are small integers (from 1) in a table that maps them to libmsi objects. What needs
 * an installed product or the installer engine reports that nothing is installed.
 *
 * Build: gcc -shared -fPIC -o libmsidll.so msi.c `pkg-config --cflags --libs libmsi-1.0`
 */
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <errno.h>
#include <libmsi.h>

#define EXPORT __attribute__((visibility("default")))

typedef uintptr_t MSIHANDLE;
typedef uint32_t UINT;
typedef uint32_t DWORD;
typedef int32_t INT;
typedef int32_t BOOL;
typedef struct { uint32_t dwLowDateTime, dwHighDateTime; } FILETIME;
typedef struct { uint32_t dwFileHashInfoSize; uint32_t dwData[4]; } MSIFILEHASHINFO;

enum {
    ERROR_SUCCESS = 0, ERROR_FILE_NOT_FOUND = 2, ERROR_INVALID_HANDLE = 6, ERROR_INVALID_DATA = 13,
    ERROR_INVALID_PARAMETER = 87, ERROR_OPEN_FAILED = 110, ERROR_CALL_NOT_IMPLEMENTED = 120,
    ERROR_MORE_DATA = 234, ERROR_NO_MORE_ITEMS = 259, ERROR_UNKNOWN_PRODUCT = 1605,
    ERROR_BAD_QUERY_SYNTAX = 1615, ERROR_INSTALL_PACKAGE_OPEN_FAILED = 1619,
    ERROR_FUNCTION_FAILED = 1627, ERROR_INVALID_TABLE = 1628, ERROR_DATATYPE_MISMATCH = 1629,
    ERROR_INVALID_DATATYPE = 1804
};
enum { VT_EMPTY = 0, VT_I2 = 2, VT_I4 = 3, VT_LPSTR = 30, VT_FILETIME = 64 };
enum { MSICONDITION_FALSE, MSICONDITION_TRUE, MSICONDITION_NONE, MSICONDITION_ERROR };
#define MSI_NULL_INTEGER ((INT)0x80000000)
#define INSTALLSTATE_UNKNOWN (-1)
#define MSIDBOPEN_PATCHFILE 16   /* 32 / sizeof(WCHAR) */

/* ---- handle table ---- */

enum { H_FREE, H_DB, H_VIEW, H_RECORD, H_SUMINFO };

typedef struct {
    int type;
    gpointer obj;            /* LibmsiDatabase / LibmsiQuery / LibmsiRecord / LibmsiSummaryInfo */
    gboolean executed;       /* view: executed and not closed */
    LibmsiDatabase *own_db;  /* summary info opened from a path: its database, committed on persist */
} Handle;

static GRecMutex lock;
static Handle *table;
static gsize table_size;

#define LOCKED g_autoptr(GRecMutexLocker) locker G_GNUC_UNUSED = g_rec_mutex_locker_new(&lock)

static MSIHANDLE new_handle(int type, gpointer obj)
{
    gsize i;
    if (!obj)
        return 0;
    for (i = 1; i < table_size && table[i].type != H_FREE; i++)
        ;
    if (i >= table_size) {
        gsize n = table_size ? table_size * 2 : 64;
        table = g_renew(Handle, table, n);
        memset(table + table_size, 0, (n - table_size) * sizeof(Handle));
        table_size = n;
    }
    memset(&table[i], 0, sizeof(Handle));
    table[i].type = type;
    table[i].obj = obj;
    return i;
}

static Handle *get(MSIHANDLE h, int type)
{
    if (h == 0 || h >= table_size || table[h].type != type)
        return NULL;
    return &table[h];
}

/* ---- conversions ---- */

static UINT map_error(GError *err)
{
    static const UINT codes[] = {
        ERROR_SUCCESS, 5 /* ACCESS_DENIED */, ERROR_INVALID_HANDLE, 8 /* NOT_ENOUGH_MEMORY */,
        ERROR_INVALID_DATA, 14 /* OUTOFMEMORY */, ERROR_INVALID_PARAMETER, ERROR_OPEN_FAILED,
        ERROR_CALL_NOT_IMPLEMENTED, ERROR_MORE_DATA, 1168 /* NOT_FOUND */, 1246 /* CONTINUE */,
        1608 /* UNKNOWN_PROPERTY */, ERROR_BAD_QUERY_SYNTAX, 1616 /* INVALID_FIELD */,
        ERROR_FUNCTION_FAILED, ERROR_INVALID_TABLE, ERROR_DATATYPE_MISMATCH, ERROR_INVALID_DATATYPE
    };
    UINT r = ERROR_FUNCTION_FAILED;
    if (err && err->domain == LIBMSI_RESULT_ERROR && err->code > 0 && err->code < (int)G_N_ELEMENTS(codes))
        r = codes[err->code];
    g_clear_error(&err);
    return r;
}

static char *u8(const gunichar2 *s)
{
    return s ? g_utf16_to_utf8(s, -1, NULL, NULL, NULL) : NULL;
}

/* A file path: Windows separators become '/' (MONO_IOMAP does not reach native code). */
static char *path8(const gunichar2 *s)
{
    char *p = u8(s);
    for (char *c = p; c && *c; c++)
        if (*c == '\\')
            *c = '/';
    return p;
}

/* Copies a UTF-8 string into a UTF-16 buffer with the msi.dll pcch rules. */
static UINT put_string(const char *s, gunichar2 *buf, DWORD *pcch)
{
    char *valid = g_utf8_make_valid(s ? s : "", -1);
    glong len = 0;
    gunichar2 *w = g_utf8_to_utf16(valid, -1, NULL, &len, NULL);
    UINT r = ERROR_SUCCESS;
    g_free(valid);
    if (!w)
        return ERROR_FUNCTION_FAILED;
    if (!pcch) {
        r = buf ? ERROR_INVALID_PARAMETER : ERROR_SUCCESS;
    } else {
        if (!buf || *pcch <= (DWORD)len) {
            if (buf && *pcch > 0) {
                memcpy(buf, w, (*pcch - 1) * sizeof(gunichar2));
                buf[*pcch - 1] = 0;
            }
            r = ERROR_MORE_DATA;
        } else {
            memcpy(buf, w, (len + 1) * sizeof(gunichar2));
        }
        *pcch = (DWORD)len;
    }
    g_free(w);
    return r;
}

/* ---- handles and databases ---- */

EXPORT UINT MsiCloseHandle(MSIHANDLE h)
{
    LOCKED;
    if (h == 0)
        return ERROR_SUCCESS;
    if (h >= table_size || table[h].type == H_FREE)
        return ERROR_INVALID_HANDLE;
    g_object_unref(table[h].obj);
    g_clear_object(&table[h].own_db);
    memset(&table[h], 0, sizeof(Handle));
    return ERROR_SUCCESS;
}

EXPORT UINT MsiOpenDatabaseW(const gunichar2 *szDatabasePath, const gunichar2 *szPersist, MSIHANDLE *phDatabase)
{
    LOCKED;
    uintptr_t mode = (uintptr_t)szPersist;
    guint flags = LIBMSI_DB_FLAGS_TRANSACT;  /* libmsi without TRANSACT deletes the file when closed uncommitted */
    g_autofree char *path = NULL, *persist = NULL;
    GError *err = NULL;
    LibmsiDatabase *db;

    if (!szDatabasePath || !phDatabase || !(path = path8(szDatabasePath)))
        return ERROR_INVALID_PARAMETER;
    if ((mode >> 16) == 0) {
        if (mode & MSIDBOPEN_PATCHFILE)
            flags |= LIBMSI_DB_FLAGS_PATCH;
        switch (mode & ~(uintptr_t)MSIDBOPEN_PATCHFILE) {
        case 0: flags = (flags & LIBMSI_DB_FLAGS_PATCH) | LIBMSI_DB_FLAGS_READONLY; break;
        case 1: case 2: break;                               /* TRANSACT, DIRECT */
        case 3: case 4: flags |= LIBMSI_DB_FLAGS_CREATE; break; /* CREATE, CREATEDIRECT */
        default: return ERROR_INVALID_PARAMETER;
        }
    } else if (!(persist = path8(szPersist))) {
        return ERROR_INVALID_PARAMETER;
    }
    db = libmsi_database_new(path, flags, persist, &err);
    if (!db) {
        g_clear_error(&err);
        return ERROR_OPEN_FAILED;
    }
    *phDatabase = new_handle(H_DB, db);
    return ERROR_SUCCESS;
}

EXPORT UINT MsiDatabaseOpenViewW(MSIHANDLE hDatabase, const gunichar2 *szQuery, MSIHANDLE *phView)
{
    LOCKED;
    Handle *d = get(hDatabase, H_DB);
    g_autofree char *query = u8(szQuery);
    GError *err = NULL;
    LibmsiQuery *q;

    if (!d)
        return ERROR_INVALID_HANDLE;
    if (!query || !phView)
        return ERROR_INVALID_PARAMETER;
    q = libmsi_query_new(d->obj, query, &err);
    if (!q)
        return map_error(err);
    *phView = new_handle(H_VIEW, q);
    return ERROR_SUCCESS;
}

EXPORT UINT MsiDatabaseCommit(MSIHANDLE hDatabase)
{
    LOCKED;
    Handle *d = get(hDatabase, H_DB);
    GError *err = NULL;

    if (!d)
        return ERROR_INVALID_HANDLE;
    if (libmsi_database_is_readonly(d->obj))
        return ERROR_SUCCESS;
    return libmsi_database_commit(d->obj, &err) ? ERROR_SUCCESS : map_error(err);
}

EXPORT INT MsiDatabaseIsTablePersistentW(MSIHANDLE hDatabase, const gunichar2 *szTableName)
{
    LOCKED;
    Handle *d = get(hDatabase, H_DB);
    g_autofree char *name = u8(szTableName);
    GError *err = NULL;
    gboolean persistent;

    if (!d || !name)
        return MSICONDITION_ERROR;
    persistent = libmsi_database_is_table_persistent(d->obj, name, &err);
    if (err)
        return map_error(err) == ERROR_INVALID_TABLE ? MSICONDITION_NONE : MSICONDITION_ERROR;
    return persistent ? MSICONDITION_TRUE : MSICONDITION_FALSE;
}

EXPORT UINT MsiDatabaseGetPrimaryKeysW(MSIHANDLE hDatabase, const gunichar2 *szTableName, MSIHANDLE *phRecord)
{
    LOCKED;
    Handle *d = get(hDatabase, H_DB);
    g_autofree char *name = u8(szTableName);
    GError *err = NULL;
    LibmsiRecord *rec;

    if (!d)
        return ERROR_INVALID_HANDLE;
    if (!name || !phRecord)
        return ERROR_INVALID_PARAMETER;
    rec = libmsi_database_get_primary_keys(d->obj, name, &err);
    if (err || !rec)  /* for an unknown table libmsi sets the error but returns garbage */
        return map_error(err);
    *phRecord = new_handle(H_RECORD, rec);
    return ERROR_SUCCESS;
}

EXPORT UINT MsiDatabaseApplyTransformW(MSIHANDLE hDatabase, const gunichar2 *szTransformFile, INT iErrorConditions)
{
    LOCKED;
    Handle *d = get(hDatabase, H_DB);
    g_autofree char *file = path8(szTransformFile);
    GError *err = NULL;

    (void)iErrorConditions;  /* libmsi has no error-condition flags */
    if (!d)
        return ERROR_INVALID_HANDLE;
    if (!file)
        return ERROR_INVALID_PARAMETER;
    return libmsi_database_apply_transform(d->obj, file, &err) ? ERROR_SUCCESS : map_error(err);
}

/* libmsi can apply transforms but not make them. */
EXPORT UINT MsiDatabaseGenerateTransformW(MSIHANDLE hDatabase, MSIHANDLE hDatabaseReference,
    const gunichar2 *szTransformFile, INT iReserved1, INT iReserved2)
{
    LOCKED;
    if (!get(hDatabase, H_DB) || !get(hDatabaseReference, H_DB))
        return ERROR_INVALID_HANDLE;
    return ERROR_CALL_NOT_IMPLEMENTED;
}

EXPORT UINT MsiCreateTransformSummaryInfoW(MSIHANDLE hDatabase, MSIHANDLE hDatabaseReference,
    const gunichar2 *szTransformFile, INT iErrorConditions, INT iValidation)
{
    LOCKED;
    if (!get(hDatabase, H_DB) || !get(hDatabaseReference, H_DB))
        return ERROR_INVALID_HANDLE;
    return ERROR_CALL_NOT_IMPLEMENTED;
}

EXPORT INT MsiGetDatabaseState(MSIHANDLE hDatabase)
{
    LOCKED;
    Handle *d = get(hDatabase, H_DB);
    return !d ? -1 : libmsi_database_is_readonly(d->obj) ? 0 : 1;
}

/* ---- views ---- */

EXPORT UINT MsiViewExecute(MSIHANDLE hView, MSIHANDLE hRecord)
{
    LOCKED;
    Handle *v = get(hView, H_VIEW), *r = get(hRecord, H_RECORD);
    GError *err = NULL;

    if (!v || (hRecord && !r))
        return ERROR_INVALID_HANDLE;
    if (!libmsi_query_execute(v->obj, r ? r->obj : NULL, &err))
        return map_error(err);
    v->executed = TRUE;
    return ERROR_SUCCESS;
}

EXPORT UINT MsiViewFetch(MSIHANDLE hView, MSIHANDLE *phRecord)
{
    LOCKED;
    Handle *v = get(hView, H_VIEW);
    GError *err = NULL;
    LibmsiRecord *rec;

    if (!phRecord)
        return ERROR_INVALID_PARAMETER;
    *phRecord = 0;
    if (!v)
        return ERROR_INVALID_HANDLE;
    if (!v->executed)
        return ERROR_FUNCTION_FAILED;
    rec = libmsi_query_fetch(v->obj, &err);
    if (!rec)
        return err ? map_error(err) : ERROR_NO_MORE_ITEMS;
    *phRecord = new_handle(H_RECORD, rec);
    return ERROR_SUCCESS;
}

EXPORT UINT MsiViewClose(MSIHANDLE hView)
{
    LOCKED;
    Handle *v = get(hView, H_VIEW);
    GError *err = NULL;

    if (!v)
        return ERROR_INVALID_HANDLE;
    v->executed = FALSE;
    return libmsi_query_close(v->obj, &err) ? ERROR_SUCCESS : map_error(err);
}

EXPORT UINT MsiViewGetColumnInfo(MSIHANDLE hView, INT eColumnInfo, MSIHANDLE *phRecord)
{
    LOCKED;
    Handle *v = get(hView, H_VIEW);
    GError *err = NULL;
    LibmsiRecord *rec;

    if (!v)
        return ERROR_INVALID_HANDLE;
    if (!phRecord || (eColumnInfo != LIBMSI_COL_INFO_NAMES && eColumnInfo != LIBMSI_COL_INFO_TYPES))
        return ERROR_INVALID_PARAMETER;
    rec = libmsi_query_get_column_info(v->obj, eColumnInfo, &err);
    if (!rec)
        return map_error(err);
    *phRecord = new_handle(H_RECORD, rec);
    return ERROR_SUCCESS;
}

/* ---- records ---- */

EXPORT MSIHANDLE MsiCreateRecord(UINT cParams)
{
    LOCKED;
    return cParams < 65535 ? new_handle(H_RECORD, libmsi_record_new(cParams)) : 0;
}

EXPORT UINT MsiRecordGetFieldCount(MSIHANDLE hRecord)
{
    LOCKED;
    Handle *r = get(hRecord, H_RECORD);
    return r ? libmsi_record_get_field_count(r->obj) : (UINT)-1;
}

EXPORT BOOL MsiRecordIsNull(MSIHANDLE hRecord, UINT iField)
{
    LOCKED;
    Handle *r = get(hRecord, H_RECORD);
    if (!r)
        return hRecord ? ERROR_INVALID_HANDLE : 0;
    return libmsi_record_is_null(r->obj, iField) ? 1 : 0;
}

EXPORT INT MsiRecordGetInteger(MSIHANDLE hRecord, UINT iField)
{
    LOCKED;
    Handle *r = get(hRecord, H_RECORD);
    return r ? libmsi_record_get_int(r->obj, iField) : MSI_NULL_INTEGER;
}

EXPORT UINT MsiRecordGetStringW(MSIHANDLE hRecord, UINT iField, gunichar2 *szValueBuf, DWORD *pcchValueBuf)
{
    LOCKED;
    Handle *r = get(hRecord, H_RECORD);
    g_autofree char *s = NULL;

    if (!r)
        return ERROR_INVALID_HANDLE;
    if (iField > libmsi_record_get_field_count(r->obj))
        return put_string("", szValueBuf, pcchValueBuf);
    if (!(s = libmsi_record_get_string(r->obj, iField)))
        return ERROR_INVALID_DATATYPE;  /* a stream field */
    return put_string(s, szValueBuf, pcchValueBuf);
}

EXPORT UINT MsiRecordSetInteger(MSIHANDLE hRecord, UINT iField, INT iValue)
{
    LOCKED;
    Handle *r = get(hRecord, H_RECORD);
    gboolean ok;

    if (!r)
        return ERROR_INVALID_HANDLE;
    if (iField > libmsi_record_get_field_count(r->obj))
        return ERROR_INVALID_PARAMETER;
    ok = iValue == MSI_NULL_INTEGER ? libmsi_record_set_string(r->obj, iField, NULL)
                                    : libmsi_record_set_int(r->obj, iField, iValue);
    return ok ? ERROR_SUCCESS : ERROR_FUNCTION_FAILED;
}

EXPORT UINT MsiRecordSetStringW(MSIHANDLE hRecord, UINT iField, const gunichar2 *szValue)
{
    LOCKED;
    Handle *r = get(hRecord, H_RECORD);
    g_autofree char *s = u8(szValue);

    if (!r)
        return ERROR_INVALID_HANDLE;
    if (iField > libmsi_record_get_field_count(r->obj) || (szValue && !s))
        return ERROR_INVALID_PARAMETER;
    return libmsi_record_set_string(r->obj, iField, s && *s ? s : NULL) ? ERROR_SUCCESS : ERROR_FUNCTION_FAILED;
}

EXPORT UINT MsiRecordSetStreamW(MSIHANDLE hRecord, UINT iField, const gunichar2 *szFilePath)
{
    LOCKED;
    Handle *r = get(hRecord, H_RECORD);
    g_autofree char *file = path8(szFilePath);

    if (!r)
        return ERROR_INVALID_HANDLE;
    if (iField == 0 || iField > libmsi_record_get_field_count(r->obj))
        return ERROR_INVALID_PARAMETER;
    if (!file)
        return ERROR_INVALID_PARAMETER;
    return libmsi_record_load_stream(r->obj, iField, file) ? ERROR_SUCCESS : ERROR_FUNCTION_FAILED;
}

/* ---- summary information ---- */

EXPORT UINT MsiGetSummaryInformationW(MSIHANDLE hDatabase, const gunichar2 *szDatabasePath,
    UINT uiUpdateCount, MSIHANDLE *phSummaryInfo)
{
    LOCKED;
    Handle *d = get(hDatabase, H_DB);
    LibmsiDatabase *db = d ? g_object_ref(d->obj) : NULL;
    LibmsiSummaryInfo *si;
    GError *err = NULL;

    if (!phSummaryInfo)
        return ERROR_INVALID_PARAMETER;
    if (hDatabase && !d)
        return ERROR_INVALID_HANDLE;
    if (!db) {
        g_autofree char *path = path8(szDatabasePath);
        if (!path)
            return ERROR_INVALID_PARAMETER;
        db = libmsi_database_new(path, uiUpdateCount ? LIBMSI_DB_FLAGS_TRANSACT : LIBMSI_DB_FLAGS_READONLY, NULL, &err);
        if (!db) {
            g_clear_error(&err);
            return ERROR_OPEN_FAILED;
        }
    }
    si = libmsi_summary_info_new(db, uiUpdateCount, &err);
    if (!si) {
        g_object_unref(db);
        return map_error(err);
    }
    *phSummaryInfo = new_handle(H_SUMINFO, si);
    if (d)
        g_object_unref(db);
    else
        table[*phSummaryInfo].own_db = db;
    return ERROR_SUCCESS;
}

EXPORT UINT MsiSummaryInfoGetPropertyW(MSIHANDLE hSummaryInfo, UINT uiProperty, UINT *puiDataType,
    INT *piValue, FILETIME *pftValue, gunichar2 *szValueBuf, DWORD *pcchValueBuf)
{
    LOCKED;
    Handle *s = get(hSummaryInfo, H_SUMINFO);
    GError *err = NULL;
    LibmsiPropertyType type;
    UINT vt = VT_EMPTY, r = ERROR_SUCCESS;

    if (!s)
        return ERROR_INVALID_HANDLE;
    type = libmsi_summary_info_get_property_type(s->obj, uiProperty, &err);
    if (err)
        return map_error(err);
    switch (type) {
    case LIBMSI_PROPERTY_TYPE_INT:
        vt = uiProperty == LIBMSI_PROPERTY_CODEPAGE ? VT_I2 : VT_I4;
        if (piValue)
            *piValue = libmsi_summary_info_get_int(s->obj, uiProperty, &err);
        break;
    case LIBMSI_PROPERTY_TYPE_FILETIME:
        vt = VT_FILETIME;
        if (pftValue) {
            guint64 ft = libmsi_summary_info_get_filetime(s->obj, uiProperty, &err);
            pftValue->dwLowDateTime = (uint32_t)ft;
            pftValue->dwHighDateTime = (uint32_t)(ft >> 32);
        }
        break;
    case LIBMSI_PROPERTY_TYPE_STRING:
        vt = VT_LPSTR;
        r = put_string(libmsi_summary_info_get_string(s->obj, uiProperty, &err), szValueBuf, pcchValueBuf);
        break;
    default:
        if (pcchValueBuf) {
            if (szValueBuf && *pcchValueBuf > 0)
                szValueBuf[0] = 0;
            *pcchValueBuf = 0;
        }
        break;
    }
    if (puiDataType)
        *puiDataType = vt;
    return err ? map_error(err) : r;
}

EXPORT UINT MsiSummaryInfoSetPropertyW(MSIHANDLE hSummaryInfo, UINT uiProperty, UINT uiDataType,
    INT iValue, FILETIME *pftValue, const gunichar2 *szValue)
{
    LOCKED;
    Handle *s = get(hSummaryInfo, H_SUMINFO);
    g_autofree char *str = u8(szValue);
    GError *err = NULL;
    gboolean ok;

    if (!s)
        return ERROR_INVALID_HANDLE;
    switch (uiDataType) {
    case VT_I2:
    case VT_I4:
        ok = libmsi_summary_info_set_int(s->obj, uiProperty, iValue, &err);
        break;
    case VT_LPSTR:
        if (!str)
            return ERROR_INVALID_PARAMETER;
        ok = libmsi_summary_info_set_string(s->obj, uiProperty, str, &err);
        break;
    case VT_FILETIME:
        if (!pftValue)
            return ERROR_INVALID_PARAMETER;
        ok = libmsi_summary_info_set_filetime(s->obj, uiProperty,
            ((guint64)pftValue->dwHighDateTime << 32) | pftValue->dwLowDateTime, &err);
        break;
    default:
        return ERROR_DATATYPE_MISMATCH;
    }
    return ok ? ERROR_SUCCESS : map_error(err);
}

EXPORT UINT MsiSummaryInfoPersist(MSIHANDLE hSummaryInfo)
{
    LOCKED;
    Handle *s = get(hSummaryInfo, H_SUMINFO);
    GError *err = NULL;

    if (!s)
        return ERROR_INVALID_HANDLE;
    if (!libmsi_summary_info_persist(s->obj, &err))
        return map_error(err);
    if (s->own_db && !libmsi_database_commit(s->own_db, &err))
        return map_error(err);
    return ERROR_SUCCESS;
}

/* ---- files ---- */

EXPORT UINT MsiGetFileHashW(const gunichar2 *szFilePath, DWORD dwOptions, MSIFILEHASHINFO *pHash)
{
    g_autofree char *path = path8(szFilePath);
    guint8 digest[16], chunk[65536];
    gsize len = sizeof digest, total = 0, n;
    GChecksum *md5;
    FILE *f;

    if (!path || dwOptions != 0 || !pHash || pHash->dwFileHashInfoSize != sizeof(MSIFILEHASHINFO))
        return ERROR_INVALID_PARAMETER;
    if (!(f = fopen(path, "rb")))
        return errno == ENOENT ? ERROR_FILE_NOT_FOUND : ERROR_FUNCTION_FAILED;
    md5 = g_checksum_new(G_CHECKSUM_MD5);
    while ((n = fread(chunk, 1, sizeof chunk, f)) > 0) {
        g_checksum_update(md5, chunk, n);
        total += n;
    }
    g_checksum_get_digest(md5, digest, &len);
    g_checksum_free(md5);
    if (ferror(f)) {
        fclose(f);
        return ERROR_FUNCTION_FAILED;
    }
    fclose(f);
    for (int i = 0; i < 4; i++)  /* an empty file hashes to zeros, as in msi.dll */
        pHash->dwData[i] = total ? (uint32_t)digest[4 * i] | (uint32_t)digest[4 * i + 1] << 8 |
                                   (uint32_t)digest[4 * i + 2] << 16 | (uint32_t)digest[4 * i + 3] << 24 : 0;
    return ERROR_SUCCESS;
}

/* ---- the installer engine and installed products: none here ---- */

EXPORT UINT MsiGetShortcutTargetW(const gunichar2 *szShortcutTarget, gunichar2 *szProductCode,
    gunichar2 *szFeatureId, gunichar2 *szComponentCode)
{
    return szShortcutTarget ? ERROR_FUNCTION_FAILED : ERROR_INVALID_PARAMETER;
}

EXPORT INT MsiGetComponentPathW(const gunichar2 *szProduct, const gunichar2 *szComponent,
    gunichar2 *lpPathBuf, DWORD *pcchBuf)
{
    return INSTALLSTATE_UNKNOWN;
}

EXPORT UINT MsiGetProductInfoW(const gunichar2 *szProduct, const gunichar2 *szProperty,
    gunichar2 *lpValueBuf, DWORD *pcchValueBuf)
{
    return szProduct && szProperty ? ERROR_UNKNOWN_PRODUCT : ERROR_INVALID_PARAMETER;
}

EXPORT UINT MsiOpenPackageW(const gunichar2 *szPackagePath, MSIHANDLE *hProduct)
{
    if (hProduct)
        *hProduct = 0;
    return ERROR_INSTALL_PACKAGE_OPEN_FAILED;
}

EXPORT UINT MsiGetSourcePathW(MSIHANDLE hInstall, const gunichar2 *szFolder, gunichar2 *szPathBuf, DWORD *pcchPathBuf)
{
    return ERROR_INVALID_HANDLE;
}
