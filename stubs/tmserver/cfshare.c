/* Stand-in for the TM server's client library cfshare.dll, built as libcfshare.so.
 * The server's share is the folder <root>/CfShare ($TMSTUB_ROOT): a remote path is read with
 * '\' as '/', and a relative one lies below that folder. cfsGetBasePath gives <root>/.
 * Edit grabs are kept as "client=unixtime" lines in <root>/.grab/. Compression hands on to zlib,
 * so it reads only what this stand-in wrote. cfsInitApp gives no application data. */
#define _GNU_SOURCE
#include "tmstub.h"

#include <ctype.h>
#include <dirent.h>
#include <errno.h>
#include <fnmatch.h>
#include <pwd.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>
#include <zlib.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_PATH_NOT_FOUND 3
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_INSUFFICIENT_BUFFER 122

#define STATUS_INVALID_BUFFER_SIZE 0xC0000206
#define STATUS_SOME_NOT_MAPPED 0x00000107

#define FILE_ATTRIBUTE_READONLY 0x01
#define FILE_ATTRIBUTE_DIRECTORY 0x10
#define FILE_ATTRIBUTE_ARCHIVE 0x20

#pragma pack(push, 1)
typedef struct { uint32_t low, high; } FILETIME;
typedef struct {
	char fname[260];
	uint32_t attributes;
	int64_t size;
	FILETIME time;
} FFindInfo;
typedef struct {
	char domain_name[256];
	int32_t account_domain_error;
} DOMAIN_INFO_S;
typedef struct {
	FILETIME creation_time;
	FILETIME last_write_time;
	uint32_t attributes;
	uint32_t checksum;
	uint32_t reserved[8];
} CFS_FILE_PROPERTIES;
#pragma pack(pop)

static int console_debug;

/* ---------------- helpers ---------------- */

static int set_err(void *perr, char *err, uint32_t maxerrs, uint32_t code, const char *text)
{
	if (perr)
		*(uint32_t *)perr = code;
	if (err && maxerrs > 0)
		tms_copy(err, (size_t)maxerrs + 1, code ? text : "");
	return code == 0;
}

static int check_conn(uint32_t connid, void *perr, char *err, uint32_t maxerrs)
{
	if (connid != 0)
		return 1;
	return set_err(perr, err, maxerrs, ERROR_INVALID_HANDLE, "no connection to the share");
}

/* A remote path with '\' read as '/'; a relative one is taken below <root>/CfShare. */
static void remote_path(char *out, const char *in)
{
	char buf[TMS_PATH];
	tms_copy(buf, sizeof buf, in);
	for (char *p = buf; *p; p++)
		if (*p == '\\')
			*p = '/';
	if (buf[0] == '/')
		tms_copy(out, TMS_PATH, buf);
	else
		snprintf(out, TMS_PATH, "%s/CfShare/%s", tms_root(), buf);
}

/* A local path with '\' read as '/', as the Windows library reads it. */
static void local_path(char *out, const char *in)
{
	tms_copy(out, TMS_PATH, in);
	for (char *p = out; *p; p++)
		if (*p == '\\')
			*p = '/';
}

/* 2 when the file is missing in an existing folder, 3 when its folder is missing too. */
static uint32_t missing_code(const char *path)
{
	char dir[TMS_PATH];
	struct stat st;
	tms_copy(dir, sizeof dir, path);
	char *slash = strrchr(dir, '/');
	if (slash && slash != dir)
		*slash = 0;
	return (stat(dir, &st) == 0 && S_ISDIR(st.st_mode)) ? ERROR_FILE_NOT_FOUND : ERROR_PATH_NOT_FOUND;
}

static uint32_t errno_code(const char *path)
{
	if (errno == ENOENT || errno == ENOTDIR)
		return missing_code(path);
	return ERROR_ACCESS_DENIED;
}

