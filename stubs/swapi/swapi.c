/*
 * Stand-in for the storage node's native client library "swapi", for running this project on a
 * machine without that node. It is not the vendor's library: it keeps one in-memory node for each
 * host that is connected to, for the life of the process, and does on this machine's file system
 * what the client asks of the node (image files, tape files, folders). Records are laid out field
 * by field as swapi.cs marshals them; all that is handed out is allocated with malloc.
 * The node has no licence and accepts none.
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <ifaddrs.h>
#include <net/if.h>
#include <netinet/in.h>
#include <arpa/inet.h>
#include <linux/if_packet.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdbool.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/statvfs.h>
#include <sys/sysinfo.h>
#include <sys/time.h>
#include <sys/utsname.h>
#include <time.h>
#include <unistd.h>

#define API __attribute__((visibility("default")))
#define MAXN 16
#define MAXD 128
#define MAXT 128
#define MAXR 128
#define MAXP 3
#define MAXC 8
#define MAXTAPE 256
#define STR 512

/* ---- records as swapi.cs marshals them ---- */
typedef struct { uint32_t qty; void *ptr; } Arr;

#define DEVICE_FIELDS \
	char *name, *id; int type, busType; char *serialId, *eui64Id, *naa64Id, *header; bool mounted; \
	char *targetName, *targetId, *parent, *storage; int state; bool reservation; \
	int numaNode, adapter, bus, scsiLun;

typedef struct { DEVICE_FIELDS } RDevice;
typedef struct {
	DEVICE_FIELDS
	char *file; bool buffering, async, readOnly; int imgState; uint32_t sizeLow, sizeHigh;
	int logicalSector, physicalSector, cacheMode; uint64_t cacheSize; uint32_t cacheExp, cacheUsage, cacheHits;
	int cacheMode2; uint64_t cacheSize2; uint32_t cacheUsage2, cacheHits2;
} RImg;
typedef struct {
	DEVICE_FIELDS
	char *haSerialId; int syncStatus; uint32_t syncPercent; int syncType; uint32_t syncTimeElaps, syncTimeEstim, priority;
	bool removedFromPartners, storageExtend, storageSnapshot, storageReady, storageReadonly, SMISHidden, autosync, waitingAutosync;
	uint32_t autosyncPriority; int maintenanceMode; uint32_t syncTrafficShare; int aluaGroupState; bool tracker, trackerFrozen;
	char *trackerStorage; uint64_t trackerMountTime; char *trackerMountSnapshot; int trackerStatus; uint32_t trackerPending;
	uint64_t trackerReplicated, trackerReplicating, trackerScheduled; int nodeType; uint32_t sizeLow, sizeHigh;
	int logicalSector, physicalSector, cacheMode; uint64_t cacheSize; uint32_t cacheExp, partnersCount; int failoverType;
	char *pathDirSyncJournal; int typeSyncStrategy;
} RHa;
typedef struct { char *location, *barcode, *type, *used, *size; bool deduplication; char *dedupRatio; bool writeProtected; char *path; } RTape;
typedef struct { char *barcode, *size, *type, *used, *path; int state; } RShelfTape;
typedef struct {
	DEVICE_FIELDS
	int driveType, slotstrans, slotsdrive, slotsimpexp, slotsstorage, slotsavailable; Arr offlineshelf, tapesinfo;
	int tapesfree, tapesincloud, cloudreplicatorready; bool createTapeOnExport;
	char *awskey, *awsregion, *awssecretkey, *awsbucket, *serviceurl; bool awsready;
	int replicationtarget, timestart, timeglassier, timearchieve, timedelete; char *tapespath;
} RVtl;
typedef struct { char *name, *id, *alias; bool clustered; int numaNode; Arr devices; char *luns; int targetLun;
	char *targetLunId, *eui64Id, *naa64Id, *deviceId, *deviceLun, *lunNumaNode; } RTarget;
typedef struct { char *descr, *version, *build, *type, *platform; } RBanner;
typedef struct { char *arch; uint16_t cpuCount, osVersionMaj, osVersionMin; uint32_t build; char *servicePack;
	uint64_t ramTotal, ramAvailMB, time; } RSysInfo;
typedef struct { char *ip, *mask; uint16_t port; uint64_t speed; char *mac; } RNetItf;
typedef struct { char *path; int logicalSector, physicalSector; uint32_t sectorAlign; bool ssd, thinProvisioned; } RVolProps;
typedef struct { char *name, *date, *time; } RDirItem;
typedef struct { char *id, *name; Arr sources, destinations; int action; Arr targets; } RAcl;
typedef struct { char *id, *target, *nameLocal, *secretLocal, *namePeer, *secretPeer; } RChap;
typedef struct { int16_t b1, b2, b3, b4; uint16_t port; bool valid; } RChanInfo;
typedef struct {
	char *target; uint32_t priority; int type; char *storageType; Arr syncChannels, hbChannels;
	bool syncConnection, hbConnection, syncChannel, hbChannel; int syncStatus; uint32_t syncPercent; int syncType;
	uint32_t syncTimeElaps, syncTimeEstim; bool trackerFrozen; char *trackerStorage; uint64_t trackerMountTime;
	char *trackerMountSnapshot; int authType; char *chapLogin, *chapPassword, *mutualChapName, *mutualChapSecret;
	int typeSyncJournal; char *pathSyncJournal, *pathDirSyncJournalRemote;
} RPartner;
typedef struct { char *iqn, *channels; } ChannelsHaPartner;
typedef struct { char *addr, *user, *password, *name, *storage, *location, *target; int type; char *channels, *pathDirSyncJournal; } HaPartnerParams;
typedef struct { int typeJournal, typeStrategy; char *pathDir; } HaSettingsSyncJournal;

typedef void (*LoggerProc)(int64_t time_ms, const char *source, int level, const char *message);
typedef int (*ProgressProc)(uint32_t progress, const char *description);

/* ---- the node's own state ---- */
enum { T_IMG = 0, T_HA = 4, T_VTL = 5 };
enum { SYNCED = 1, NOT_SYNCED = 3 };

typedef struct { char ip[64]; uint16_t port; int type; } Chan; /* type: 0 sync, 1 heartbeat */
typedef struct {
	char target[STR]; int type; uint32_t priority; int nch; Chan ch[MAXC];
	int syncStatus; uint32_t syncPercent; int syncType; int authType;
	char chapLogin[STR], chapPassword[STR], mutualName[STR], mutualSecret[STR]; int typeJournal; char journal[STR];
} Partner;
typedef struct { char barcode[64]; int type; char path[STR]; bool wp; int slot; uint64_t maxMb; } Tape; /* slot -1: shelf */
typedef struct {
	char name[STR], id[32], serial[64], file[STR], target[STR], storage[STR];
	int type, sector, cacheMode; uint64_t cacheSize, size;
	/* HA */
	int nodeType, failover, syncStrategy, typeJournal, maint, syncType; uint32_t share; char journalDir[STR];
	int npart; Partner part[MAXP]; uint64_t cmds[8]; int ncmd;
	/* VTL */
	int pattern; char tapesDir[STR]; int ntape; Tape tape[MAXTAPE]; int nextBarcode;
} Dev;
typedef struct { char name[STR], id[32], alias[STR]; int nsess; char sess[4][STR]; } Target;
typedef struct { char id[32], name[STR]; char **src, **dst, **tgt; int nsrc, ndst, ntgt; int action; } Acl;
typedef struct { char id[32], target[STR], nameLocal[STR], secretLocal[STR], namePeer[STR], secretPeer[STR]; } Chap;
typedef struct {
	char host[256], pool[STR];
	int ndev; Dev *dev[MAXD]; int ntgt; Target *tgt[MAXT];
	int nacl[2]; Acl *acl[2][MAXR]; bool policy[2]; int nchap; Chap *chap[MAXR]; unsigned counter;
} Node;
typedef struct { Node *node; } Conn;

