/*
 * Stand-in for the Windows host's netapi32.dll, advapi32.dll, kernel32.dll and ntdsapi.dll
 * (libwinstub.so). Mono maps those DLLs here through each assembly's .dll.config (stubs/WinStub.targets).
 * It exports the functions SSPRHelper and UnManagedWindowsSDK declare with DllImport, with the char
 * sets and struct layouts of those declarations (strings: CharSet.Unicode = UTF-16, otherwise UTF-8),
 * and serves the stand-in domain kept in the data file named by SSPR_DOMAIN_DATA (format: see
 * stubs/domain.txt). The file is read again on every call and changes (passwords, lock flags, the
 * service's state and logon account) are written back to it, under flock, so all processes agree.
 * Both domains report the same controller name; a controller name given as server stands for the
 * domain whose controller was last looked up on the calling thread (else the machine domain).
 */
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/file.h>
#include <unistd.h>

typedef uint16_t wchar;

#define S 256
#define ERROR_INVALID_HANDLE 6
#define ERROR_BAD_NETPATH 53
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_INVALID_LEVEL 124
#define ERROR_MORE_DATA 234
#define ERROR_INVALID_SERVICE_CONTROL 1052
#define ERROR_SERVICE_DOES_NOT_EXIST 1060
#define ERROR_SERVICE_ALREADY_RUNNING 1056
#define ERROR_INVALID_SERVICE_ACCOUNT 1057
#define ERROR_SERVICE_NOT_ACTIVE 1062
#define ERROR_LOGON_FAILURE 1326
#define ERROR_NONE_MAPPED 1332
#define ERROR_INVALID_SID 1337
#define ERROR_NO_SUCH_DOMAIN 1355
#define ERROR_ACCOUNT_LOCKED_OUT 1909
#define NERR_UserNotFound 2221
#define NERR_PasswordTooShort 2245
#define NERR_DCNotFound 2453
#define UF_LOCKOUT 0x0010

struct domain { char flat[S], dns[S], sid[S], dc[S], role[S]; };
struct user { int dom, line; unsigned rid, flags; char name[S], full[S], pw[S]; };
struct group { int dom; unsigned rid; char name[S], members[4 * S]; };
struct service { int line, state; char name[S], account[S]; };
static struct {
    int ndom, nuser, ngroup, nsvc, nlines, pagesize, minlen;
    struct domain dom[8];
    struct user user[512];
    struct group group[64];
    struct service svc[8];
    char *lines[2048];
    char *text;
} db;
static pthread_mutex_t mutex = PTHREAD_MUTEX_INITIALIZER;
static int dbfd = -1;
static __thread int t_err, t_dom = -1;
struct handle { unsigned magic; int svc; };
#define MAGIC 0x57494e53u

static int fail(int code) { t_err = code; errno = code; return 0; }

/* ---- the data file ---------------------------------------------------------------------- */

static void field(char *dst, const char *src) { snprintf(dst, S, "%s", src ? src : ""); }

/* Splits a line at tabs into at most n fields; the last takes the rest of the line. */
static int split(char *line, char **f, int n)
{
    int i = 0;
    f[i++] = line;
    while (i < n && (line = strchr(line, '\t')) != NULL) { *line++ = 0; f[i++] = line; }
    return i;
}

static int find_domain(const char *name)
{
    for (int i = 0; name && i < db.ndom; i++)
        if (!strcasecmp(db.dom[i].flat, name) || !strcasecmp(db.dom[i].dns, name)) return i;
    return -1;
}

