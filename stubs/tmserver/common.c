/* Stand-in for the TM server's client libraries (tmconn.dll, cfshare.dll): shared helpers. */
#include "tmstub.h"

#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>

const char *tms_root(void)
{
	static char root[TMS_PATH];
	const char *env = getenv("TMSTUB_ROOT");
	if (env == NULL || *env == 0)
		env = "tmserver";
	if (realpath(env, root) == NULL)
		tms_copy(root, sizeof root, env);
	size_t n = strlen(root);
	while (n > 1 && root[n - 1] == '/')
		root[--n] = 0;
	return root;
}

void tms_root_path(char *out, const char *name)
{
	snprintf(out, TMS_PATH, "%s/%s", tms_root(), name);
}

void tms_copy(char *dst, size_t cap, const char *src)
{
	if (dst == NULL || cap == 0)
		return;
	if (src == NULL)
		src = "";
	size_t n = strlen(src);
	if (n >= cap)
		n = cap - 1;
	memcpy(dst, src, n);
	dst[n] = 0;
}

int tms_make_parents(const char *path)
{
	char buf[TMS_PATH];
	tms_copy(buf, sizeof buf, path);
	for (char *p = buf + 1; *p; p++) {
		if (*p != '/')
			continue;
		*p = 0;
		if (mkdir(buf, 0777) != 0 && errno != EEXIST)
			return -1;
		*p = '/';
	}
	return 0;
}

uint64_t tms_filetime(int64_t sec, long nsec)
{
	return (uint64_t)(sec + 11644473600LL) * 10000000ULL + (uint64_t)(nsec / 100);
}

void tms_format_time(char *out, size_t cap, int64_t t)
{
	time_t tt = (time_t)t;
	struct tm tmv;
	localtime_r(&tt, &tmv);
	strftime(out, cap, "%d.%m.%Y %H:%M:%S", &tmv);
}