typedef struct { const char *name; int drives, storage, impexp, trans, gen; } Pattern;
static const Pattern patterns[] = {
	{ "IBM_TS03584_LTO7", 4, 40, 4, 1, 7 },
	{ "HP_MSL8096_LTO8", 4, 96, 8, 1, 8 },
};
#define NPAT ((int)(sizeof patterns / sizeof patterns[0]))

static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static Node *nodes[MAXN]; static int nnodes;
static Conn *conns[256];
static LoggerProc logger; static int loggerLevel;
static __thread char lastErr[1024]; static __thread int lastCode;

/* ---- helpers ---- */
static char *S(const char *s) { return strdup(s ? s : ""); }
static char *F(const char *fmt, ...) { char *r; va_list a; va_start(a, fmt); if (vasprintf(&r, fmt, a) < 0) r = NULL; va_end(a); return r; }
static void cp(char *dst, const char *src) { snprintf(dst, STR, "%s", src ? src : ""); }
static bool empty(const char *s) { return !s || !*s; }
static void *out(const void *rec, size_t n) { void *p = malloc(n); memcpy(p, rec, n); return p; }
static Arr arr(void *items, int n) { Arr a = { (uint32_t)n, n ? items : NULL }; if (!n) free(items); return a; }
static Arr strs(char **v, int n) { char **a = malloc(sizeof(char *) * (n ? n : 1)); for (int i = 0; i < n; i++) a[i] = S(v[i]); return arr(a, n); }

static void logmsg(int level, const char *fmt, ...)
{
	if (!logger || level > loggerLevel) return;
	char msg[1024]; va_list a; va_start(a, fmt); vsnprintf(msg, sizeof msg, fmt, a); va_end(a);
	struct timeval tv; gettimeofday(&tv, NULL);
	logger((int64_t)tv.tv_sec * 1000 + tv.tv_usec / 1000, "swapi-stub", level, msg);
}

static int fail(const char *fmt, ...)
{
	va_list a; va_start(a, fmt); vsnprintf(lastErr, sizeof lastErr, fmt, a); va_end(a);
	lastCode = 1;
	logmsg(1, "%s", lastErr);
	pthread_mutex_unlock(&mu);
	return 1;
}
static int ok(void) { lastCode = 0; pthread_mutex_unlock(&mu); return 0; }

static Node *enter(void *h, const char *fn)
{
	pthread_mutex_lock(&mu);
	for (int i = 0; i < 256; i++)
		if (conns[i] && conns[i] == h) { logmsg(4, "%s [%s]", fn, conns[i]->node->host); return conns[i]->node; }
	return NULL;
}
#define ENTER Node *n = enter(h, __func__); if (!n) return fail("Invalid handle")

/* Windows-form paths ("X:\a\b") live under <root>/x/a/b; other paths are used as they are. */
static void mapp(const char *p, char *o)
{
	if (p && isalpha((unsigned char)p[0]) && p[1] == ':') {
		const char *root = getenv("SWAPI_STUB_ROOT"); char def[STR];
		if (empty(root)) { const char *t = getenv("TMPDIR"); snprintf(def, STR, "%s/swapi-stub", empty(t) ? "/tmp" : t); root = def; }
		snprintf(o, STR, "%s/%c%s", root, tolower((unsigned char)p[0]), p + 2);
	} else cp(o, p);
	for (char *c = o; *c; c++) if (*c == '\\') *c = '/';
	size_t l = strlen(o); while (l > 1 && o[l - 1] == '/') o[--l] = 0;
}
static void joinp(char *o, const char *dir, const char *name)
{
	bool win = strchr(dir, '\\') || (dir[0] && dir[1] == ':');
	size_t l = strlen(dir);
	snprintf(o, STR, "%s%s%s", dir, (l && (dir[l - 1] == '\\' || dir[l - 1] == '/')) ? "" : (win ? "\\" : "/"), name);
}
static int mkdirs(const char *winPath)
{
	char p[STR]; mapp(winPath, p);
	for (char *c = p + 1; *c; c++) if (*c == '/') { *c = 0; mkdir(p, 0755); *c = '/'; }
	return mkdir(p, 0755) == 0 || errno == EEXIST ? 0 : -1;
}
static void rmtree(const char *local)
{
	DIR *d = opendir(local); struct dirent *e; char p[STR * 2];
	if (d) {
		while ((e = readdir(d))) {
			if (!strcmp(e->d_name, ".") || !strcmp(e->d_name, "..")) continue;
			snprintf(p, sizeof p, "%s/%s", local, e->d_name); rmtree(p);
		}
		closedir(d); rmdir(local);
	} else unlink(local);
}

static Dev *dev(Node *n, const char *name)
{
	for (int i = 0; i < n->ndev; i++)
		if (name && (!strcmp(n->dev[i]->name, name) || !strcmp(n->dev[i]->id, name))) return n->dev[i];
	return NULL;
}
static Target *tgt(Node *n, const char *name)
{
	for (int i = 0; i < n->ntgt; i++)
		if (name && (!strcmp(n->tgt[i]->name, name) || !strcmp(n->tgt[i]->alias, name))) return n->tgt[i];
	return NULL;
}
static Partner *partner(Dev *d, const char *target)
{
	for (int i = 0; d && i < d->npart; i++) if (target && !strcmp(d->part[i].target, target)) return &d->part[i];
	return NULL;
}
static Tape *tape(Dev *d, const char *barcode, int slot)
{
	for (int i = 0; i < d->ntape; i++)
		if (empty(barcode) ? (slot >= 0 && d->tape[i].slot == slot) : !strcmp(d->tape[i].barcode, barcode)) return &d->tape[i];
	return NULL;
}
static int freeSlot(Dev *d)
{
	const Pattern *p = &patterns[d->pattern];
	for (int s = p->drives; s < p->drives + p->storage; s++) if (!tape(d, NULL, s)) return s;
	return -1;
}
static int freeSlots(Dev *d)
{
	const Pattern *p = &patterns[d->pattern]; int k = 0;
	for (int s = p->drives; s < p->drives + p->storage; s++) if (!tape(d, NULL, s)) k++;
	return k;
}
static void dropDev(Node *n, Dev *d)
{
	for (int i = 0; i < n->ndev; i++)
		if (n->dev[i] == d) { memmove(&n->dev[i], &n->dev[i + 1], sizeof(Dev *) * (n->ndev - i - 1)); n->ndev--; break; }
	free(d);
}
static Dev *newDev(Node *n, int type, const char *name, const char *prefix)
{
	if (n->ndev >= MAXD) return NULL;
	Dev *d = calloc(1, sizeof *d);
	unsigned k = ++n->counter;
	d->type = type;
	if (empty(name)) snprintf(d->name, STR, "%s%u", prefix, k); else cp(d->name, name);
	snprintf(d->id, sizeof d->id, "0x%016X", k);
	snprintf(d->serial, sizeof d->serial, "%08x%08x", (unsigned)time(NULL), k);
	n->dev[n->ndev++] = d;
	return d;
}

