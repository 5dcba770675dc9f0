/* Stand-in for the TM server's client library tmconn.dll, built as libtmconn.so.
 * Points come from the plain text table <root>/points.txt, one point a line:
 *   channel rtu point kind value flags name...
 * kind is CH (a channel's name), RTU (an RTU's name), S (status), A (analog) or C (accumulator).
 * Lines starting with '#' are comments. Commands and set values are written back to the table,
 * changing only the value of the row set; registered events are appended to <root>/events.log.
 * Each of these three answers is also handed to the connection's callback, on the caller's
 * thread, as the text of the row or event written. Licence and key checks always refuse. */
#include "tmstub.h"

#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>

#define MAX_CONN 64
#define MAX_LINES 20000
#define LINE_LEN 512

#define TM_CHANNEL 0x9000
#define TM_RTU 0x9001
#define TM_STATUS 0x8000
#define TM_ANALOG 0x8001
#define TM_ACCUM 0x8002

#define UNRELIABLE_HDW 0x1

#pragma pack(push, 1)
typedef struct { int16_t ch, rtu, point; } TAdrTm;
typedef struct { int16_t status; int32_t flags; } TStatusPoint;
typedef struct { float value; int32_t flags; } TValuePoint; /* TAnalogPoint and TAccumPoint */
typedef struct {
	char date_time[24];
	uint16_t id;
	int16_t ch, rtu, point;
	char text[64];
} TEvent;
/* The answer of a list read by type: one a point asked for; name lies in the same block. */
typedef struct {
	char *name;
	uint8_t cp_flags, res1;
	uint16_t type, ch, rtu, point;
	uint32_t tm_flags;
	uint16_t tm_s2, tm_flags2;
	uint32_t tm_local_ut, tm_remote_ut;
	uint16_t tm_local_ms, tm_remote_ms;
} TCommonPoint;
#pragma pack(pop)

typedef void (*callback_t)(int size, void *buf, void *param);

static int conn_open[MAX_CONN + 1];
static callback_t conn_cb[MAX_CONN + 1];
static void *conn_param[MAX_CONN + 1];
static int conn_last;

/* One line of the point table; raw holds comments and lines that do not parse. The value's text
 * lies in raw from value_at to value_end. */
typedef struct {
	int is_point;
	int ch, rtu, point;
	char kind[8];
	double value;
	long flags;
	char name[256];
	char raw[LINE_LEN];
	int value_at, value_end;
} row_t;

typedef struct {
	int count;
	row_t *rows;
} table_t;

static void table_path(char *out) { tms_root_path(out, "points.txt"); }

static int table_load(table_t *t)
{
	char path[TMS_PATH], line[LINE_LEN];
	table_path(path);
	t->count = 0;
	t->rows = calloc(MAX_LINES, sizeof(row_t));
	FILE *f = fopen(path, "r");
	if (f == NULL || t->rows == NULL) {
		if (f) fclose(f);
		return -1;
	}
	while (t->count < MAX_LINES && fgets(line, sizeof line, f)) {
		row_t *r = &t->rows[t->count++];
		line[strcspn(line, "\r\n")] = 0;
		tms_copy(r->raw, sizeof r->raw, line);
		int used = 0;
		if (line[0] != '#' &&
		    sscanf(line, "%d %d %d %7s %n%lf%n %li %n", &r->ch, &r->rtu, &r->point, r->kind, &r->value_at, &r->value,
			   &r->value_end, &r->flags, &used) >= 6) {
			r->is_point = 1;
			tms_copy(r->name, sizeof r->name, line + used);
		}
	}
	fclose(f);
	return 0;
}