/* Opens, locks and parses the data file; unlock() ends what lock() began. */
static int lock(int exclusive)
{
    const char *path = getenv("SSPR_DOMAIN_DATA");
    pthread_mutex_lock(&mutex);
    memset(&db, 0, sizeof db);
    db.pagesize = 100;
    if (!path || (dbfd = open(path, O_RDWR)) < 0 || flock(dbfd, exclusive ? LOCK_EX : LOCK_SH)) {
        if (dbfd >= 0) close(dbfd);
        dbfd = -1;
        pthread_mutex_unlock(&mutex);
        return 0;
    }
    off_t len = lseek(dbfd, 0, SEEK_END);
    db.text = calloc(1, len + 1);
    if (pread(dbfd, db.text, len, 0) != len) len = 0;
    for (char *p = db.text, *nl; p && *p && db.nlines < 2048; p = nl ? nl + 1 : NULL) {
        if ((nl = strchr(p, '\n')) != NULL) *nl = 0;
        int ln = db.nlines;
        char copy[8 * S], *f[8];
        db.lines[db.nlines++] = p;
        snprintf(copy, sizeof copy, "%s", p);
        int n = split(copy, f, 7);
        if (!strcmp(f[0], "pagesize") && n > 1) db.pagesize = atoi(f[1]);
        else if (!strcmp(f[0], "minlength") && n > 1) db.minlen = atoi(f[1]);
        else if (!strcmp(f[0], "domain") && n >= 6 && db.ndom < 8) {
            struct domain *d = &db.dom[db.ndom++];
            field(d->flat, f[1]); field(d->dns, f[2]); field(d->sid, f[3]); field(d->dc, f[4]); field(d->role, f[5]);
        } else if (!strcmp(f[0], "user") && n == 7 && db.nuser < 512) {
            struct user *u = &db.user[db.nuser++];
            u->dom = find_domain(f[1]); u->line = ln;
            field(u->name, f[2]); u->rid = strtoul(f[3], NULL, 0); u->flags = strtoul(f[4], NULL, 0);
            field(u->full, f[5]); field(u->pw, f[6]);
        } else if (!strcmp(f[0], "group") && n >= 5 && db.ngroup < 64) {
            struct group *g = &db.group[db.ngroup++];
            g->dom = find_domain(f[1]); field(g->name, f[2]); g->rid = strtoul(f[3], NULL, 0);
            snprintf(g->members, sizeof g->members, "%s", f[4]);
        } else if (!strcmp(f[0], "service") && n >= 4 && db.nsvc < 8) {
            struct service *s = &db.svc[db.nsvc++];
            s->line = ln; field(s->name, f[1]); s->state = atoi(f[2]); field(s->account, f[3]);
        }
    }
    return 1;
}

static void unlock(void)
{
    close(dbfd);
    dbfd = -1;
    free(db.text);
    db.text = NULL;
    pthread_mutex_unlock(&mutex);
}

/* Writes the file back: user and service lines from the records, every other line as it was. */
static void save(void)
{
    size_t cap = 0;
    for (int i = 0; i < db.nlines; i++) cap += strlen(db.lines[i]) + 8 * S;
    char *out = malloc(cap), *p = out;
    for (int i = 0; i < db.nlines; i++) {
        const char *raw = db.lines[i];
        for (int j = 0; j < db.nuser; j++)
            if (db.user[j].line == i) {
                struct user *u = &db.user[j];
                p += sprintf(p, "user\t%s\t%s\t%u\t0x%04x\t%s\t%s", db.dom[u->dom].flat, u->name, u->rid,
                             u->flags, u->full, u->pw);
                raw = NULL;
            }
        for (int j = 0; j < db.nsvc; j++)
            if (db.svc[j].line == i) {
                struct service *s = &db.svc[j];
                p += sprintf(p, "service\t%s\t%d\t%s", s->name, s->state, s->account);
                raw = NULL;
            }
        if (raw) p += sprintf(p, "%s", raw);
        *p++ = '\n';
    }
    if (ftruncate(dbfd, 0) == 0 && pwrite(dbfd, out, p - out, 0) < 0) perror("winstub");
    free(out);
}

/* ---- names, SIDs and strings ------------------------------------------------------------ */

/* The domain meant by a server name: NULL/empty is the machine domain, a controller name the
 * domain last looked up on this thread if it has that controller, else the first that has it. */
static int server_domain(const char *server)
{
    int first = -1;
    if (!server || !*server) return 0;
    while (*server == '\\') server++;
    for (int i = 0; i < db.ndom; i++) {
        const char *dc = db.dom[i].dc;
        while (*dc == '\\') dc++;
        if (!strcasecmp(dc, server) || !strcasecmp(db.dom[i].flat, server) || !strcasecmp(db.dom[i].dns, server)) {
            if (i == t_dom) return i;
            if (first < 0) first = i;
        }
    }
    return first;
}