static FILETIME to_filetime(uint64_t v)
{
	FILETIME ft = { (uint32_t)(v & 0xFFFFFFFFu), (uint32_t)(v >> 32) };
	return ft;
}

static FILETIME mtime_of(const struct stat *st)
{
	return to_filetime(tms_filetime(st->st_mtim.tv_sec, st->st_mtim.tv_nsec));
}

static int copy_file(const char *from, const char *to)
{
	FILE *in = fopen(from, "rb");
	if (in == NULL)
		return -1;
	tms_make_parents(to);
	FILE *out = fopen(to, "wb");
	if (out == NULL) {
		fclose(in);
		return -1;
	}
	char buf[65536];
	size_t n;
	int rc = 0;
	while ((n = fread(buf, 1, sizeof buf, in)) > 0)
		if (fwrite(buf, 1, n, out) != n)
			rc = -1;
	fclose(in);
	if (fclose(out) != 0)
		rc = -1;
	return rc;
}

static char *trim(char *s)
{
	while (isspace((unsigned char)*s))
		s++;
	size_t n = strlen(s);
	while (n > 0 && isspace((unsigned char)s[n - 1]))
		s[--n] = 0;
	return s;
}

/* Looks a key up in an INI file; sections and keys are matched without regard to case, and the
 * section may be given with or without its brackets. Returns a malloc'ed value, or NULL. */
static char *ini_lookup(const char *path, const char *section, const char *key)
{
	char want[512], line[2048];
	tms_copy(want, sizeof want, section ? section : "");
	char *sec = trim(want);
	if (*sec == '[') {
		sec++;
		char *close = strrchr(sec, ']');
		if (close)
			*close = 0;
	}
	FILE *f = fopen(path, "r");
	if (f == NULL || key == NULL) {
		if (f) fclose(f);
		return NULL;
	}
	int in_section = 0;
	char *found = NULL;
	while (found == NULL && fgets(line, sizeof line, f)) {
		char *l = trim(line);
		if (*l == ';' || *l == '#' || *l == 0)
			continue;
		if (*l == '[') {
			char *close = strchr(l, ']');
			if (close)
				*close = 0;
			in_section = strcasecmp(trim(l + 1), sec) == 0;
			continue;
		}
		char *eq = strchr(l, '=');
		if (!in_section || eq == NULL)
			continue;
		*eq = 0;
		if (strcasecmp(trim(l), key) == 0)
			found = strdup(trim(eq + 1));
	}
	fclose(f);
	return found;
}

/* ---------------- time and trace ---------------- */

uint32_t uxtime(void) { return (uint32_t)time(NULL); }

uint32_t mk_uxtime(int year, int month, int day, int hour, int minute, int second)
{
	struct tm tmv = { 0 };
	tmv.tm_year = year - 1900;
	tmv.tm_mon = month - 1;
	tmv.tm_mday = day;
	tmv.tm_hour = hour;
	tmv.tm_min = minute;
	tmv.tm_sec = second;
	return (uint32_t)timegm(&tmv);
}

void strac_SetConsoleDebug(int debug) { console_debug = debug; }

/* The print calls: d_ is debug output, shown only when console debug is on; e_ goes to stderr,
 * m_ to stdout. */
static void print_to(FILE *f, const char *format, va_list ap)
{
	if (format == NULL)
		return;
	vfprintf(f, format, ap);
	fflush(f);
}

#define PRINT_CALL(name, stream, shown) \
	void name(const char *format, ...) \
	{ \
		va_list ap; \
		va_start(ap, format); \
		if (shown) \
			print_to(stream, format, ap); \
		va_end(ap); \
	}

PRINT_CALL(d_printf, stderr, console_debug)
PRINT_CALL(e_printf, stderr, 1)
PRINT_CALL(m_printf, stdout, 1)