/* Puts a new value into the row's text, in the fewest digits that read back as the same float. */
static void row_set_value(row_t *r, double value)
{
	char num[32], rest[LINE_LEN];
	for (int digits = 1; digits <= 17; digits++) {
		snprintf(num, sizeof num, "%.*g", digits, value);
		if ((float)strtod(num, NULL) == (float)value)
			break;
	}
	r->value = value;
	tms_copy(rest, sizeof rest, r->raw + r->value_end);
	snprintf(r->raw + r->value_at, sizeof r->raw - r->value_at, "%s%s", num, rest);
	r->value_end = r->value_at + (int)strlen(num);
}

static void table_save(table_t *t)
{
	char path[TMS_PATH], tmp[TMS_PATH + 8];
	table_path(path);
	snprintf(tmp, sizeof tmp, "%s.tmp", path);
	FILE *f = fopen(tmp, "w");
	if (f == NULL)
		return;
	for (int i = 0; i < t->count; i++)
		fprintf(f, "%s\n", t->rows[i].raw);
	fclose(f);
	rename(tmp, path);
}

static void table_free(table_t *t) { free(t->rows); t->rows = NULL; }

static const char *kind_of(unsigned type)
{
	switch (type) {
	case TM_CHANNEL: return "CH";
	case TM_RTU: return "RTU";
	case TM_STATUS: return "S";
	case TM_ANALOG: return "A";
	case TM_ACCUM: return "C";
	default: return "";
	}
}

static row_t *find(table_t *t, const char *kind, int ch, int rtu, int point)
{
	for (int i = 0; i < t->count; i++) {
		row_t *r = &t->rows[i];
		if (!r->is_point || strcmp(r->kind, kind) != 0 || r->ch != ch)
			continue;
		if (strcmp(kind, "CH") == 0)
			return r;
		if (r->rtu != rtu)
			continue;
		if (strcmp(kind, "RTU") == 0 || r->point == point)
			return r;
	}
	return NULL;
}

static int is_open(int cid) { return cid > 0 && cid <= MAX_CONN && conn_open[cid]; }

/* Hands an answer that changed the server's data to the connection's callback. */
static void answer(int cid, const char *text)
{
	if (conn_cb[cid] != NULL && text[0] != 0)
		conn_cb[cid]((int)strlen(text), (void *)text, conn_param[cid]);
}

/* ---------------- connection ---------------- */

int tmcConnect(const char *server, const char *pipe, const char *user, callback_t cb, void *param)
{
	for (int i = 0; i < MAX_CONN; i++) {
		conn_last = conn_last % MAX_CONN + 1;
		if (!conn_open[conn_last]) {
			conn_open[conn_last] = 1;
			conn_cb[conn_last] = cb;
			conn_param[conn_last] = param;
			return conn_last;
		}
	}
	return 0;
}

void tmcDisconnect(int cid)
{
	if (is_open(cid))
		conn_open[cid] = 0;
}

int tmcConnState(int cid) { return is_open(cid) ? 0 : 1; }

int tmcReconnectCount(int cid) { return 0; }

/* The cfs handle of a connection; libcfshare.so accepts any non-zero handle. */
unsigned int tmcGetCfsHandle(int cid) { return is_open(cid) ? (unsigned int)cid : 0; }

void tmcFreeMemory(void *p) { free(p); }

/* ---------------- licence and key: always refused ---------------- */

int tmcGetServerFeature(unsigned int cid, unsigned int feat) { return 0; }

int tmcKeyReadScratchPad(uint32_t key_type, uint32_t port, int *key_id, uint8_t *pad) { return 0; }

int tmcKeyReadSubkey(uint32_t key_type, uint32_t port, int *key_id, char *password, char *signature,
		     uint8_t sub_key_num, char *sub_key)
{
	return 0;
}

/* ---------------- time ---------------- */

short tmcSystemTime(int cid, char *buf, void *tm)
{
	if (buf)
		tms_format_time(buf, 20, (int64_t)time(NULL));
	return 1;
}

void Utime2Str(int32_t utime, char *buf)
{
	if (buf)
		tms_format_time(buf, 100, utime);
}

/* ---------------- point values ---------------- */