static struct user *find_user(int dom, const char *name)
{
    for (int i = 0; i < db.nuser; i++)
        if ((dom < 0 || db.user[i].dom == dom) && !strcasecmp(db.user[i].name, name)) return &db.user[i];
    return NULL;
}

/* An account: "DOMAIN\\name", "name@dns" or "name" (in domain dom; with any set, then in any
 * domain). Returns a user index, or -(group index + 1), or INT32_MIN when nothing matches. */
static int find_account(const char *account, int dom, int any)
{
    char buf[S], *name = buf, *sep;
    field(buf, account);
    if ((sep = strchr(buf, '\\')) != NULL) { *sep = 0; name = sep + 1; dom = find_domain(buf); any = 0; }
    else if ((sep = strchr(buf, '@')) != NULL) { *sep = 0; dom = find_domain(sep + 1); any = 0; }
    if (dom < 0) return INT32_MIN;
    for (int pass = 0; pass <= any; pass++, dom = -1) {
        for (int i = 0; i < db.nuser; i++)
            if ((dom < 0 || db.user[i].dom == dom) && !strcasecmp(db.user[i].name, name)) return i;
        for (int i = 0; i < db.ngroup; i++)
            if ((dom < 0 || db.group[i].dom == dom) && !strcasecmp(db.group[i].name, name)) return -(i + 1);
    }
    return INT32_MIN;
}

/* String SID "S-1-5-21-..." to binary; returns its length, 0 if malformed. */
static int sid_parse(const char *s, unsigned char *out)
{
    char *end;
    int n = 0;
    if (!s || (s[0] != 'S' && s[0] != 's') || s[1] != '-') return 0;
    unsigned long rev = strtoul(s + 2, &end, 10);
    if (rev != 1 || *end != '-') return 0;
    unsigned long long auth = strtoull(end + 1, &end, 10);
    out[0] = 1;
    for (int i = 0; i < 6; i++) out[2 + i] = (unsigned char)(auth >> (8 * (5 - i)));
    while (*end == '-' && n < 15) {
        unsigned long sub = strtoul(end + 1, &end, 10);
        for (int i = 0; i < 4; i++) out[8 + 4 * n + i] = (unsigned char)(sub >> (8 * i));
        n++;
    }
    if (*end) return 0;
    out[1] = (unsigned char)n;
    return 8 + 4 * n;
}

static void sid_format(const unsigned char *sid, char *out)
{
    unsigned long long auth = 0;
    for (int i = 0; i < 6; i++) auth = (auth << 8) | sid[2 + i];
    out += sprintf(out, "S-%u-%llu", sid[0], auth);
    for (int n = 0; n < sid[1]; n++)
        out += sprintf(out, "-%u", sid[8 + 4 * n] | sid[9 + 4 * n] << 8 | sid[10 + 4 * n] << 16 | (unsigned)sid[11 + 4 * n] << 24);
}

static int sid_valid(const unsigned char *sid) { return sid && sid[0] == 1 && sid[1] <= 15; }

static void account_sid(int acc, char *out)
{
    if (acc >= 0) sprintf(out, "%s-%u", db.dom[db.user[acc].dom].sid, db.user[acc].rid);
    else sprintf(out, "%s-%u", db.dom[db.group[-acc - 1].dom].sid, db.group[-acc - 1].rid);
}

static void w2a(const wchar *w, char *out, size_t size)
{
    size_t n = 0;
    for (; w && *w && n + 4 < size; w++) {
        unsigned c = *w;
        if (c >= 0xd800 && c < 0xdc00 && w[1] >= 0xdc00 && w[1] < 0xe000) c = 0x10000 + ((c - 0xd800) << 10) + (*++w - 0xdc00);
        if (c < 0x80) out[n++] = c;
        else if (c < 0x800) { out[n++] = 0xc0 | c >> 6; out[n++] = 0x80 | (c & 0x3f); }
        else if (c < 0x10000) { out[n++] = 0xe0 | c >> 12; out[n++] = 0x80 | (c >> 6 & 0x3f); out[n++] = 0x80 | (c & 0x3f); }
        else { out[n++] = 0xf0 | c >> 18; out[n++] = 0x80 | (c >> 12 & 0x3f); out[n++] = 0x80 | (c >> 6 & 0x3f); out[n++] = 0x80 | (c & 0x3f); }
    }
    out[n] = 0;
}

