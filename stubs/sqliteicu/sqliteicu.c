/* Stand-in for sqliteicu.dll, the SQLite extension library the viewer's SQLiteIcu (047) calls on each property
   database connection (DllImport "sqliteicu": sqlite3IcuInit, sqlite3CarrayInit, sqlite3IcuTransliterator*).
   sqlite3IcuInit registers the SQL functions the property search (033 Project.Props5.Search) builds its queries
   with: Eq, Contains and Wildcard with the suffixes C (ignore case), D (ignore diacritics), W (ignore character
   widths) in that order - the column value is folded as the suffixes say and compared with the search value the
   search folded the same way beforehand - and LasD (a double stored bit for bit in an int64 value id).
   sqlite3CarrayInit registers carray(pointer, count [, 'int32'|'int64'|'double'|'char*']), the table of a bound
   array. The transliterators fold a UTF-16 string in place: case for ASCII, Latin-1, Latin Extended-A, Greek and
   Cyrillic; diacritics of Latin-1/Latin Extended-A letters and combining marks; full-width forms to ASCII. No ICU
   data is read. The SQLite calls go to the process's own SQLite (libe_sqlite3, which the connection uses). */
#include <sqlite3.h>
#include <dlfcn.h>
#include <stdint.h>
#include <string.h>
#include <stdlib.h>

static struct {
    int (*create_function)(sqlite3 *, const char *, int, int, void *, void (*)(sqlite3_context *, int, sqlite3_value **),
                           void (*)(sqlite3_context *, int, sqlite3_value **), void (*)(sqlite3_context *));
    int (*create_module)(sqlite3 *, const char *, const sqlite3_module *, void *);
    int (*declare_vtab)(sqlite3 *, const char *);
    const void *(*value_text16)(sqlite3_value *);
    int (*value_bytes16)(sqlite3_value *);
    const unsigned char *(*value_text)(sqlite3_value *);
    sqlite3_int64 (*value_int64)(sqlite3_value *);
    void *(*value_pointer)(sqlite3_value *, const char *);
    void (*result_int)(sqlite3_context *, int);
    void (*result_int64)(sqlite3_context *, sqlite3_int64);
    void (*result_double)(sqlite3_context *, double);
    void (*result_text)(sqlite3_context *, const char *, int, void (*)(void *));
    void *(*user_data)(sqlite3_context *);
    void *(*malloc_)(int);
    void (*free_)(void *);
} S;

static int bind(void) {
    if (S.create_function) return 1;
    void *h = dlopen("libe_sqlite3.so", RTLD_LAZY | RTLD_NOLOAD);
    if (!h) h = RTLD_DEFAULT;
#define SYM(f, n) *(void **)&S.f = dlsym(h, n)
    SYM(create_module, "sqlite3_create_module"); SYM(declare_vtab, "sqlite3_declare_vtab");
    SYM(value_text16, "sqlite3_value_text16"); SYM(value_bytes16, "sqlite3_value_bytes16");
    SYM(value_text, "sqlite3_value_text"); SYM(value_int64, "sqlite3_value_int64"); SYM(value_pointer, "sqlite3_value_pointer");
    SYM(result_int, "sqlite3_result_int"); SYM(result_int64, "sqlite3_result_int64"); SYM(result_double, "sqlite3_result_double");
    SYM(result_text, "sqlite3_result_text"); SYM(malloc_, "sqlite3_malloc"); SYM(user_data, "sqlite3_user_data"); SYM(free_, "sqlite3_free");
    SYM(create_function, "sqlite3_create_function");
    return S.create_function != NULL;
}

enum { C = 1, D = 2, W = 4 };

static const char latin1Base[] = "AAAAAAACEEEEIIII" "DNOOOOO*OUUUUYTs" "aaaaaaaceeeeiiii" "dnooooo/ouuuuyty";
static const char extABase[] = "AaAaAaCcCcCcCcDd" "DdEeEeEeEeEeGgGg" "GgGgHhHhIiIiIiIi" "IiJjJjKkkLlLlLlL"
                               "lLlNnNnNnnNnOoOo" "OoOoRrRrRrSsSsSs" "SsTtTtTtUuUuUuUu" "UuUuUuWwYyYZzZzZzs";