/* Fills one status reading; an unknown address, or no connection, reads as unreliable. */
static int read_status(int cid, table_t *t, const TAdrTm *a, TStatusPoint *p)
{
	row_t *r = is_open(cid) ? find(t, "S", a->ch, a->rtu, a->point) : NULL;
	p->status = r ? (int16_t)r->value : 0;
	p->flags = r ? (int32_t)r->flags : UNRELIABLE_HDW;
	return r != NULL;
}

static void read_values(int cid, const char *kind, short n, const TAdrTm *adr, TValuePoint *res)
{
	table_t t;
	table_load(&t);
	for (int i = 0; i < n; i++) {
		row_t *r = is_open(cid) ? find(&t, kind, adr[i].ch, adr[i].rtu, adr[i].point) : NULL;
		res[i].value = r ? (float)r->value : 0;
		res[i].flags = r ? (int32_t)r->flags : UNRELIABLE_HDW;
	}
	table_free(&t);
}

void tmcStatusByListEx(int cid, short n, const TAdrTm *adr, TStatusPoint *res, uint32_t unix_time)
{
	table_t t;
	table_load(&t);
	for (int i = 0; i < n; i++)
		read_status(cid, &t, &adr[i], &res[i]);
	table_free(&t);
}

short tmcStatusFullEx(int cid, short ch, short rtu, short point, TStatusPoint *res, uint32_t unix_time)
{
	TAdrTm a = { ch, rtu, point };
	table_t t;
	table_load(&t);
	int found = read_status(cid, &t, &a, res);
	table_free(&t);
	return (short)found;
}

void tmcAnalogByList(int cid, short n, const TAdrTm *adr, TValuePoint *res, uint32_t unix_time, short retro)
{
	read_values(cid, "A", n, adr, res);
}

void tmcAccumByList(int cid, short n, const TAdrTm *adr, TValuePoint *res, uint32_t unix_time)
{
	read_values(cid, "C", n, adr, res);
}

/* One block of n TCommonPoint, each name after them in the same block, freed by tmcFreeMemory.
 * The S2 value is the table's value as a whole number; both times are the table's last change. */
void *tmcTMValuesByListEx(int cid, uint16_t type, uint8_t qflags, uint32_t n, const TAdrTm *adr)
{
	if (!is_open(cid) || adr == NULL || n == 0)
		return NULL;
	char path[TMS_PATH];
	struct stat st;
	table_path(path);
	if (stat(path, &st) != 0)
		memset(&st, 0, sizeof st);
	table_t t;
	table_load(&t);
	row_t **found = calloc(n, sizeof(row_t *));
	size_t names = 0;
	for (uint32_t i = 0; i < n; i++) {
		found[i] = find(&t, kind_of(type), adr[i].ch, adr[i].rtu, adr[i].point);
		names += (found[i] ? strlen(found[i]->name) : 0) + 1;
	}
	TCommonPoint *res = calloc(1, n * sizeof(TCommonPoint) + names);
	char *text = (char *)(res + n);
	for (uint32_t i = 0; i < n; i++) {
		row_t *r = found[i];
		TCommonPoint *p = &res[i];
		p->name = text;
		strcpy(text, r ? r->name : "");
		text += strlen(text) + 1;
		p->type = type;
		p->ch = (uint16_t)adr[i].ch;
		p->rtu = (uint16_t)adr[i].rtu;
		p->point = (uint16_t)adr[i].point;
		p->tm_flags = r ? (uint32_t)r->flags : UNRELIABLE_HDW;
		if (r == NULL)
			continue;
		p->tm_s2 = (uint16_t)(int)r->value;
		p->tm_local_ut = p->tm_remote_ut = (uint32_t)st.st_mtim.tv_sec;
		p->tm_local_ms = p->tm_remote_ms = (uint16_t)(st.st_mtim.tv_nsec / 1000000);
	}
	free(found);
	table_free(&t);
	return res;
}