/* Output buffers: one allocation holding the structs, then the strings they point at. */
static char *cursor;
static void *pack(size_t fixed, size_t strings) { char *p = calloc(1, fixed + strings + 16); cursor = p + ((fixed + 7) & ~7); return p; }
static char *put_a(const char *s) { char *p = cursor; strcpy(p, s); cursor += strlen(s) + 1; return p; }
static wchar *put_w(const char *s)
{
    cursor += (uintptr_t)cursor & 1;
    wchar *p = (wchar *)cursor, *q = p;
    const unsigned char *u = (const unsigned char *)s;
    while (*u) {
        unsigned c = *u++;
        if (c >= 0xf0) { c = (c & 7) << 18 | (u[0] & 0x3f) << 12 | (u[1] & 0x3f) << 6 | (u[2] & 0x3f); u += 3; }
        else if (c >= 0xe0) { c = (c & 0xf) << 12 | (u[0] & 0x3f) << 6 | (u[1] & 0x3f); u += 2; }
        else if (c >= 0xc0) { c = (c & 0x1f) << 6 | (u[0] & 0x3f); u += 1; }
        if (c >= 0x10000) { *q++ = 0xd800 + ((c - 0x10000) >> 10); c = 0xdc00 + (c & 0x3ff); }
        *q++ = c;
    }
    *q++ = 0;
    cursor = (char *)q;
    return p;
}
#define SZ(s) (2 * (strlen(s) + 2))

static void *new_handle(int svc) { struct handle *h = calloc(1, sizeof *h); h->magic = MAGIC; h->svc = svc; return h; }
static int close_handle(void *p)
{
    struct handle *h = p;
    if (!h || h->magic != MAGIC) return fail(ERROR_INVALID_HANDLE);
    h->magic = 0;
    free(h);
    return 1;
}

/* ---- kernel32 --------------------------------------------------------------------------- */

int GetLastError(void) { return t_err; }
int CloseHandle(void *h) { return close_handle(h); }

/* ---- netapi32 --------------------------------------------------------------------------- */

int NetApiBufferFree(void *p) { free(p); return 0; }
void DsRoleFreeMemory(void *p) { free(p); }

struct dsrole_basic { int role, flags; wchar *flat, *dns, *forest; unsigned char guid[16]; };
int DsRoleGetPrimaryDomainInformation(void *server, int level, void **buf)
{
    if (level != 1) return ERROR_INVALID_PARAMETER;
    if (!lock(0)) return ERROR_NO_SUCH_DOMAIN;
    struct domain *d = &db.dom[0];
    struct dsrole_basic *r = pack(sizeof *r, SZ(d->flat) + 2 * SZ(d->dns));
    r->role = 3; /* DsRole_RoleMemberServer */
    r->flat = put_w(d->flat); r->dns = put_w(d->dns); r->forest = put_w(d->dns);
    *buf = r;
    unlock();
    return 0;
}

struct dc_info { char *name, *address; unsigned address_type; unsigned char guid[16]; char *domain, *forest; unsigned flags; char *dc_site, *client_site; };
int DsGetDcName(void *computer, const char *domain, void *guid, void *site, int flags, void **info)
{
    if (!lock(0)) return ERROR_NO_SUCH_DOMAIN;
    int i = domain && *domain ? find_domain(domain) : 0;
    if (i < 0) { unlock(); return ERROR_NO_SUCH_DOMAIN; }
    struct domain *d = &db.dom[i];
    struct dc_info *r = pack(sizeof *r, 2 * strlen(d->dc) + strlen(d->dns) + strlen(db.dom[0].dns) + 64);
    r->name = put_a(d->dc); r->address = put_a(d->dc); r->address_type = 1;
    r->domain = put_a(d->dns); r->forest = put_a(db.dom[0].dns);
    r->dc_site = r->client_site = put_a("Default-First-Site-Name");
    *info = r;
    t_dom = i;
    unlock();
    return 0;
}

int NetGetDCName(const wchar *server, const wchar *domain, void **buf)
{
    char name[S];
    w2a(domain, name, S);
    if (!lock(0)) return NERR_DCNotFound;
    int i = *name ? find_domain(name) : 0;
    if (i < 0) { unlock(); return NERR_DCNotFound; }
    pack(0, SZ(db.dom[i].dc));
    *buf = put_w(db.dom[i].dc);
    t_dom = i;
    unlock();
    return 0;
}