/* ---- device records ---- */
static void fillDevice(Node *n, Dev *d, RDevice *r)
{
	Target *t = empty(d->target) ? NULL : tgt(n, d->target);
	r->name = S(d->name); r->id = S(d->id); r->type = d->type; r->busType = 9; r->serialId = S(d->serial);
	r->eui64Id = S(""); r->naa64Id = S(""); r->header = S(""); r->mounted = true;
	r->targetName = S(t ? t->name : ""); r->targetId = S(t ? t->id : ""); r->parent = S(""); r->storage = S(d->storage);
	r->state = 0; r->scsiLun = 0;
}
static char *tapeSize(Tape *t) { return F("%llu MB", (unsigned long long)t->maxMb); }
static char *tapeType(Tape *t) { return F("LTO%d", t->type); }
static void *deviceRecord(Node *n, Dev *d)
{
	if (d->type == T_IMG) {
		RImg r = { 0 }; fillDevice(n, d, (RDevice *)&r);
		r.file = S(d->file); r.imgState = 1; r.sizeLow = (uint32_t)d->size; r.sizeHigh = (uint32_t)(d->size >> 32);
		r.logicalSector = r.physicalSector = d->sector; r.cacheMode = d->cacheMode; r.cacheSize = d->cacheSize;
		return out(&r, sizeof r);
	}
	if (d->type == T_HA) {
		RHa r = { 0 }; fillDevice(n, d, (RDevice *)&r);
		Dev *img = dev(n, d->storage); bool synced = true;
		for (int i = 0; i < d->npart; i++) if (d->part[i].type != 8 && d->part[i].syncStatus != SYNCED) synced = false;
		r.haSerialId = S(d->serial); r.syncStatus = synced ? SYNCED : NOT_SYNCED; r.syncPercent = synced ? 100 : 0;
		r.syncType = d->syncType; r.priority = 1; r.storageReady = true; r.autosync = true; r.maintenanceMode = d->maint;
		r.syncTrafficShare = d->share; r.trackerStorage = S(""); r.trackerMountSnapshot = S(""); r.trackerStatus = -1;
		r.nodeType = d->nodeType; r.sizeLow = (uint32_t)(img ? img->size : d->size); r.sizeHigh = (uint32_t)((img ? img->size : d->size) >> 32);
		r.logicalSector = r.physicalSector = d->sector; r.cacheMode = d->cacheMode; r.cacheSize = d->cacheSize;
		r.partnersCount = d->npart; r.failoverType = d->failover; r.pathDirSyncJournal = S(d->journalDir);
		r.typeSyncStrategy = d->syncStrategy;
		return out(&r, sizeof r);
	}
	RVtl r = { 0 }; fillDevice(n, d, (RDevice *)&r);
	const Pattern *p = &patterns[d->pattern];
	int nshelf = 0, nslot = 0;
	RShelfTape *shelf = calloc(d->ntape + 1, sizeof *shelf); RTape *slots = calloc(d->ntape + 1, sizeof *slots);
	for (int i = 0; i < d->ntape; i++) {
		Tape *t = &d->tape[i];
		if (t->slot < 0) {
			RShelfTape *s = &shelf[nshelf++];
			s->barcode = S(t->barcode); s->size = tapeSize(t); s->type = tapeType(t); s->used = S("0 MB"); s->path = S(t->path);
			s->state = t->wp ? 0x02000000 : 0;
		} else {
			RTape *s = &slots[nslot++];
			s->location = t->slot < p->drives ? F("Drive %d", t->slot + 1) : F("Slot %d", t->slot - p->drives + 1);
			s->barcode = S(t->barcode); s->type = tapeType(t); s->used = S("0 MB"); s->size = tapeSize(t);
			s->dedupRatio = S("1.0"); s->writeProtected = t->wp; s->path = S(t->path);
		}
	}
	r.driveType = p->gen; r.slotstrans = p->trans; r.slotsdrive = p->drives; r.slotsimpexp = p->impexp;
	r.slotsstorage = p->storage; r.slotsavailable = r.tapesfree = freeSlots(d);
	r.offlineshelf = arr(shelf, nshelf); r.tapesinfo = arr(slots, nslot);
	r.awskey = S(""); r.awsregion = S(""); r.awssecretkey = S(""); r.awsbucket = S(""); r.serviceurl = S("");
	r.replicationtarget = -1; r.tapespath = S(d->tapesDir);
	return out(&r, sizeof r);
}

/* ---- connection ---- */
API int SwGetLastErrorCode(void) { return lastCode; }
API char *SwGetLastErrorMessage(void) { return S(lastErr); }

API int SwSetLogger(int level, LoggerProc callback)
{
	pthread_mutex_lock(&mu);
	logger = callback; loggerLevel = level;
	logmsg(3, "SwSetLogger: level %d", level);
	return ok();
}

API int SwConnect(const char *addr, const char *login, const char *password, uint32_t ts, uint32_t tr, void **handle)
{
	(void)ts; (void)tr;
	pthread_mutex_lock(&mu);
	*handle = NULL;
	if (empty(addr)) return fail("No address given");
	if (!login || !password || strcmp(login, "root") || strcmp(password, "miverel"))
		return fail("Command rejected by the server: wrong login or password for '%s'", addr);
	char host[256]; snprintf(host, sizeof host, "%s", addr);
	char *c = strchr(host, ':'); if (c) *c = 0;
	Node *n = NULL;
	for (int i = 0; i < nnodes; i++) if (!strcmp(nodes[i]->host, host)) n = nodes[i];
	if (!n) {
		if (nnodes >= MAXN) return fail("Too many nodes");
		n = calloc(1, sizeof *n); cp(n->host, host); cp(n->pool, "C:\\StoragePool");
		n->policy[0] = n->policy[1] = true; nodes[nnodes++] = n;
	}
	for (int i = 0; i < 256; i++)
		if (!conns[i]) {
			conns[i] = calloc(1, sizeof(Conn)); conns[i]->node = n; *handle = conns[i];
			logmsg(4, "SwConnect [%s]", host);
			return ok();
		}
	return fail("Too many connections");
}

API int SwCloseHandle(void *h)
{
	pthread_mutex_lock(&mu);
	for (int i = 0; h && i < 256; i++)
		if (conns[i] == h) { free(conns[i]); conns[i] = NULL; return ok(); }
	return fail("Invalid handle");
}

/* ---- node facts ---- */
API int SwGetHostName(void *h, char **name)
{
	ENTER;
	char b[256] = ""; gethostname(b, sizeof b - 1); *name = S(b);
	return ok();
}

API int SwGetVersionInfo(void *h, RBanner **info)
{
	ENTER;
	struct utsname u; uname(&u);
	RBanner r = { S("swapi stand-in storage node"), S("1.0"), S("1"), S("stub"), F("%s %s", u.sysname, u.machine) };
	*info = out(&r, sizeof r);
	return ok();
}

API int SwGetSystemInfo(void *h, RSysInfo **info)
{
	ENTER;
	struct utsname u; uname(&u); struct sysinfo si; sysinfo(&si);
	unsigned maj = 0, min = 0; sscanf(u.release, "%u.%u", &maj, &min);
	RSysInfo r = { S(u.machine), (uint16_t)sysconf(_SC_NPROCESSORS_ONLN), (uint16_t)maj, (uint16_t)min, 0, S(""),
		(uint64_t)si.totalram * si.mem_unit, (uint64_t)si.freeram * si.mem_unit / (1024 * 1024), (uint64_t)time(NULL) };
	*info = out(&r, sizeof r);
	return ok();
}