/* There is no process monitor or trace server here. */
int cfsPmonLocalRegisterProcess(int argc, char **argv, uint32_t *start_evt, uint32_t *stop_evt) { return 0; }
int strac_AllocServer(void *tis, uint32_t pid, uint32_t ppid, void *name, void *comment) { return 0; }
void strac_SetServerState(void *tis, uint32_t state) { }

/* ---------------- compression ---------------- */

int cfslzCompress(const uint8_t *in, uint32_t in_len, uint8_t *out, uint32_t *out_len)
{
	if (out_len == NULL)
		return (int)STATUS_INVALID_BUFFER_SIZE;
	uLongf len = *out_len;
	if (compress2(out, &len, in, in_len, Z_DEFAULT_COMPRESSION) != Z_OK)
		return (int)STATUS_INVALID_BUFFER_SIZE;
	*out_len = (uint32_t)len;
	return 0;
}

int cfslzDecompress(const uint8_t *in, uint32_t in_len, uint8_t *out, uint32_t *out_len)
{
	if (out_len == NULL || *out_len == 0)
		return (int)STATUS_INVALID_BUFFER_SIZE;
	uLongf len = *out_len;
	int rc = uncompress(out, &len, in, in_len);
	if (rc == Z_BUF_ERROR)
		return (int)STATUS_INVALID_BUFFER_SIZE;
	if (rc != Z_OK)
		return (int)STATUS_SOME_NOT_MAPPED;
	*out_len = (uint32_t)len;
	return 0;
}

/* ---------------- connection ---------------- */

uint32_t cfsConnect(const char *server, int32_t *perr, char *err, uint32_t maxerrs)
{
	set_err(perr, err, maxerrs, 0, NULL);
	return 1;
}

uint32_t cfsGetConnectionType(uint32_t connid) { return 2; /* CFS_USER_LOCAL */ }

uint32_t cfsDisconnect(uint32_t connid) { return 0; }

void cfsFreeMemory(void *p) { free(p); }

void *cfsInitApp(void) { return NULL; }

void *cfsSAEO(void) { return NULL; }

void cfsGetUser(char *name, uint32_t name_size, char *pass, uint32_t pass_size)
{
	const char *user = getenv("USER");
	struct passwd *pw = getpwuid(getuid());
	if ((user == NULL || *user == 0) && pw)
		user = pw->pw_name;
	if (name && name_size > 0)
		tms_copy(name, name_size, user);
	if (pass && pass_size > 0)
		pass[0] = 0;
}

static void fill_domain(DOMAIN_INFO_S *dis)
{
	char name[256] = "";
	if (getdomainname(name, sizeof name - 1) != 0 || name[0] == 0 || strcmp(name, "(none)") == 0)
		gethostname(name, sizeof name - 1);
	memset(dis, 0, sizeof *dis);
	tms_copy(dis->domain_name, sizeof dis->domain_name, name);
	dis->account_domain_error = 0;
}

int cfsGetDomainInfo(uint32_t connid, DOMAIN_INFO_S *dis, int32_t *perr, char *err, uint32_t maxerrs)
{
	if (!check_conn(connid, perr, err, maxerrs) || dis == NULL)
		return 0;
	fill_domain(dis);
	return set_err(perr, err, maxerrs, 0, NULL);
}

uint32_t cfsGetLocalDomainInfo(DOMAIN_INFO_S *dis)
{
	if (dis == NULL)
		return ERROR_INVALID_HANDLE;
	fill_domain(dis);
	return 0;
}

int cfsGetBasePath(uint32_t connid, char *path, uint32_t cb, int32_t *perr, char *err, uint32_t maxerrs)
{
	if (!check_conn(connid, perr, err, maxerrs))
		return 0;
	char base[TMS_PATH + 1];
	snprintf(base, sizeof base, "%s/", tms_root());
	if (path == NULL || strlen(base) >= cb)
		return set_err(perr, err, maxerrs, ERROR_INSUFFICIENT_BUFFER, "buffer too small");
	tms_copy(path, cb, base);
	return set_err(perr, err, maxerrs, 0, NULL);
}