struct ds_trust { wchar *netbios, *dns; unsigned flags, parent, type, attributes; void *sid; unsigned char guid[16]; };
unsigned DsEnumerateDomainTrusts(const wchar *server, unsigned flags, void **domains, unsigned *count)
{
    *domains = NULL;
    *count = 0;
    if (!lock(0)) return ERROR_NO_SUCH_DOMAIN;
    struct ds_trust *t = pack(db.ndom * sizeof *t, db.ndom * 6 * S);
    for (int i = 0; i < db.ndom; i++) {
        struct domain *d = &db.dom[i];
        /* The machine domain is primary, in the forest and its root; the others trust both ways. */
        unsigned f = i == 0 ? 0x1 | 0x4 | 0x8 | 0x10 : 0x2 | 0x20;
        if (!(f & flags)) continue;
        struct ds_trust *e = &t[(*count)++];
        e->flags = f; e->type = 2; e->netbios = put_w(d->flat); e->dns = put_w(d->dns);
        cursor += (8 - (uintptr_t)cursor % 8) % 8;
        e->sid = cursor; cursor += sid_parse(d->sid, (unsigned char *)cursor);
    }
    *domains = t;
    unlock();
    return 0;
}

struct display_user { wchar *name, *comment; int flags; wchar *full; int rid, next; };
int NetQueryDisplayInformation(const wchar *server, int level, int index, int requested, unsigned maxlen,
                               int *returned, void **buf)
{
    char srv[S];
    int users[512], n = 0, count;
    w2a(server, srv, S);
    *returned = 0;
    *buf = NULL;
    if (level != 1) return ERROR_INVALID_LEVEL;
    if (!lock(0)) return ERROR_BAD_NETPATH;
    int dom = server_domain(srv);
    if (dom < 0) { unlock(); return ERROR_BAD_NETPATH; }
    for (int i = 0; i < db.nuser; i++) if (db.user[i].dom == dom) users[n++] = i;
    if (index < 0 || index > n) index = n;
    /* A page holds at most "pagesize" entries, as Windows may return fewer than requested. */
    count = n - index;
    if (count > requested) count = requested;
    if (count > db.pagesize) count = db.pagesize;
    struct display_user *r = pack(count * sizeof *r, count * 6 * S);
    for (int i = 0; i < count; i++) {
        struct user *u = &db.user[users[index + i]];
        r[i].name = put_w(u->name); r[i].comment = put_w(""); r[i].flags = u->flags; r[i].full = put_w(u->full);
        r[i].rid = u->rid; r[i].next = index + i + 1;
    }
    *returned = count;
    *buf = r;
    unlock();
    return index + count < n ? ERROR_MORE_DATA : 0;
}

struct user_info_20 { wchar *name, *full, *comment; unsigned flags, rid; };
int NetUserGetInfo(const wchar *server, const wchar *name, int level, void **buf)
{
    char srv[S], user[S];
    w2a(server, srv, S);
    w2a(name, user, S);
    if (level != 20) return ERROR_INVALID_LEVEL;
    if (!lock(0)) return ERROR_BAD_NETPATH;
    struct user *u = find_user(server_domain(srv), user);
    if (!u) u = find_user(-1, user);
    if (!u) { unlock(); return NERR_UserNotFound; }
    struct user_info_20 *r = pack(sizeof *r, SZ(u->name) + SZ(u->full) + 8);
    r->name = put_w(u->name); r->full = put_w(u->full); r->comment = put_w(""); r->flags = u->flags; r->rid = u->rid;
    *buf = r;
    unlock();
    return 0;
}

/* Level 1003 { wchar *password } sets the password under the minimum length; level 1008
 * { DWORD flags } sets the flags (clearing UF_LOCKOUT unlocks). */