API int SwGetNetInterfaces(void *h, Arr **itfs)
{
	ENTER;
	struct ifaddrs *all, *a, *b;
	if (getifaddrs(&all)) return fail("getifaddrs: %s", strerror(errno));
	int cnt = 0; for (a = all; a; a = a->ifa_next) if (a->ifa_addr && a->ifa_addr->sa_family == AF_INET) cnt++;
	RNetItf *v = calloc(cnt + 1, sizeof *v); int k = 0;
	for (a = all; a; a = a->ifa_next) {
		if (!a->ifa_addr || a->ifa_addr->sa_family != AF_INET) continue;
		char ip[64], mask[64] = "", mac[32] = "00:00:00:00:00:00";
		inet_ntop(AF_INET, &((struct sockaddr_in *)a->ifa_addr)->sin_addr, ip, sizeof ip);
		if (a->ifa_netmask) inet_ntop(AF_INET, &((struct sockaddr_in *)a->ifa_netmask)->sin_addr, mask, sizeof mask);
		for (b = all; b; b = b->ifa_next)
			if (b->ifa_addr && b->ifa_addr->sa_family == AF_PACKET && !strcmp(a->ifa_name, b->ifa_name)) {
				unsigned char *m = ((struct sockaddr_ll *)b->ifa_addr)->sll_addr;
				snprintf(mac, sizeof mac, "%02x:%02x:%02x:%02x:%02x:%02x", m[0], m[1], m[2], m[3], m[4], m[5]);
			}
		v[k].ip = S(ip); v[k].mask = S(mask); v[k].port = 3260; v[k].mac = S(mac); k++;
	}
	freeifaddrs(all);
	Arr r = arr(v, k); *itfs = out(&r, sizeof r);
	return ok();
}

/* ---- storage pool, files and volumes ---- */
API int SwGetStoragePool(void *h, char **path) { ENTER; *path = S(n->pool); return ok(); }

API int SwSetStoragePool(void *h, const char *path)
{
	ENTER;
	const char *p = empty(path) ? "C:\\StoragePool" : path;
	if (mkdirs(p)) return fail("Cannot create '%s': %s", p, strerror(errno));
	cp(n->pool, p);
	return ok();
}

API int SwGetDiskSize(void *h, const char *path, uint64_t *total, uint64_t *freeb)
{
	ENTER;
	char p[STR]; mapp(path, p); struct statvfs s;
	*total = *freeb = 0;
	while (statvfs(p, &s)) {
		char *c = strrchr(p, '/');
		if (!c) return fail("No volume for '%s'", path);
		if (c == p) c[1] = 0; else *c = 0;
	}
	*total = (uint64_t)s.f_blocks * s.f_frsize; *freeb = (uint64_t)s.f_bavail * s.f_frsize;
	return ok();
}

API int SwGetDiskProps(void *h, const char *path, RVolProps **props)
{
	ENTER;
	char p[STR]; mapp(path, p); struct statvfs s;
	if (statvfs(p, &s)) return fail("Cannot read volume '%s': %s", path, strerror(errno));
	RVolProps r = { S(path), 512, s.f_bsize >= 4096 ? 4096 : 512, (uint32_t)s.f_bsize, false, true };
	*props = out(&r, sizeof r);
	return ok();
}

API int SwListDir(void *h, const char *path, Arr **dirs)
{
	ENTER;
	char p[STR], f[STR * 2]; mapp(path, p);
	DIR *d = opendir(p); struct dirent *e; struct stat st;
	if (!d) return fail("Cannot list '%s': %s", path, strerror(errno));
	int cap = 16, k = 0; RDirItem *v = malloc(cap * sizeof *v);
	while ((e = readdir(d))) {
		if (!strcmp(e->d_name, ".") || !strcmp(e->d_name, "..")) continue;
		snprintf(f, sizeof f, "%s/%s", p, e->d_name);
		if (stat(f, &st)) continue;
		if (k == cap) v = realloc(v, (cap *= 2) * sizeof *v);
		struct tm tm; localtime_r(&st.st_mtime, &tm);
		v[k].name = S(e->d_name);
		v[k].date = F("%04d-%02d-%02d", tm.tm_year + 1900, tm.tm_mon + 1, tm.tm_mday);
		v[k].time = F("%02d:%02d:%02d", tm.tm_hour, tm.tm_min, tm.tm_sec); k++;
	}
	closedir(d);
	Arr r = arr(v, k); *dirs = out(&r, sizeof r);
	return ok();
}

API int SwDeleteFile(void *h, const char *path)
{
	ENTER;
	char p[STR]; mapp(path, p);
	if (unlink(p)) return fail("Cannot delete '%s': %s", path, strerror(errno));
	return ok();
}

/* ---- licence: the node has none and accepts none ---- */
API int SwGetLicenseInfo(void *h, void **license) { ENTER; *license = NULL; return ok(); }
API int SwSetLicense(void *h, const char *path)
{
	ENTER;
	return fail("License '%s' rejected: this stand-in node cannot verify any license file", path ? path : "");
}
API int SwRemoveLicense(void *h) { ENTER; return fail("No license is installed on this node"); }
API int SwReadLicenseFile(const char *path, int verify, void **info)
{
	(void)verify;
	pthread_mutex_lock(&mu);
	*info = NULL;
	return fail("License file '%s' rejected: this stand-in node cannot verify any license file", path ? path : "");
}

/* ---- image devices ---- */
API int SwCreateImageFileDevice(void *h, uint64_t size, const char *name, const char *location, int sector, int cacheMode,
	uint64_t cacheSize, const char *cache2, RImg **device)
{
	(void)cache2;
	ENTER;
	*device = NULL;
	if (!empty(name) && dev(n, name)) return fail("Device '%s' already exists", name);
	if (!size) return fail("Size must not be zero");
	const char *loc = empty(location) ? n->pool : location;
	Dev *d = newDev(n, T_IMG, name, "imagefile");
	if (!d) return fail("Too many devices");
	char fn[STR], local[STR]; snprintf(fn, STR, "%s.img", d->name); joinp(d->file, loc, fn); mapp(d->file, local);
	int fd = mkdirs(loc) ? -1 : open(local, O_CREAT | O_EXCL | O_WRONLY, 0644);
	if (fd < 0 || ftruncate(fd, (off_t)size)) {
		int e = errno; if (fd >= 0) { close(fd); unlink(local); }
		char f[STR]; cp(f, d->file); dropDev(n, d);
		return fail("Cannot create image file '%s': %s", f, strerror(e));
	}
	close(fd);
	d->size = size; d->sector = sector ? sector : 512; d->cacheMode = cacheMode; d->cacheSize = cacheSize;
	*device = deviceRecord(n, d);
	return ok();
}

API int SwGetDevices(void *h, Arr **devices)
{
	ENTER;
	void **v = malloc(sizeof(void *) * (n->ndev + 1));
	for (int i = 0; i < n->ndev; i++) v[i] = deviceRecord(n, n->dev[i]);
	Arr r = arr(v, n->ndev); *devices = out(&r, sizeof r);
	return ok();
}

static int resize(Node *n, Dev *d, uint64_t size)
{
	if (d->type == T_HA) { Dev *img = dev(n, d->storage); if (img) resize(n, img, size); d->size = size; return 0; }
	if (d->type != T_IMG) return -1;
	char p[STR]; mapp(d->file, p);
	if (truncate(p, (off_t)size)) return -1;
	d->size = size;
	return 0;
}

API int SwResizeDevice(void *h, const char *name, uint64_t size)
{
	ENTER;
	Dev *d = dev(n, name);
	if (!d) return fail("Device '%s' not found", name ? name : "");
	if (!size || resize(n, d, size)) return fail("Cannot resize device '%s': %s", name, d->type == T_VTL ? "not an image" : strerror(errno));
	return ok();
}

static void removeDev(Node *n, Dev *d, bool data)
{
	char p[STR];
	if (d->type == T_HA) { Dev *img = dev(n, d->storage); if (img) removeDev(n, img, data); }
	if (d->type == T_IMG && data) { mapp(d->file, p); unlink(p); }
	if (d->type == T_VTL && data) { mapp(d->tapesDir, p); rmtree(p); for (int i = 0; i < d->ntape; i++) { mapp(d->tape[i].path, p); unlink(p); } }
	dropDev(n, d);
}

API int SwRemoveDevice(void *h, const char *name, int removeData, int force)
{
	(void)force;
	ENTER;
	Dev *d = dev(n, name);
	if (!d) return fail("Device '%s' not found", name ? name : "");
	removeDev(n, d, removeData);
	return ok();
}