/* ---------------- configuration ---------------- */

char *cfsGetConfStringEx(const char *path, const char *section, const char *key, const char *def)
{
	char full[TMS_PATH];
	if (path == NULL)
		return def ? strdup(def) : NULL;
	remote_path(full, path);
	char *value = ini_lookup(full, section, key);
	if (value == NULL && def)
		value = strdup(def);
	return value;
}

int cfsGetIniString(uint32_t connid, const char *path, const char *section, const char *key, const char *def,
		    char *value, uint32_t *pcb, int32_t *perr, char *err, uint32_t maxerrs)
{
	char full[TMS_PATH];
	if (!check_conn(connid, perr, err, maxerrs) || pcb == NULL)
		return 0;
	remote_path(full, path ? path : "");
	char *found = ini_lookup(full, section, key);
	const char *text = found ? found : (def ? def : "");
	if (value && *pcb > 0)
		tms_copy(value, *pcb, text);
	*pcb = (uint32_t)strlen(value ? value : text);
	free(found);
	return set_err(perr, err, maxerrs, 0, NULL);
}

/* ---------------- files ---------------- */

int cfsFileGetTime(uint32_t connid, const char *path, FILETIME *ft, uint32_t *perr, char *err, uint32_t maxerrs)
{
	char full[TMS_PATH];
	struct stat st;
	if (!check_conn(connid, perr, err, maxerrs))
		return 0;
	remote_path(full, path ? path : "");
	if (stat(full, &st) != 0)
		return set_err(perr, err, maxerrs, errno_code(full), "file not found");
	if (ft)
		*ft = mtime_of(&st);
	return set_err(perr, err, maxerrs, 0, NULL);
}

int cfsFileGet(uint32_t connid, const char *remote, const char *local, uint32_t timeout, FILETIME *ft,
	       uint32_t *perr, char *err, uint32_t maxerrs)
{
	char full[TMS_PATH];
	struct stat st;
	if (!check_conn(connid, perr, err, maxerrs))
		return 0;
	remote_path(full, remote ? remote : "");
	if (stat(full, &st) != 0)
		return set_err(perr, err, maxerrs, errno_code(full), "file not found");
	if (!S_ISREG(st.st_mode))
		return set_err(perr, err, maxerrs, ERROR_ACCESS_DENIED, "not a file");
	char dest[TMS_PATH];
	local_path(dest, local ? local : "");
	if (local == NULL || copy_file(full, dest) != 0)
		return set_err(perr, err, maxerrs, ERROR_ACCESS_DENIED, "cannot write the local file");
	if (ft)
		*ft = mtime_of(&st);
	return set_err(perr, err, maxerrs, 0, NULL);
}

int cfsFilePut(uint32_t connid, const char *remote, const char *local, uint32_t timeout,
	       uint32_t *perr, char *err, uint32_t maxerrs)
{
	char full[TMS_PATH];
	if (!check_conn(connid, perr, err, maxerrs))
		return 0;
	remote_path(full, remote ? remote : "");
	char src[TMS_PATH];
	local_path(src, local ? local : "");
	if (local == NULL || access(src, R_OK) != 0)
		return set_err(perr, err, maxerrs, ERROR_FILE_NOT_FOUND, "cannot read the local file");
	if (copy_file(src, full) != 0)
		return set_err(perr, err, maxerrs, ERROR_ACCESS_DENIED, "cannot write the remote file");
	return set_err(perr, err, maxerrs, 0, NULL);
}

int cfsFileDelete(uint32_t connid, const char *path, uint32_t *perr, char *err, uint32_t maxerrs)
{
	char full[TMS_PATH];
	if (!check_conn(connid, perr, err, maxerrs))
		return 0;
	remote_path(full, path ? path : "");
	if (unlink(full) != 0)
		return set_err(perr, err, maxerrs, errno_code(full), "cannot delete the file");
	return set_err(perr, err, maxerrs, 0, NULL);
}

