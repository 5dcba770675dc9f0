/* Stand-in for the TM server's client libraries (tmconn.dll, cfshare.dll): shared helpers.
 * The server is played by a local folder whose root is $TMSTUB_ROOT (default ./tmserver). */
#ifndef TMSTUB_H
#define TMSTUB_H

#include <stdint.h>
#include <stddef.h>

#define TMS_PATH 4096

/* The server folder's root, made absolute, without a trailing '/'. */
const char *tms_root(void);
/* Joins the root and a name below it. */
void tms_root_path(char *out, const char *name);
/* Copies at most cap-1 bytes and always terminates (cap > 0). */
void tms_copy(char *dst, size_t cap, const char *src);
/* Creates every missing folder above the file path. */
int tms_make_parents(const char *path);
/* Unix seconds and nanoseconds to a UTC FILETIME value. */
uint64_t tms_filetime(int64_t sec, long nsec);
/* Formats a Unix time as local "DD.MM.YYYY HH:MM:SS". */
void tms_format_time(char *out, size_t cap, int64_t t);

#endif