API int SwGetDeviceParam(void *h, const char *name, const char *param, char **value)
{
	ENTER;
	Dev *d = dev(n, name); Target *t;
	*value = NULL;
	if (!d) return fail("Device '%s' not found", name ? name : "");
	const char *p = param ? param : "";
	if (!strcasecmp(p, "name")) *value = S(d->name);
	else if (!strcasecmp(p, "id")) *value = S(d->id);
	else if (!strcasecmp(p, "serial") || !strcasecmp(p, "serialId")) *value = S(d->serial);
	else if (!strcasecmp(p, "type")) *value = F("%d", d->type);
	else if (!strcasecmp(p, "file")) *value = S(d->file);
	else if (!strcasecmp(p, "size")) *value = F("%llu", (unsigned long long)d->size);
	else if (!strcasecmp(p, "storage")) *value = S(d->storage);
	else if (!strcasecmp(p, "target")) *value = S((t = tgt(n, d->target)) ? t->name : "");
	else if (!strcasecmp(p, "cacheMode")) *value = F("%d", d->cacheMode);
	else if (!strcasecmp(p, "cacheSize")) *value = F("%llu", (unsigned long long)d->cacheSize);
	else return fail("Unknown device parameter '%s'", p);
	return ok();
}

/* ---- targets ---- */
static Target *newTarget(Node *n, const char *alias, const char *name)
{
	if (n->ntgt >= MAXT) return NULL;
	Target *t = calloc(1, sizeof *t);
	cp(t->alias, alias);
	if (empty(name)) snprintf(t->name, STR, "iqn.2008-08.com.miverelsoftware:%s-%s", n->host, alias); else cp(t->name, name);
	for (char *c = empty(name) ? t->name : ""; *c; c++) *c = tolower((unsigned char)*c);
	snprintf(t->id, sizeof t->id, "0x%016X", ++n->counter);
	n->tgt[n->ntgt++] = t;
	return t;
}
static RTarget *targetRecord(Node *n, Target *t, RTarget *r)
{
	char *names[MAXD]; int k = 0;
	for (int i = 0; i < n->ndev; i++) if (!strcmp(n->dev[i]->target, t->name)) names[k++] = n->dev[i]->name;
	r->name = S(t->name); r->id = S(t->id); r->alias = S(t->alias); r->devices = strs(names, k);
	r->luns = S(k ? "0" : ""); r->targetLunId = S(""); r->eui64Id = S(""); r->naa64Id = S("");
	r->deviceId = S(k ? dev(n, names[0])->id : ""); r->deviceLun = S(k ? "0" : ""); r->lunNumaNode = S("");
	return r;
}

API int SwCreateTarget(void *h, const char *alias, const char *name, RTarget **target)
{
	ENTER;
	*target = NULL;
	if (empty(alias)) return fail("Target alias must be given");
	if (tgt(n, alias) || (!empty(name) && tgt(n, name))) return fail("Target '%s' already exists", alias);
	Target *t = newTarget(n, alias, name);
	if (!t) return fail("Too many targets");
	RTarget r = { 0 }; *target = out(targetRecord(n, t, &r), sizeof r);
	return ok();
}

API int SwGetTargets(void *h, Arr **targets)
{
	ENTER;
	RTarget *v = calloc(n->ntgt + 1, sizeof *v);
	for (int i = 0; i < n->ntgt; i++) targetRecord(n, n->tgt[i], &v[i]);
	Arr r = arr(v, n->ntgt); *targets = out(&r, sizeof r);
	return ok();
}

API int SwTargetAttachDevice(void *h, const char *target, const char *device)
{
	ENTER;
	Target *t = tgt(n, target); Dev *d = dev(n, device);
	if (!t) return fail("Target '%s' not found", target ? target : "");
	if (!d) return fail("Device '%s' not found", device ? device : "");
	cp(d->target, t->name);
	return ok();
}

API int SwTargetDetachDevice(void *h, const char *target, const char *device)
{
	ENTER;
	Target *t = tgt(n, target); Dev *d = dev(n, device);
	if (!t) return fail("Target '%s' not found", target ? target : "");
	if (!d || strcmp(d->target, t->name)) return fail("Device '%s' is not attached to '%s'", device ? device : "", t->name);
	d->target[0] = 0;
	return ok();
}

API int SwRemoveTarget(void *h, const char *name, int force)
{
	ENTER;
	Target *t = tgt(n, name);
	if (!t) return fail("Target '%s' not found", name ? name : "");
	for (int i = 0; i < n->ndev; i++)
		if (!strcmp(n->dev[i]->target, t->name)) {
			if (!force) return fail("Target '%s' has devices attached", t->name);
			n->dev[i]->target[0] = 0;
		}
	for (int i = 0; i < n->ntgt; i++)
		if (n->tgt[i] == t) { memmove(&n->tgt[i], &n->tgt[i + 1], sizeof(Target *) * (n->ntgt - i - 1)); n->ntgt--; break; }
	free(t);
	return ok();
}

API int SwGetTargetSessions(void *h, const char *target, Arr **arr_)
{
	ENTER;
	Target *t = tgt(n, target);
	if (!t) return fail("Target '%s' not found", target ? target : "");
	char *v[64]; int k = 0;
	for (int i = 0; i < t->nsess; i++) v[k++] = t->sess[i];
	/* HA partners log in to the target of the HA device they mirror */
	for (int i = 0; i < n->ndev; i++)
		if (n->dev[i]->type == T_HA && !strcmp(n->dev[i]->target, t->name))
			for (int j = 0; j < n->dev[i]->npart && k < 64; j++)
				if (n->dev[i]->part[j].type != 8) v[k++] = n->dev[i]->part[j].target;
	Arr r = strs(v, k); *arr_ = out(&r, sizeof r);
	return ok();
}

API int SwDisconnectInitiator(void *h, const char *target, const char *initiator)
{
	ENTER;
	Target *t = tgt(n, target);
	if (!t) return fail("Target '%s' not found", target ? target : "");
	for (int i = 0; i < t->nsess; i++)
		if (initiator && !strcmp(t->sess[i], initiator)) { memmove(t->sess[i], t->sess[i + 1], STR * (t->nsess - i - 1)); t->nsess--; i--; }
	return ok();
}

/* ---- ACL ---- */
static char **dupv(char **v, int c) { char **r = calloc(c + 1, sizeof *r); for (int i = 0; i < c; i++) r[i] = S(v[i]); return r; }
static void freev(char **v, int c) { for (int i = 0; v && i < c; i++) free(v[i]); free(v); }
static void setAcl(Acl *a, const char *name, char **src, uint32_t ns, char **dst, uint32_t nd, int action, char **tg, uint32_t nt)
{
	freev(a->src, a->nsrc); freev(a->dst, a->ndst); freev(a->tgt, a->ntgt);
	cp(a->name, name); a->src = dupv(src, ns); a->nsrc = ns; a->dst = dupv(dst, nd); a->ndst = nd;
	a->tgt = dupv(tg, nt); a->ntgt = nt; a->action = action;
}
static void freeAcl(Acl *a) { freev(a->src, a->nsrc); freev(a->dst, a->ndst); freev(a->tgt, a->ntgt); free(a); }
static int aclIndex(Node *n, int scope, const char *id)
{
	for (int i = 0; i < n->nacl[scope]; i++) if (id && !strcmp(n->acl[scope][i]->id, id)) return i;
	return -1;
}
static void place(Node *n, int scope, Acl *a, int pos)
{
	int c = n->nacl[scope];
	if (pos < 0 || pos > c) pos = c;
	memmove(&n->acl[scope][pos + 1], &n->acl[scope][pos], sizeof(Acl *) * (c - pos));
	n->acl[scope][pos] = a; n->nacl[scope]++;
}
static Acl *unplace(Node *n, int scope, int i)
{
	Acl *a = n->acl[scope][i];
	memmove(&n->acl[scope][i], &n->acl[scope][i + 1], sizeof(Acl *) * (n->nacl[scope] - i - 1)); n->nacl[scope]--;
	return a;
}
#define SCOPE if (scope != 0 && scope != 1) return fail("Unknown ACL scope %d", scope)