int cfsFileGetPropreties(uint32_t connid, const char *path, CFS_FILE_PROPERTIES *props, uint32_t *perr, char *err,
			 uint32_t maxerrs)
{
	char full[TMS_PATH];
	struct stat st;
	if (!check_conn(connid, perr, err, maxerrs) || props == NULL)
		return 0;
	remote_path(full, path ? path : "");
	if (stat(full, &st) != 0)
		return set_err(perr, err, maxerrs, errno_code(full), "file not found");
	memset(props, 0, sizeof *props);
	props->creation_time = to_filetime(tms_filetime(st.st_ctim.tv_sec, st.st_ctim.tv_nsec));
	props->last_write_time = mtime_of(&st);
	props->attributes = S_ISDIR(st.st_mode) ? FILE_ATTRIBUTE_DIRECTORY : FILE_ATTRIBUTE_ARCHIVE;
	if (access(full, W_OK) != 0)
		props->attributes |= FILE_ATTRIBUTE_READONLY;
	if (S_ISREG(st.st_mode)) {
		FILE *f = fopen(full, "rb");
		uLong crc = crc32(0L, Z_NULL, 0);
		unsigned char buf[65536];
		size_t n;
		while (f && (n = fread(buf, 1, sizeof buf, f)) > 0)
			crc = crc32(crc, buf, (uInt)n);
		if (f)
			fclose(f);
		props->checksum = (uint32_t)crc;
	}
	return set_err(perr, err, maxerrs, 0, NULL);
}

static int cmp_names(const void *a, const void *b)
{
	return strcmp(*(char *const *)a, *(char *const *)b);
}

/* Names in the folder, sorted; NULL when it cannot be read. */
static char **list_dir(const char *dir, const char *pattern, int files_only, int *count)
{
	DIR *d = opendir(dir);
	if (d == NULL)
		return NULL;
	int n = 0, cap = 16;
	char **names = malloc(sizeof(char *) * cap);
	struct dirent *e;
	while ((e = readdir(d)) != NULL) {
		char full[TMS_PATH];
		struct stat st;
		if (strcmp(e->d_name, ".") == 0 || strcmp(e->d_name, "..") == 0)
			continue;
		if (pattern && fnmatch(pattern, e->d_name, FNM_CASEFOLD) != 0)
			continue;
		snprintf(full, sizeof full, "%s/%s", dir, e->d_name);
		if (files_only && (stat(full, &st) != 0 || !S_ISREG(st.st_mode)))
			continue;
		if (n == cap)
			names = realloc(names, sizeof(char *) * (cap *= 2));
		names[n++] = strdup(e->d_name);
	}
	closedir(d);
	qsort(names, n, sizeof names[0], cmp_names);
	*count = n;
	return names;
}

static void free_names(char **names, int n)
{
	for (int i = 0; i < n; i++)
		free(names[i]);
	free(names);
}

/* A count followed by one FFindInfo record a matching file, sorted by name; NULL when the folder
 * is missing or nothing matches. */
void *cfsFFindItems(uint32_t connid, const char *mask, int32_t *perr, char *err, uint32_t maxerrs)
{
	char full[TMS_PATH];
	if (!check_conn(connid, perr, err, maxerrs))
		return NULL;
	remote_path(full, mask ? mask : "");
	char *slash = strrchr(full, '/');
	*slash = 0;
	const char *dir = full[0] ? full : "/";
	int n = 0;
	char **names = list_dir(dir, slash + 1, 1, &n);
	if (names == NULL) {
		set_err(perr, err, maxerrs, ERROR_PATH_NOT_FOUND, "folder not found");
		return NULL;
	}
	set_err(perr, err, maxerrs, n ? 0 : ERROR_FILE_NOT_FOUND, "no file matches");
	uint8_t *block = NULL;
	if (n > 0) {
		block = calloc(1, sizeof(uint32_t) + n * sizeof(FFindInfo));
		*(uint32_t *)block = (uint32_t)n;
		FFindInfo *items = (FFindInfo *)(block + sizeof(uint32_t));
		for (int i = 0; i < n; i++) {
			char path[TMS_PATH];
			struct stat st;
			snprintf(path, sizeof path, "%s/%s", dir, names[i]);
			tms_copy(items[i].fname, sizeof items[i].fname, names[i]);
			if (stat(path, &st) == 0) {
				items[i].attributes = FILE_ATTRIBUTE_ARCHIVE;
				items[i].size = st.st_size;
				items[i].time = mtime_of(&st);
			}
		}
	}
	free_names(names, n);
	return block;
}