int NetUserSetInfo(const wchar *server, const wchar *name, int level, void *buf, unsigned *parm_err)
{
    char srv[S], user[S], pw[4 * S];
    int rc = 0;
    w2a(server, srv, S);
    w2a(name, user, S);
    if (level != 1003 && level != 1008) return ERROR_INVALID_LEVEL;
    if (!buf) return ERROR_INVALID_PARAMETER;
    if (!lock(1)) return ERROR_BAD_NETPATH;
    struct user *u = find_user(server_domain(srv), user);
    if (!u) u = find_user(-1, user);
    if (!u) rc = NERR_UserNotFound;
    else if (level == 1003) {
        const wchar *w = *(wchar **)buf;
        int len = 0;
        while (w && w[len]) len++;
        w2a(w, pw, sizeof pw);
        if (len < db.minlen || strlen(pw) >= S || strchr(pw, '\n')) rc = NERR_PasswordTooShort;
        else { field(u->pw, pw); save(); }
    } else {
        u->flags = *(unsigned *)buf;
        save();
    }
    unlock();
    return rc;
}

/* ---- advapi32: accounts and SIDs -------------------------------------------------------- */

int ConvertStringSidToSid(const char *str, void **sid)
{
    unsigned char b[68];
    int n = sid_parse(str, b);
    if (!n) return fail(ERROR_INVALID_SID);
    *sid = malloc(n);
    memcpy(*sid, b, n);
    return 1;
}

int ConvertSidToStringSid(const unsigned char *sid, char **str)
{
    if (!sid_valid(sid)) return fail(ERROR_INVALID_SID);
    *str = malloc(200);
    sid_format(sid, *str);
    return 1;
}

int CreateWellKnownSid(int type, const unsigned char *domain_sid, unsigned char *sid, unsigned *size)
{
    if (type != 22) return fail(ERROR_INVALID_PARAMETER); /* WinLocalSystemSid: S-1-5-18 */
    if (*size < 12) { *size = 12; return fail(ERROR_INSUFFICIENT_BUFFER); }
    *size = sid_parse("S-1-5-18", sid);
    return 1;
}

int LookupAccountName(const char *system, const char *account, unsigned char *sid, unsigned *sid_size,
                      char *domain, unsigned *domain_size, int *use)
{
    unsigned char b[68];
    char s[S];
    if (!lock(0)) return fail(ERROR_NONE_MAPPED);
    int acc = find_account(account, 0, 1);
    if (acc == INT32_MIN) { unlock(); return fail(ERROR_NONE_MAPPED); }
    account_sid(acc, s);
    const char *flat = db.dom[acc >= 0 ? db.user[acc].dom : db.group[-acc - 1].dom].flat;
    unsigned n = sid_parse(s, b);
    unlock();
    if (*sid_size < n || *domain_size <= strlen(flat)) {
        *sid_size = n;
        *domain_size = strlen(flat) + 1;
        return fail(ERROR_INSUFFICIENT_BUFFER);
    }
    memcpy(sid, b, n);
    *sid_size = n;
    strcpy(domain, flat);
    *domain_size = strlen(flat);
    *use = acc >= 0 ? 1 : 2; /* SidTypeUser, SidTypeGroup */
    return 1;
}

int LookupAccountSid(const char *system, const unsigned char *sid, char *name, unsigned *name_size,
                     char *domain, unsigned *domain_size, int *use)
{
    char s[S], a[S];
    int found = INT32_MIN;
    if (!sid_valid(sid)) return fail(ERROR_INVALID_SID);
    sid_format(sid, s);
    if (!lock(0)) return fail(ERROR_NONE_MAPPED);
    for (int i = 0; i < db.nuser && found == INT32_MIN; i++) { account_sid(i, a); if (!strcmp(a, s)) found = i; }
    for (int i = 0; i < db.ngroup && found == INT32_MIN; i++) { account_sid(-(i + 1), a); if (!strcmp(a, s)) found = -(i + 1); }
    if (found == INT32_MIN) { unlock(); return fail(ERROR_NONE_MAPPED); }
    const char *nm = found >= 0 ? db.user[found].name : db.group[-found - 1].name;
    const char *flat = db.dom[found >= 0 ? db.user[found].dom : db.group[-found - 1].dom].flat;
    field(s, nm);
    field(a, flat);
    unlock();
    if (*name_size <= strlen(s) || *domain_size <= strlen(a)) {
        *name_size = strlen(s) + 1;
        *domain_size = strlen(a) + 1;
        return fail(ERROR_INSUFFICIENT_BUFFER);
    }
    strcpy(name, s);
    strcpy(domain, a);
    *name_size = strlen(s);
    *domain_size = strlen(a);
    *use = found >= 0 ? 1 : 2;
    return 1;
}