API int SwGetDefaultACLPolicy(void *h, int scope, int *policy) { ENTER; SCOPE; *policy = n->policy[scope]; return ok(); }
API int SwSetDefaultACLPolicy(void *h, int scope, int policy) { ENTER; SCOPE; n->policy[scope] = policy != 0; return ok(); }

API int SwAddAclRecord(void *h, const char *name, char **src, uint32_t ns, char **dst, uint32_t nd, int scope, int action,
	int position, char **tg, uint32_t nt)
{
	ENTER; SCOPE;
	if (n->nacl[scope] >= MAXR) return fail("Too many ACL records");
	Acl *a = calloc(1, sizeof *a);
	snprintf(a->id, sizeof a->id, "%u", ++n->counter);
	setAcl(a, name, src, ns, dst, nd, action, tg, nt);
	place(n, scope, a, position);
	return ok();
}

API int SwUpdateAclRecord(void *h, const char *id, int scope, const char *name, char **src, uint32_t ns, char **dst, uint32_t nd,
	int action, char **tg, uint32_t nt)
{
	ENTER; SCOPE;
	int i = aclIndex(n, scope, id);
	if (i < 0) return fail("ACL record '%s' not found", id ? id : "");
	setAcl(n->acl[scope][i], name, src, ns, dst, nd, action, tg, nt);
	return ok();
}

API int SwOrderAclRecord(void *h, const char *id, int scope, int position)
{
	ENTER; SCOPE;
	int i = aclIndex(n, scope, id);
	if (i < 0) return fail("ACL record '%s' not found", id ? id : "");
	place(n, scope, unplace(n, scope, i), position);
	return ok();
}

API int SwRemoveAclRecord(void *h, const char *id, int scope)
{
	ENTER; SCOPE;
	int i = aclIndex(n, scope, id);
	if (i < 0) return fail("ACL record '%s' not found", id ? id : "");
	freeAcl(unplace(n, scope, i));
	return ok();
}

API int SwClearAclRecords(void *h, int scope)
{
	ENTER; SCOPE;
	while (n->nacl[scope]) freeAcl(unplace(n, scope, 0));
	return ok();
}

API int SwGetACLRecords(void *h, int scope, Arr **records)
{
	ENTER; SCOPE;
	int c = n->nacl[scope];
	size_t sz = scope ? sizeof(RAcl) : offsetof(RAcl, targets);
	char *v = calloc(c + 1, sz);
	for (int i = 0; i < c; i++) {
		Acl *a = n->acl[scope][i]; RAcl r = { S(a->id), S(a->name), strs(a->src, a->nsrc), strs(a->dst, a->ndst), a->action, { 0, 0 } };
		if (scope) r.targets = strs(a->tgt, a->ntgt);
		memcpy(v + i * sz, &r, sz);
	}
	Arr r = arr(v, c); *records = out(&r, sizeof r);
	return ok();
}

/* ---- CHAP ---- */
API int SwAddChap(void *h, const char *target, const char *nl, const char *sl, const char *np, const char *sp)
{
	ENTER;
	if (n->nchap >= MAXR) return fail("Too many CHAP records");
	Chap *c = calloc(1, sizeof *c);
	snprintf(c->id, sizeof c->id, "%u", ++n->counter);
	cp(c->target, target); cp(c->nameLocal, nl); cp(c->secretLocal, sl); cp(c->namePeer, np); cp(c->secretPeer, sp);
	n->chap[n->nchap++] = c;
	return ok();
}

API int SwRemoveChap(void *h, const char *id)
{
	ENTER;
	for (int i = 0; i < n->nchap; i++)
		if (id && !strcmp(n->chap[i]->id, id)) {
			free(n->chap[i]); memmove(&n->chap[i], &n->chap[i + 1], sizeof(Chap *) * (n->nchap - i - 1)); n->nchap--;
			return ok();
		}
	return fail("CHAP record '%s' not found", id ? id : "");
}

API int SwListChap(void *h, Arr **chaps)
{
	ENTER;
	RChap *v = calloc(n->nchap + 1, sizeof *v);
	for (int i = 0; i < n->nchap; i++) {
		Chap *c = n->chap[i];
		RChap r = { S(c->id), S(c->target), S(c->nameLocal), S(c->secretLocal), S(c->namePeer), S(c->secretPeer) };
		v[i] = r;
	}
	Arr r = arr(v, n->nchap); *chaps = out(&r, sizeof r);
	return ok();
}

/* ---- HA devices ---- */
static int addChan(Partner *p, const char *ip, uint16_t port, int type)
{
	if (p->nch >= MAXC) return -1;
	Chan *c = &p->ch[p->nch++]; snprintf(c->ip, sizeof c->ip, "%s", ip); c->port = port; c->type = type;
	return 0;
}
/* "ip:kind:port:x" items separated by ','; kind is sync or heartbeat */
static void parseChannels(Partner *p, const char *list)
{
	char buf[STR * 2]; snprintf(buf, sizeof buf, "%s", list ? list : "");
	char *save, *item;
	for (item = strtok_r(buf, ",", &save); item; item = strtok_r(NULL, ",", &save)) {
		char ip[64] = "", kind[32] = ""; unsigned port = 3260;
		if (sscanf(item, "%63[^:]:%31[^:]:%u", ip, kind, &port) >= 2)
			addChan(p, ip, (uint16_t)port, strcmp(kind, "heartbeat") == 0);
	}
}
static bool hasChan(Partner *p, int type) { for (int i = 0; i < p->nch; i++) if (p->ch[i].type == type) return true; return false; }
static Arr chanArr(Partner *p, int type)
{
	RChanInfo *v = calloc(p->nch + 1, sizeof *v); int k = 0;
	for (int i = 0; i < p->nch; i++)
		if (p->ch[i].type == type) {
			unsigned a = 0, b = 0, c = 0, d = 0; sscanf(p->ch[i].ip, "%u.%u.%u.%u", &a, &b, &c, &d);
			RChanInfo r = { (int16_t)a, (int16_t)b, (int16_t)c, (int16_t)d, p->ch[i].port, true }; v[k++] = r;
		}
	return arr(v, k);
}
static void partnerRecord(Partner *p, RPartner *r)
{
	memset(r, 0, sizeof *r);
	bool sync = hasChan(p, 0), hb = hasChan(p, 1);
	r->target = S(p->target); r->priority = p->priority; r->type = p->type; r->storageType = S("ImageFile");
	r->syncChannels = chanArr(p, 0); r->hbChannels = chanArr(p, 1);
	r->syncConnection = r->syncChannel = sync; r->hbConnection = r->hbChannel = hb;
	r->syncStatus = p->syncStatus; r->syncPercent = p->syncPercent; r->syncType = p->syncType;
	r->trackerStorage = S(""); r->trackerMountSnapshot = S(""); r->authType = p->authType;
	r->chapLogin = S(p->chapLogin); r->chapPassword = S(p->chapPassword); r->mutualChapName = S(p->mutualName);
	r->mutualChapSecret = S(p->mutualSecret); r->typeSyncJournal = p->typeJournal; r->pathSyncJournal = S(p->journal);
	r->pathDirSyncJournalRemote = S(p->journal);
}
static Partner *newPartner(Dev *d, const HaPartnerParams *pp, int syncType)
{
	if (d->npart >= MAXP) return NULL;
	Partner *p = &d->part[d->npart++]; memset(p, 0, sizeof *p);
	cp(p->target, pp->target); p->type = pp->type; p->priority = d->npart + 1;
	p->syncStatus = SYNCED; p->syncPercent = 100; p->syncType = syncType;
	cp(p->journal, pp->pathDirSyncJournal); p->typeJournal = d->typeJournal;
	return p;
}
static Dev *haDev(Node *n, const char *name, int *rc)
{
	Dev *d = dev(n, name);
	*rc = !d ? fail("Device '%s' not found", name ? name : "") : d->type != T_HA ? fail("Device '%s' is not an HA device", name) : 0;
	return *rc ? NULL : d;
}
#define HADEV(name) int rc; Dev *d = haDev(n, name, &rc); if (!d) return rc