static uint16_t fold(uint16_t c, int flags) {
    if ((flags & W) && c >= 0xFF01 && c <= 0xFF5E) c = (uint16_t)(c - 0xFF01 + 0x21);
    else if ((flags & W) && c == 0x3000) c = ' ';
    if (flags & D) {
        if (c >= 0xC0 && c <= 0xFF && latin1Base[c - 0xC0] != '*' && latin1Base[c - 0xC0] != '/' && c != 0xC6 && c != 0xE6 && c != 0xDE && c != 0xFE && c != 0xDF)
            c = (uint8_t)latin1Base[c - 0xC0];
        else if (c >= 0x100 && c <= 0x17F && c != 0x132 && c != 0x133 && c != 0x152 && c != 0x153)
            c = (uint8_t)extABase[c - 0x100];
    }
    if (flags & C) {
        if ((c >= 'A' && c <= 'Z') || (c >= 0xC0 && c <= 0xDE && c != 0xD7) || (c >= 0x391 && c <= 0x3A9 && c != 0x3A2) || (c >= 0x410 && c <= 0x42F)) c += 0x20;
        else if (c >= 0x400 && c <= 0x40F) c += 0x50;
        else if (c >= 0x100 && c <= 0x17F && c != 0x130 && c != 0x131 && c != 0x138 && c != 0x149 && c != 0x17F) {
            /* Latin Extended-A pairs upper/lower as even/odd, except 0x139-0x148 and 0x179-0x17E (odd/even) */
            int oddUpper = (c >= 0x139 && c <= 0x148) || (c >= 0x179 && c <= 0x17E);
            if (c == 0x178) c = 0xFF;
            else if (oddUpper ? (c & 1) : !(c & 1)) c += 1;
        }
    }
    return c;
}

/* folds len units of s into out (which holds len units); combining marks are dropped under D; returns the new length */
static int foldAll(const uint16_t *s, int len, uint16_t *out, int flags) {
    int n = 0;
    for (int i = 0; i < len; i++) {
        if ((flags & D) && s[i] >= 0x300 && s[i] <= 0x36F) continue;
        out[n++] = fold(s[i], flags);
    }
    return n;
}

#define TRANSLITERATOR(name, flags) \
    void sqlite3IcuTransliterator##name(uint16_t *str, int capacity) { \
        int len = 0; while (len < capacity && str[len]) len++; \
        int n = foldAll(str, len, str, flags); if (n < capacity) str[n] = 0; }
TRANSLITERATOR(C, C) TRANSLITERATOR(D, D) TRANSLITERATOR(W, W) TRANSLITERATOR(CD, C | D)
TRANSLITERATOR(CW, C | W) TRANSLITERATOR(DW, D | W) TRANSLITERATOR(CDW, C | D | W)

static int wildcard(const uint16_t *s, int n, const uint16_t *p, int m) {
    int si = 0, pi = 0, star = -1, mark = 0;
    while (si < n) {
        if (pi < m && (p[pi] == '?' || p[pi] == s[si])) { si++; pi++; }
        else if (pi < m && p[pi] == '*') { star = pi++; mark = si; }
        else if (star >= 0) { pi = star + 1; si = ++mark; }
        else return 0;
    }
    while (pi < m && p[pi] == '*') pi++;
    return pi == m;
}

/* kind: 0 equals, 1 contains, 2 wildcard; the flags ride in the function's user data with the kind */
static void compare(sqlite3_context *ctx, int argc, sqlite3_value **argv) {
    intptr_t data = (intptr_t)S.user_data(ctx);
    int flags = (int)(data & 7), kind = (int)(data >> 3);
    const uint16_t *a = S.value_text16(argv[0]);
    int an = S.value_bytes16(argv[0]) / 2;
    const uint16_t *b = S.value_text16(argv[1]);
    int bn = S.value_bytes16(argv[1]) / 2;
    if (!a || !b) { S.result_int(ctx, 0); return; }
    uint16_t *f = malloc((size_t)(an + 1) * 2);
    int fn = foldAll(a, an, f, flags), r = 0;
    if (kind == 0) r = fn == bn && memcmp(f, b, (size_t)bn * 2) == 0;
    else if (kind == 1) { for (int i = 0; i + bn <= fn && !r; i++) r = memcmp(f + i, b, (size_t)bn * 2) == 0; }
    else r = wildcard(f, fn, b, bn);
    free(f);
    S.result_int(ctx, r);
}

static void lasD(sqlite3_context *ctx, int argc, sqlite3_value **argv) {
    sqlite3_int64 v = S.value_int64(argv[0]);
    double d;
    memcpy(&d, &v, sizeof d);
    S.result_double(ctx, d);
}

int sqlite3IcuInit(sqlite3 *db) {
    static const char *kinds[] = { "Eq", "Contains", "Wildcard" };
    static const char *suffixes[] = { "", "C", "D", "CD", "W", "CW", "DW", "CDW" };
    if (!bind()) return SQLITE_ERROR;
    char name[32];
    for (int k = 0; k < 3; k++)
        for (int f = 0; f < 8; f++) {
            strcpy(name, kinds[k]); strcat(name, suffixes[f]);
            S.create_function(db, name, 2, SQLITE_UTF16 | SQLITE_DETERMINISTIC, (void *)(intptr_t)(k << 3 | f), compare, NULL, NULL);
        }
    return S.create_function(db, "LasD", 1, SQLITE_UTF8 | SQLITE_DETERMINISTIC, NULL, lasD, NULL, NULL);
}