int LogonUser(const char *user, const char *domain, const char *password, int type, int provider, void **token)
{
    if (!lock(0)) return fail(ERROR_LOGON_FAILURE);
    int dom = domain && *domain && strcmp(domain, ".") ? find_domain(domain) : 0;
    int acc = dom < 0 ? INT32_MIN : find_account(user, dom, 0);
    int rc = acc < 0 || strcmp(db.user[acc].pw, password ? password : "") ? ERROR_LOGON_FAILURE
           : db.user[acc].flags & UF_LOCKOUT ? ERROR_ACCOUNT_LOCKED_OUT : 0;
    unlock();
    if (rc) return fail(rc);
    *token = new_handle(-1);
    return 1;
}

int DuplicateToken(void *token, int level, void **dup)
{
    struct handle *h = token;
    if (!h || h->magic != MAGIC) return fail(ERROR_INVALID_HANDLE);
    *dup = new_handle(-1);
    return 1;
}

int ImpersonateLoggedOnUser(void *token) { struct handle *h = token; return h && h->magic == MAGIC ? 1 : fail(ERROR_INVALID_HANDLE); }
int RevertToSelf(void) { return 1; }

int LsaOpenPolicy(void *system, void *attributes, int access, void **policy) { *policy = new_handle(-1); return 0; }
int LsaClose(void *policy) { return close_handle(policy) ? 0 : (int)0xC0000008; /* STATUS_INVALID_HANDLE */ }
int LsaAddAccountRights(void *policy, const unsigned char *sid, void *rights, int count)
{
    return sid_valid(sid) && count > 0 ? 0 : (int)0xC000000D; /* STATUS_INVALID_PARAMETER */
}

/* ---- advapi32: the service control manager ---------------------------------------------- */

struct service_status { int type, state, controls, exit_code, specific, checkpoint, wait_hint, pid, flags; };
struct service_config { int type, start, error; char *path, *group; int tag; char *dependencies, *start_name, *display; };

void *OpenSCManager(const char *machine, const char *database, unsigned access) { return new_handle(-1); }
int CloseServiceHandle(void *h) { return close_handle(h); }

void *OpenService(void *scm, const char *name, unsigned access)
{
    struct handle *h = scm;
    if (!h || h->magic != MAGIC) { fail(ERROR_INVALID_HANDLE); return NULL; }
    if (!lock(0)) { fail(ERROR_SERVICE_DOES_NOT_EXIST); return NULL; }
    for (int i = 0; i < db.nsvc; i++)
        if (name && !strcasecmp(db.svc[i].name, name)) { unlock(); return new_handle(i); }
    unlock();
    fail(ERROR_SERVICE_DOES_NOT_EXIST);
    return NULL;
}

/* Locks the data (exclusive when changing) and finds the handle's service. */
static struct service *service(void *handle, int exclusive)
{
    struct handle *h = handle;
    if (!h || h->magic != MAGIC || h->svc < 0) { fail(ERROR_INVALID_HANDLE); return NULL; }
    if (!lock(exclusive)) { fail(ERROR_SERVICE_DOES_NOT_EXIST); return NULL; }
    if (h->svc < db.nsvc) return &db.svc[h->svc];
    unlock();
    fail(ERROR_SERVICE_DOES_NOT_EXIST);
    return NULL;
}

static void status_of(struct service *s, struct service_status *st)
{
    memset(st, 0, sizeof *st);
    st->type = 0x10; /* SERVICE_WIN32_OWN_PROCESS */
    st->state = s->state;
    st->controls = s->state == 4 ? 1 : 0; /* SERVICE_ACCEPT_STOP while running */
    st->pid = s->state == 4 ? 4000 : 0;
}

int QueryServiceStatusEx(void *svc, int level, struct service_status *st, int size, int *needed)
{
    *needed = sizeof *st;
    if (level != 0) return fail(ERROR_INVALID_LEVEL);
    if (size < (int)sizeof *st) return fail(ERROR_INSUFFICIENT_BUFFER);
    struct service *s = service(svc, 0);
    if (!s) return 0;
    status_of(s, st);
    unlock();
    return 1;
}