API int SwCreateHaDevice(void *h, const char *storage, const char *name, const char *target, int type, int failover,
	ChannelsHaPartner *channels, uint32_t nch, HaSettingsSyncJournal journal, HaPartnerParams *params, uint32_t count,
	int syncType, const char *syncSource, ProgressProc callback, RHa **device)
{
	(void)syncSource;
	ENTER;
	*device = NULL;
	Dev *img = dev(n, storage);
	if (!img || img->type != T_IMG) return fail("Image device '%s' not found", storage ? storage : "");
	if (!empty(name) && dev(n, name)) return fail("Device '%s' already exists", name);
	if (count > MAXP) return fail("Too many partners");
	Target *t = tgt(n, target);
	if (!t) {
		const char *c = target ? strchr(target, ':') : NULL; const char *dash = c ? strchr(c, '-') : NULL;
		if (empty(target) || !(t = newTarget(n, dash ? dash + 1 : target, target))) return fail("Cannot create target '%s'", target ? target : "");
	}
	Dev *d = newDev(n, T_HA, name, "HAImage");
	if (!d) return fail("Too many devices");
	cp(d->storage, img->name); cp(d->target, t->name);
	d->size = img->size; d->sector = img->sector; d->cacheMode = img->cacheMode; d->cacheSize = img->cacheSize;
	d->nodeType = type; d->failover = failover; d->syncType = syncType; d->share = 50;
	d->typeJournal = journal.typeJournal; d->syncStrategy = journal.typeStrategy; cp(d->journalDir, journal.pathDir);
	for (uint32_t i = 0; i < count; i++) {
		Partner *p = newPartner(d, &params[i], syncType);
		for (uint32_t j = 0; j < nch; j++)
			if (channels[j].iqn && !strcmp(channels[j].iqn, p->target)) parseChannels(p, channels[j].channels);
	}
	if (callback) { callback(0, "Synchronization started"); callback(100, "Synchronized"); }
	*device = deviceRecord(n, d);
	return ok();
}

API int SwAddHaPartner(void *h, const char *device, ChannelsHaPartner *toNew, uint32_t nNew, ChannelsHaPartner *toExist,
	uint32_t nExist, HaSettingsSyncJournal journal, HaPartnerParams params, RPartner **partner_)
{
	(void)toExist; (void)nExist; (void)journal;
	ENTER;
	*partner_ = NULL;
	HADEV(device);
	if (empty(params.target)) return fail("Partner target must be given");
	if (partner(d, params.target)) return fail("'%s' is already a partner of '%s'", params.target, d->name);
	Partner *p = newPartner(d, &params, 1);
	if (!p) return fail("Too many partners");
	for (uint32_t i = 0; i < nNew; i++) parseChannels(p, toNew[i].channels);
	RPartner r; partnerRecord(p, &r); *partner_ = out(&r, sizeof r);
	return ok();
}

API int SwGetHaPartners(void *h, const char *device, Arr **partners)
{
	ENTER;
	Dev *d = dev(n, device);
	if (!d) return fail("Device '%s' not found", device ? device : "");
	int c = d->type == T_HA ? d->npart : 0;
	RPartner *v = calloc(c + 1, sizeof *v);
	for (int i = 0; i < c; i++) partnerRecord(&d->part[i], &v[i]);
	Arr r = arr(v, c); *partners = out(&r, sizeof r);
	return ok();
}

API int SwRemoveHaPartners(void *h, const char *device, char **targets, uint32_t count, int removeData)
{
	(void)removeData;
	ENTER;
	HADEV(device);
	for (uint32_t i = 0; i < count; i++) if (!partner(d, targets[i])) return fail("'%s' is not a partner of '%s'", targets[i] ? targets[i] : "", d->name);
	for (uint32_t i = 0; i < count; i++) {
		Partner *p = partner(d, targets[i]); int k = (int)(p - d->part);
		memmove(p, p + 1, sizeof *p * (d->npart - k - 1)); d->npart--;
	}
	return ok();
}

API int SwAddHaPartnerChannel(void *h, const char *device, const char *partner_, const char *ip, uint16_t port, int type)
{
	ENTER;
	HADEV(device);
	Partner *p = partner(d, partner_);
	if (!p) return fail("'%s' is not a partner of '%s'", partner_ ? partner_ : "", d->name);
	if (empty(ip) || addChan(p, ip, port, type)) return fail("Cannot add channel '%s' to '%s'", ip ? ip : "", p->target);
	return ok();
}

API int SwRemoveHaPartnerChannel(void *h, const char *device, const char *partner_, const char *ip, uint16_t port, int type)
{
	ENTER;
	HADEV(device);
	Partner *p = partner(d, partner_);
	if (!p) return fail("'%s' is not a partner of '%s'", partner_ ? partner_ : "", d->name);
	for (int i = 0; i < p->nch; i++)
		if (ip && !strcmp(p->ch[i].ip, ip) && p->ch[i].port == port && p->ch[i].type == type) {
			memmove(&p->ch[i], &p->ch[i + 1], sizeof(Chan) * (p->nch - i - 1)); p->nch--;
			return ok();
		}
	return fail("Partner '%s' has no such channel %s:%u", p->target, ip ? ip : "", port);
}

API int SwSetHaAuthParams(void *h, const char *device, const char *partner_, int type, const char *nl, const char *sl,
	const char *np, const char *sp)
{
	ENTER;
	HADEV(device);
	Partner *p = partner(d, partner_);
	if (!p) return fail("'%s' is not a partner of '%s'", partner_ ? partner_ : "", d->name);
	p->authType = type; cp(p->chapLogin, nl); cp(p->chapPassword, sl); cp(p->mutualName, np); cp(p->mutualSecret, sp);
	return ok();
}

API int SwSyncHaDevice(void *h, const char *device, int type, const char *source)
{
	(void)source;
	ENTER;
	HADEV(device);
	d->syncType = type;
	for (int i = 0; i < d->npart; i++) {
		Partner *p = &d->part[i];
		p->syncType = type; p->syncStatus = type == 4 ? NOT_SYNCED : SYNCED; p->syncPercent = type == 4 ? 0 : 100;
	}
	return ok();
}

API int SwMarkSynchronized(void *h, const char *device)
{
	ENTER;
	HADEV(device);
	for (int i = 0; i < d->npart; i++) { d->part[i].syncStatus = SYNCED; d->part[i].syncPercent = 100; }
	return ok();
}

API int SwSetSyncPriority(void *h, const char *device, uint32_t share)
{
	ENTER;
	HADEV(device);
	if (share > 100) return fail("Sync traffic share %u is over 100 percent", share);
	d->share = share;
	return ok();
}

API int SwSwitchMaintenanceMode(void *h, const char *device, int on, int force, uint64_t *idCmd)
{
	(void)force;
	ENTER;
	HADEV(device);
	d->maint = on ? 1 : 0;
	*idCmd = ++n->counter;
	d->cmds[d->ncmd++ % 8] = *idCmd;
	return ok();
}