/* carray: columns value, pointer (hidden), count (hidden), ctype (hidden) */
typedef struct { sqlite3_vtab_cursor base; sqlite3_int64 row, count; void *ptr; int type; } Cursor;

static int cConnect(sqlite3 *db, void *aux, int argc, const char *const *argv, sqlite3_vtab **out, char **err) {
    int rc = S.declare_vtab(db, "CREATE TABLE x(value,pointer hidden,count hidden,ctype hidden)");
    if (rc != SQLITE_OK) return rc;
    *out = S.malloc_(sizeof(sqlite3_vtab));
    if (!*out) return SQLITE_NOMEM;
    memset(*out, 0, sizeof(sqlite3_vtab));
    return SQLITE_OK;
}
static int cDisconnect(sqlite3_vtab *v) { S.free_(v); return SQLITE_OK; }
static int cOpen(sqlite3_vtab *v, sqlite3_vtab_cursor **out) {
    Cursor *c = S.malloc_(sizeof(Cursor));
    if (!c) return SQLITE_NOMEM;
    memset(c, 0, sizeof *c);
    *out = &c->base;
    return SQLITE_OK;
}
static int cClose(sqlite3_vtab_cursor *c) { S.free_(c); return SQLITE_OK; }
static int cFilter(sqlite3_vtab_cursor *cur, int idxNum, const char *idxStr, int argc, sqlite3_value **argv) {
    Cursor *c = (Cursor *)cur;
    c->row = 0; c->count = 0; c->type = 0;
    if (argc < 2) return SQLITE_OK;
    c->ptr = S.value_pointer(argv[0], "carray");
    c->count = c->ptr ? S.value_int64(argv[1]) : 0;
    if (argc > 2) {
        const char *t = (const char *)S.value_text(argv[2]);
        c->type = !t || !strcmp(t, "int32") ? 0 : !strcmp(t, "int64") ? 1 : !strcmp(t, "double") ? 2 : 3;
    }
    return SQLITE_OK;
}
static int cNext(sqlite3_vtab_cursor *cur) { ((Cursor *)cur)->row++; return SQLITE_OK; }
static int cEof(sqlite3_vtab_cursor *cur) { Cursor *c = (Cursor *)cur; return c->row >= c->count; }
static int cColumn(sqlite3_vtab_cursor *cur, sqlite3_context *ctx, int i) {
    Cursor *c = (Cursor *)cur;
    if (i == 0) switch (c->type) {
        case 0: S.result_int64(ctx, ((int32_t *)c->ptr)[c->row]); break;
        case 1: S.result_int64(ctx, ((int64_t *)c->ptr)[c->row]); break;
        case 2: S.result_double(ctx, ((double *)c->ptr)[c->row]); break;
        default: S.result_text(ctx, ((char **)c->ptr)[c->row], -1, SQLITE_TRANSIENT); break;
    }
    else if (i == 2) S.result_int64(ctx, c->count);
    return SQLITE_OK;
}
static int cRowid(sqlite3_vtab_cursor *cur, sqlite3_int64 *rowid) { *rowid = ((Cursor *)cur)->row + 1; return SQLITE_OK; }
/* pointer and count must be given (==); ctype is optional */
static int cBestIndex(sqlite3_vtab *v, sqlite3_index_info *info) {
    int at[3] = { -1, -1, -1 };
    for (int i = 0; i < info->nConstraint; i++) {
        const struct sqlite3_index_constraint *k = &info->aConstraint[i];
        if (k->usable && k->op == SQLITE_INDEX_CONSTRAINT_EQ && k->iColumn >= 1 && k->iColumn <= 3) at[k->iColumn - 1] = i;
    }
    if (at[0] < 0 || at[1] < 0) { info->estimatedCost = 2147483647; info->idxNum = 0; return SQLITE_OK; }
    int n = 0;
    for (int j = 0; j < 3 && at[j] >= 0; j++) { info->aConstraintUsage[at[j]].argvIndex = ++n; info->aConstraintUsage[at[j]].omit = 1; }
    info->estimatedCost = 1; info->estimatedRows = 100; info->idxNum = n;
    return SQLITE_OK;
}

static const sqlite3_module carrayModule = {
    0, 0, cConnect, cBestIndex, cDisconnect, 0, cOpen, cClose, cFilter, cNext, cEof, cColumn, cRowid,
};

int sqlite3CarrayInit(sqlite3 *db) {
    if (!bind()) return SQLITE_ERROR;
    return S.create_module(db, "carray", &carrayModule, NULL);
}