/* ---------------- objects ---------------- */

static int cmp_u16(const void *a, const void *b)
{
	return (int)*(const uint16_t *)a - (int)*(const uint16_t *)b;
}

/* Ids at the level being listed, ascending, from the start value on, without repeats. */
uint8_t tmcEnumObjects(int cid, uint16_t type, uint8_t count, uint16_t *buf, short ch, short rtu, short point)
{
	if (!is_open(cid) || buf == NULL)
		return 0;
	table_t t;
	table_load(&t);
	uint16_t *ids = malloc(sizeof(uint16_t) * (t.count + 1));
	int n = 0;
	for (int i = 0; i < t.count; i++) {
		row_t *r = &t.rows[i];
		if (!r->is_point)
			continue;
		int id;
		if (type == TM_CHANNEL)
			id = r->ch >= ch ? r->ch : -1;
		else if (type == TM_RTU)
			id = (r->ch == ch && strcmp(r->kind, "CH") != 0 && r->rtu >= rtu) ? r->rtu : -1;
		else
			id = (r->ch == ch && r->rtu == rtu && strcmp(r->kind, kind_of(type)) == 0 && r->point >= point) ? r->point : -1;
		if (id >= 0)
			ids[n++] = (uint16_t)id;
	}
	qsort(ids, n, sizeof ids[0], cmp_u16);
	int out = 0;
	for (int i = 0; i < n && out < count; i++)
		if (out == 0 || buf[out - 1] != ids[i])
			buf[out++] = ids[i];
	free(ids);
	table_free(&t);
	return (uint8_t)out;
}

short tmcGetObjectName(int cid, uint16_t type, short ch, short rtu, short point, char *buf, int buflen)
{
	if (!is_open(cid))
		return 0;
	table_t t;
	table_load(&t);
	row_t *r = find(&t, kind_of(type), ch, rtu, point);
	if (r && buf && buflen > 0)
		tms_copy(buf, (size_t)buflen, r->name);
	table_free(&t);
	return r ? 1 : 0;
}

/* ---------------- commands ---------------- */

/* Sets a known status point to the command's state; 1 on success, 0 for an unknown address,
 * -5 (no TM source) without a connection. */
short tmcControlByStatus(int cid, short ch, short rtu, short point, short cmd)
{
	if (!is_open(cid))
		return -5;
	table_t t;
	table_load(&t);
	row_t *r = find(&t, "S", ch, rtu, point);
	if (r) {
		row_set_value(r, cmd ? 1 : 0);
		table_save(&t);
		answer(cid, r->raw);
	}
	table_free(&t);
	return r ? 1 : 0;
}

short tmcSetAnalog(int cid, short ch, short rtu, short point, float value, const char *date_time)
{
	if (!is_open(cid))
		return 0;
	table_t t;
	table_load(&t);
	row_t *r = find(&t, "A", ch, rtu, point);
	if (r) {
		row_set_value(r, value);
		table_save(&t);
		answer(cid, r->raw);
	}
	table_free(&t);
	return r ? 1 : 0;
}

void tmcRegEvent(int cid, const TEvent *ev)
{
	char path[TMS_PATH], now[32], when[25], text[65], line[LINE_LEN];
	if (!is_open(cid) || ev == NULL)
		return;
	tms_root_path(path, "events.log");
	memcpy(when, ev->date_time, 24);
	when[24] = 0;
	memcpy(text, ev->text, 64);
	text[64] = 0;
	if (when[0] == 0) {
		tms_format_time(now, sizeof now, (int64_t)time(NULL));
		tms_copy(when, sizeof when, now);
	}
	FILE *f = fopen(path, "a");
	if (f == NULL)
		return;
	snprintf(line, sizeof line, "%s;%u;%d;%d;%d;%s", when, ev->id, ev->ch, ev->rtu, ev->point, text);
	fprintf(f, "%s\n", line);
	fclose(f);
	answer(cid, line);
}