API int SwIsCompletedSwitchMaintenanceMode(void *h, const char *device, uint64_t idCmd, int *completed)
{
	ENTER;
	HADEV(device);
	for (int i = 0; i < 8; i++) if (idCmd && d->cmds[i] == idCmd) { *completed = 1; return ok(); }
	return fail("Unknown maintenance command %llu", (unsigned long long)idCmd);
}

API int SwModifySettingsSyncJournal(void *h, const char *device, int typeJournal, int typeStrategy, char **paths, uint32_t count)
{
	ENTER;
	HADEV(device);
	d->typeJournal = typeJournal; d->syncStrategy = typeStrategy;
	cp(d->journalDir, count ? paths[0] : "");
	for (int i = 0; i < d->npart; i++) d->part[i].typeJournal = typeJournal;
	return ok();
}

/* ---- virtual tape libraries ---- */
typedef struct { Arr patterns; } RPatterns;
typedef struct { Arr tapesinuse; } RTapes;

static Dev *vtlDev(Node *n, const char *name, int *rc)
{
	Dev *d = dev(n, name);
	*rc = !d ? fail("VTL '%s' not found", name ? name : "") : d->type != T_VTL ? fail("Device '%s' is not a VTL", name) : 0;
	return *rc ? NULL : d;
}
#define VTLDEV(name) int rc; Dev *d = vtlDev(n, name, &rc); if (!d) return rc
static Tape *newTape(Dev *d, const char *prefix, int type, const char *location, uint64_t maxMb, int slot)
{
	if (d->ntape >= MAXTAPE) return NULL;
	Tape *t = &d->tape[d->ntape];
	do snprintf(t->barcode, sizeof t->barcode, "%s%04d", empty(prefix) ? "TAPE" : prefix, ++d->nextBarcode);
	while (tape(d, t->barcode, -1));
	char fn[STR], local[STR]; snprintf(fn, STR, "%s.tape", t->barcode); joinp(t->path, empty(location) ? d->tapesDir : location, fn);
	mapp(t->path, local);
	int fd = empty(location) || !mkdirs(location) ? open(local, O_CREAT | O_WRONLY, 0644) : -1;
	if (fd < 0) return NULL;
	close(fd);
	t->type = type ? type : patterns[d->pattern].gen; t->maxMb = maxMb ? maxMb : 1024 * (uint64_t)t->type; t->slot = slot; t->wp = false;
	d->ntape++;
	return t;
}

API int SwListVtlPatterns(void *h, RPatterns **out_)
{
	ENTER;
	char *v[NPAT]; for (int i = 0; i < NPAT; i++) v[i] = F("%s.vtlp", patterns[i].name);
	RPatterns r = { strs(v, NPAT) }; *out_ = out(&r, sizeof r);
	for (int i = 0; i < NPAT; i++) free(v[i]);
	return ok();
}

API int SwCreateVtlDevice(void *h, const char *pattern, const char *name, const char *location, int fill, RVtl **device)
{
	ENTER;
	*device = NULL;
	int k = -1;
	for (int i = 0; i < NPAT; i++) { char b[STR]; snprintf(b, STR, "%s.vtlp", patterns[i].name); if (pattern && !strcmp(b, pattern)) k = i; }
	if (k < 0) return fail("Unknown library pattern '%s'", pattern ? pattern : "");
	if (!empty(name) && dev(n, name)) return fail("Device '%s' already exists", name);
	Dev *d = newDev(n, T_VTL, name, "VTL");
	if (!d) return fail("Too many devices");
	d->pattern = k; joinp(d->tapesDir, empty(location) ? n->pool : location, d->name);
	if (mkdirs(d->tapesDir)) { char f[STR]; cp(f, d->tapesDir); dropDev(n, d); return fail("Cannot create '%s': %s", f, strerror(errno)); }
	for (int s; fill && (s = freeSlot(d)) >= 0;)
		if (!newTape(d, NULL, 0, NULL, 0, s)) return fail("Cannot create tape in '%s': %s", d->tapesDir, strerror(errno));
	*device = deviceRecord(n, d);
	return ok();
}

API int SwCreateVtlTape(void *h, const char *device, int type, const char *barcode, const char *location, int count,
	uint64_t maxSizeMb, uint64_t partSizeMb, int unlimited)
{
	(void)partSizeMb; (void)unlimited;
	ENTER;
	VTLDEV(device);
	int free_ = freeSlots(d);
	if (count < 1) return fail("Tape count must be at least 1");
	if (count > free_) return fail("Library '%s' has %d free slots, %d tapes asked", d->name, free_, count);
	for (int i = 0; i < count; i++)
		if (!newTape(d, barcode, type, location, maxSizeMb, freeSlot(d))) return fail("Cannot create tape file: %s", strerror(errno));
	return ok();
}

API int SwDeleteVtlTape(void *h, const char *device, const char *barcode, int deleteFiles, int forget, int fromCloud)
{
	(void)forget; (void)fromCloud;
	ENTER;
	VTLDEV(device);
	Tape *t = empty(barcode) ? NULL : tape(d, barcode, -1);
	if (!t) return fail("Tape '%s' not found in '%s'", barcode ? barcode : "", d->name);
	if (deleteFiles) { char p[STR]; mapp(t->path, p); unlink(p); }
	memmove(t, t + 1, sizeof *t * (d->ntape - (t - d->tape) - 1)); d->ntape--;
	return ok();
}

API int SwRemoveVtlTape(void *h, const char *device, const char *barcode, int slot)
{
	ENTER;
	VTLDEV(device);
	Tape *t = tape(d, barcode, slot);
	if (!t || t->slot < 0) return fail("No tape '%s' in a slot of '%s'", barcode ? barcode : "", d->name);
	t->slot = -1;
	return ok();
}

API int SwInsertVtlTape(void *h, const char *device, const char *barcode, int slot, const char *path)
{
	ENTER;
	VTLDEV(device);
	const Pattern *p = &patterns[d->pattern];
	if (slot >= p->drives + p->storage + p->impexp || (slot >= 0 && tape(d, NULL, slot))) return fail("Slot %d is not free", slot);
	int s = slot >= 0 ? slot : freeSlot(d);
	if (s < 0) return fail("Library '%s' is full", d->name);
	if (empty(barcode)) {
		if (!newTape(d, NULL, 0, path, 0, s)) return fail("Cannot create tape file: %s", strerror(errno));
		return ok();
	}
	Tape *t = tape(d, barcode, -1);
	if (!t || t->slot >= 0) return fail("Tape '%s' is not on the offline shelf of '%s'", barcode, d->name);
	t->slot = s;
	return ok();
}

API int SwListVtlTapes(void *h, const char *device, const char *barcode, const char *location, int offline, RTapes **tapes)
{
	(void)barcode; (void)location; (void)offline;
	ENTER;
	*tapes = NULL;
	VTLDEV(device);
	char *v[MAXTAPE]; int k = 0;
	for (int i = 0; i < d->ntape; i++)
		if (d->tape[i].slot >= 0 && d->tape[i].slot < patterns[d->pattern].drives) v[k++] = d->tape[i].barcode;
	RTapes r = { strs(v, k) }; *tapes = out(&r, sizeof r);
	return ok();
}

API int SwWriteProtectVtlTape(void *h, const char *device, const char *barcode, int protect)
{
	ENTER;
	VTLDEV(device);
	Tape *t = empty(barcode) ? NULL : tape(d, barcode, -1);
	if (!t) return fail("Tape '%s' not found in '%s'", barcode ? barcode : "", d->name);
	t->wp = protect != 0;
	return ok();
}