int QueryServiceConfig(void *svc, struct service_config *cfg, int size, int *needed)
{
    struct service *s = service(svc, 0);
    if (!s) return 0;
    *needed = sizeof *cfg + strlen(s->account) + strlen(s->name) + 2;
    if (size < *needed || !cfg) { unlock(); return fail(ERROR_INSUFFICIENT_BUFFER); }
    memset(cfg, 0, sizeof *cfg);
    cfg->type = 0x10; cfg->start = 2; cfg->error = 1; /* own process, auto start, normal */
    /* The strings follow the structure in the caller's buffer, as Windows places them. */
    cursor = (char *)(cfg + 1);
    cfg->start_name = put_a(s->account);
    cfg->display = put_a(s->name);
    unlock();
    return 1;
}

int ControlService(void *svc, int control, struct service_status *st)
{
    int rc = 0;
    struct service *s = service(svc, 1);
    if (!s) return 0;
    if (control == 1 && s->state != 4) rc = ERROR_SERVICE_NOT_ACTIVE;
    else if (control == 1) { s->state = 1; save(); }
    else if (control != 4) rc = ERROR_INVALID_SERVICE_CONTROL;
    status_of(s, st);
    unlock();
    return rc ? fail(rc) : 1;
}

int StartService(void *svc, int argc, const char *argv)
{
    int rc = 0;
    struct service *s = service(svc, 1);
    if (!s) return 0;
    if (s->state == 4) rc = ERROR_SERVICE_ALREADY_RUNNING;
    else { s->state = 4; save(); }
    unlock();
    return rc ? fail(rc) : 1;
}

/* Only the logon account is kept; it must be a user of the domain or LocalSystem. */
int ChangeServiceConfig(void *svc, int type, int start, int error, const char *path, const char *group,
                        void *tag, const char *dependencies, const char *start_name, const char *password,
                        const char *display)
{
    int rc = 0;
    struct service *s = service(svc, 1);
    if (!s) return 0;
    if (start_name) {
        if (strcasecmp(start_name, "LocalSystem") && find_account(start_name, 0, 1) < 0) rc = ERROR_INVALID_SERVICE_ACCOUNT;
        else { field(s->account, start_name); save(); }
    }
    unlock();
    return rc ? fail(rc) : 1;
}

/* ---- ntdsapi ---------------------------------------------------------------------------- */

int DsBind(const wchar *dc, const wchar *dns, void **hds) { *hds = new_handle(-1); return 0; }
int DsUnBind(void *hds) { return close_handle(hds) ? 0 : ERROR_INVALID_HANDLE; }
void DsFreeNameResult(void *result) { free(result); }

/* DS_USER_PRINCIPAL_NAME (8) to DS_NT4_ACCOUNT_NAME (2); anything else is not found. */
struct name_item { unsigned status; char *domain, *name; };
struct name_result { unsigned count; struct name_item *items; };
int DsCrackNames(void *hds, int flags, int offered, int desired, int count, const char **names, void **result)
{
    struct handle *h = hds;
    if (!h || h->magic != MAGIC) return ERROR_INVALID_HANDLE;
    if (!lock(0)) return ERROR_NO_SUCH_DOMAIN;
    struct name_result *r = pack(sizeof *r + count * sizeof(struct name_item), count * 4 * S);
    r->count = count;
    r->items = (struct name_item *)(r + 1);
    for (int i = 0; i < count; i++) {
        const char *at = names[i] ? strchr(names[i], '@') : NULL;
        int acc = at && offered == 8 && desired == 2 ? find_account(names[i], 0, 0) : INT32_MIN;
        r->items[i].status = 2; /* DS_NAME_ERROR_NOT_FOUND */
        if (acc >= 0) {
            char nt[2 * S];
            struct domain *d = &db.dom[db.user[acc].dom];
            snprintf(nt, sizeof nt, "%s\\%s", d->flat, db.user[acc].name);
            r->items[i].status = 0;
            r->items[i].domain = put_a(d->dns);
            r->items[i].name = put_a(nt);
        }
    }
    *result = r;
    unlock();
    return 0;
}