/* Zero-terminated names of the folder's entries, an empty name last. */
int cfsDirEnum(uint32_t connid, const char *dirname, char *buf, uint32_t len, uint32_t *perr, char *err, uint32_t maxerrs)
{
	char full[TMS_PATH];
	if (!check_conn(connid, perr, err, maxerrs) || buf == NULL || len == 0)
		return 0;
	remote_path(full, dirname ? dirname : "");
	int n = 0;
	char **names = list_dir(full, NULL, 0, &n);
	if (names == NULL)
		return set_err(perr, err, maxerrs, ERROR_PATH_NOT_FOUND, "folder not found");
	size_t pos = 0;
	int fits = 1;
	for (int i = 0; i < n && fits; i++) {
		size_t l = strlen(names[i]) + 1;
		if (pos + l + 1 > len)
			fits = 0;
		else
			memcpy(buf + pos, names[i], l), pos += l;
	}
	buf[pos] = 0;
	free_names(names, n);
	if (!fits)
		return set_err(perr, err, maxerrs, ERROR_INSUFFICIENT_BUFFER, "the list does not fit");
	return set_err(perr, err, maxerrs, 0, NULL);
}

/* ---------------- edit grab ---------------- */

/* With grab, adds or refreshes "user=now" in the file's holder list and returns the other
 * holders as malloc'ed "client=unixtime" lines (NULL when there are none); without, removes the
 * user and returns NULL. */
char *cfsEditGrab(const char *machine, int grab, const char *fname, const char *user, uint32_t *perr, char *err,
		  uint32_t maxerrs)
{
	char name[TMS_PATH], path[TMS_PATH], line[1024];
	snprintf(name, sizeof name, ".grab/%s#%s", machine ? machine : "", fname ? fname : "");
	for (char *p = name + 6; *p; p++)
		if (*p == '/' || *p == '\\' || *p == ':')
			*p = '_';
	tms_root_path(path, name);
	if (user == NULL)
		user = "";

	size_t cap = 1024, used = 0;
	char *others = malloc(cap);
	others[0] = 0;
	FILE *f = fopen(path, "r");
	while (f && fgets(line, sizeof line, f)) {
		line[strcspn(line, "\r\n")] = 0;
		char *eq = strchr(line, '=');
		if (eq == NULL || ((size_t)(eq - line) == strlen(user) && strncmp(line, user, eq - line) == 0))
			continue;
		size_t l = strlen(line);
		if (used + l + 2 > cap)
			others = realloc(others, cap = (used + l + 2) * 2);
		memcpy(others + used, line, l);
		used += l;
		others[used++] = '\n';
		others[used] = 0;
	}
	if (f)
		fclose(f);

	tms_make_parents(path);
	f = fopen(path, "w");
	if (f) {
		fputs(others, f);
		if (grab)
			fprintf(f, "%s=%u\n", user, (unsigned)time(NULL));
		fclose(f);
	}
	set_err(perr, err, maxerrs, f ? 0 : ERROR_ACCESS_DENIED, "cannot write the grab list");
	if (!grab || used == 0) {
		free(others);
		return NULL;
	}
	return others;
}
