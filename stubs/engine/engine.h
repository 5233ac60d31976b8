/* Plain stand-in for the native rendering/conversion engine ZalnoLinEngine, which is not part of
 * this source. It implements every export NativeMethods.cs imports and computes each answer from
 * its input in the plainest form the callers need; it is not the real renderer. Offsets that cross
 * the ABI count UTF-16 code units of the C# string. Shared declarations of the stand-in's files. */
#ifndef ZALNOLIN_ENGINE_STANDIN_H
#define ZALNOLIN_ENGINE_STANDIN_H
#include <stddef.h>
#include <stdint.h>

#define EXPORT __attribute__((visibility("default")))

typedef struct { char *p; size_t n, cap; long u16; } buf; /* u16: UTF-16 length of the content */
typedef struct { int32_t status, mode; buf b; } result;

void bput(buf *b, const char *s, size_t n);
void bputs(buf *b, const char *s);
void bputc(buf *b, char c);
void bprintf(buf *b, const char *fmt, ...);
void besc(buf *b, const char *s, size_t n);      /* HTML text/attribute escaping */
void bjson(buf *b, const char *s, size_t n);     /* a quoted JSON string */
result *ok(buf b);
result *fail(const char *msg);
const char *S(const uint8_t *p);                 /* NULL with count 0 becomes "" */
int u8len(unsigned char c);                      /* bytes of the UTF-8 sequence led by c */
long u16len(const char *s, size_t n);
size_t u8at(const char *s, size_t n, long u16);  /* byte offset of a UTF-16 offset */
int json_int(const char *j, size_t n, const char *key, int dflt);
buf json_str(const char *j, size_t n, const char *key); /* decoded, empty when absent */
void page_open(buf *b, int theme, const char *title, size_t tn);
void page_close(buf *b);
void md_escape(buf *b, const char *s, size_t n, int context, int atLineStart, long sel[4]);
/* outline (optional) collects the headings as outline JSON entries */
void md_render(buf *b, const char *s, size_t n, int spans, long base, int frontMatter, buf *outline);
void outline_entry(buf *b, int *k, int level, const char *title, size_t tn, long loc, long len);
void decode(buf *b, const char *s, const char *e); /* HTML/XML entities decoded */
const char *find_ci(const char *s, const char *e, const char *needle, size_t k);
void html_entity(buf *b, const char **s, const char *e); /* decodes one &..; or copies '&' */
/* lt: the '<' of <hN; gt: after its '>'; cl: the '<' of </hN>; end: after that tag's '>' */
typedef void (*heading_fn)(void *ctx, const char *s, int level, size_t lt, size_t gt, size_t cl, size_t end);
void html_headings(const char *s, size_t n, heading_fn fn, void *ctx);
void html_text(buf *b, const char *s, size_t n); /* tags stripped, entities decoded, spaces collapsed */
const char *attr(const char *s, const char *e, const char *name, size_t *len); /* in tag [s,e) */
int in_list(const char *list, const char *w, size_t n); /* w among space-separated words */
int ieq(const char *a, const char *b, size_t n); /* case-insensitive prefix match of n bytes */

#endif
