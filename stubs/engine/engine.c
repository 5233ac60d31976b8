/* Plain stand-in for the native rendering/conversion engine ZalnoLinEngine, which is not part of
 * this source. It is not the real renderer: each export computes its answer from its input in the
 * plainest form that lets the callers in ZalnoLin.Interop and the app do their job.
 * This file: buffers, results, JSON, mode detection, rendering, Markdown escaping, rich paste. */
#include "engine.h"
#include <ctype.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* ---- buffers and results ---- */

void bput(buf *b, const char *s, size_t n)
{
  if (b->n + n + 1 > b->cap) {
    b->cap = (b->n + n + 1) * 2;
    b->p = realloc(b->p, b->cap);
  }
  if (n) memcpy(b->p + b->n, s, n);
  b->n += n;
  b->p[b->n] = 0;
  b->u16 += u16len(s, n);
}
void bputs(buf *b, const char *s) { bput(b, s, strlen(s)); }
void bputc(buf *b, char c) { bput(b, &c, 1); }
void bprintf(buf *b, const char *fmt, ...)
{
  char tmp[256];
  va_list ap;
  va_start(ap, fmt);
  int k = vsnprintf(tmp, sizeof tmp, fmt, ap);
  va_end(ap);
  bput(b, tmp, (size_t)k < sizeof tmp ? (size_t)k : sizeof tmp - 1);
}

void besc(buf *b, const char *s, size_t n)
{
  size_t from = 0;
  for (size_t i = 0; i < n; i++) {
    const char *r = s[i] == '&' ? "&amp;" : s[i] == '<' ? "&lt;" : s[i] == '>' ? "&gt;"
           : s[i] == '"' ? "&quot;" : NULL;
    if (!r) continue;
    bput(b, s + from, i - from);
    bputs(b, r);
    from = i + 1;
  }
  bput(b, s + from, n - from);
}

void bjson(buf *b, const char *s, size_t n)
{
  bputc(b, '"');
  for (size_t i = 0; i < n; i++) {
    unsigned char c = (unsigned char)s[i];
    if (c == '"' || c == '\\') { bputc(b, '\\'); bputc(b, (char)c); }
    else if (c == '\n') bputs(b, "\\n");
    else if (c == '\r') bputs(b, "\\r");
    else if (c == '\t') bputs(b, "\\t");
    else if (c < 0x20) bprintf(b, "\\u%04x", c);
    else bputc(b, (char)c);
  }
  bputc(b, '"');
}

result *ok(buf b)
{
  result *r = calloc(1, sizeof *r);
  r->b = b;
  return r;
}

result *fail(const char *msg)
{
  buf b = {0};
  bputs(&b, msg);
  result *r = ok(b);
  r->status = 1;
  return r;
}

const char *S(const uint8_t *p) { return p ? (const char *)p : ""; }

int u8len(unsigned char c) { return c >= 0xF0 ? 4 : c >= 0xE0 ? 3 : c >= 0xC0 ? 2 : 1; }

long u16len(const char *s, size_t n)
{
  long k = 0;
  for (size_t i = 0; i < n; i++) {
    unsigned char c = (unsigned char)s[i];
    if ((c & 0xC0) != 0x80) k += c >= 0xF0 ? 2 : 1;
  }
  return k;
}

size_t u8at(const char *s, size_t n, long u16)
{
  size_t i = 0;
  long k = 0;
  while (i < n && k < u16) {
    int l = u8len((unsigned char)s[i]);
    k += l == 4 ? 2 : 1;
    i += l;
  }
  return i < n ? i : n;
}

int ieq(const char *a, const char *b, size_t n)
{
  for (size_t i = 0; i < n; i++)
    if (tolower((unsigned char)a[i]) != tolower((unsigned char)b[i])) return 0;
  return 1;
}

int in_list(const char *list, const char *w, size_t n)
{
  for (const char *p = list; *p; p += strcspn(p, " "), p += *p == ' ')
    if (strcspn(p, " ") == n && ieq(p, w, n)) return 1;
  return 0;
}

/* ---- JSON options: flat objects with known camelCase keys ---- */

static const char *json_find(const char *j, size_t n, const char *key)
{
  size_t kl = strlen(key);
  for (size_t i = 0; i + kl + 2 <= n; i++) {
    if (j[i] != '"' || strncmp(j + i + 1, key, kl) != 0 || j[i + 1 + kl] != '"') continue;
    i += kl + 2;
    while (i < n && (j[i] == ' ' || j[i] == ':')) i++;
    return i < n ? j + i : NULL;
  }
  return NULL;
}

int json_int(const char *j, size_t n, const char *key, int dflt)
{
  const char *v = json_find(j, n, key);
  if (!v) return dflt;
  if (*v == 't') return 1;
  if (*v == 'f') return 0;
  return isdigit((unsigned char)*v) || *v == '-' ? atoi(v) : dflt;
}

static void put_utf8(buf *b, unsigned long cp)
{
  char t[4];
  if (cp < 0x80) { t[0] = (char)cp; bput(b, t, 1); }
  else if (cp < 0x800) { t[0] = (char)(0xC0 | cp >> 6); t[1] = (char)(0x80 | (cp & 63)); bput(b, t, 2); }
  else if (cp < 0x10000) {
    t[0] = (char)(0xE0 | cp >> 12); t[1] = (char)(0x80 | (cp >> 6 & 63)); t[2] = (char)(0x80 | (cp & 63));
    bput(b, t, 3);
  } else {
    t[0] = (char)(0xF0 | cp >> 18); t[1] = (char)(0x80 | (cp >> 12 & 63));
    t[2] = (char)(0x80 | (cp >> 6 & 63)); t[3] = (char)(0x80 | (cp & 63));
    bput(b, t, 4);
  }
}

buf json_str(const char *j, size_t n, const char *key)
{
  buf b = {0};
  bput(&b, "", 0);
  const char *v = json_find(j, n, key), *e = j + n;
  if (!v || *v != '"') return b;
  for (v++; v < e && *v != '"'; v++) {
    if (*v != '\\' || v + 1 >= e) { bputc(&b, *v); continue; }
    char c = *++v;
    if (c == 'n') bputc(&b, '\n');
    else if (c == 't') bputc(&b, '\t');
    else if (c == 'r') bputc(&b, '\r');
    else if (c == 'u' && v + 4 < e) {
      unsigned long cp = strtoul((char[]){v[1], v[2], v[3], v[4], 0}, NULL, 16);
      v += 4;
      if (cp >= 0xD800 && cp < 0xDC00 && v + 6 < e && v[1] == '\\' && v[2] == 'u') {
        unsigned long lo = strtoul((char[]){v[3], v[4], v[5], v[6], 0}, NULL, 16);
        cp = 0x10000 + ((cp - 0xD800) << 10) + (lo - 0xDC00);
        v += 6;
      }
      put_utf8(&b, cp);
    } else bputc(&b, c);
  }
  return b;
}

/* ---- HTML helpers ---- */

void html_entity(buf *b, const char **sp, const char *e)
{
  static const char *names[][2] = {
    {"amp", "&"}, {"lt", "<"}, {"gt", ">"}, {"quot", "\""}, {"apos", "'"}, {"nbsp", "\xC2\xA0"},
  };
  const char *s = *sp, *semi = s + 1;
  while (semi < e && semi - s < 12 && *semi != ';') semi++;
  if (semi < e && *semi == ';') {
    size_t n = (size_t)(semi - s - 1);
    if (n > 1 && s[1] == '#') {
      unsigned long cp = s[2] == 'x' || s[2] == 'X' ? strtoul(s + 3, NULL, 16) : strtoul(s + 2, NULL, 10);
      if (cp) { put_utf8(b, cp); *sp = semi + 1; return; }
    }
    for (size_t k = 0; k < sizeof names / sizeof *names; k++)
      if (strlen(names[k][0]) == n && strncmp(s + 1, names[k][0], n) == 0) {
        bputs(b, names[k][1]);
        *sp = semi + 1;
        return;
      }
  }
  bputc(b, '&');
  *sp = s + 1;
}

void html_text(buf *b, const char *s, size_t n)
{
  const char *e = s + n;
  int space = 0;
  size_t start = b->n;
  while (s < e) {
    if (*s == '<') {
      const char *g = memchr(s, '>', (size_t)(e - s));
      s = g ? g + 1 : e;
      continue;
    }
    if (isspace((unsigned char)*s)) { space = 1; s++; continue; }
    if (space && b->n > start) bputc(b, ' ');
    space = 0;
    if (*s == '&') html_entity(b, &s, e);
    else bputc(b, *s++);
  }
}

void decode(buf *b, const char *s, const char *e)
{
  while (s < e) {
    if (*s == '&') html_entity(b, &s, e);
    else bputc(b, *s++);
  }
}

const char *find_ci(const char *s, const char *e, const char *needle, size_t k)
{
  for (; s + k <= e; s++)
    if (ieq(s, needle, k)) return s;
  return NULL;
}

static const char *skip_to(const char *s, const char *e, const char *needle)
{
  const char *f = find_ci(s, e, needle, strlen(needle));
  return f ? f + strlen(needle) : e;
}

void html_headings(const char *s, size_t n, heading_fn fn, void *ctx)
{
  const char *p = s, *e = s + n;
  while (p < e) {
    if (*p != '<') { p++; continue; }
    if (e - p >= 4 && strncmp(p, "<!--", 4) == 0) { p = skip_to(p + 4, e, "-->"); continue; }
    if (e - p >= 7 && ieq(p, "<script", 7)) { p = skip_to(p + 7, e, "</script"); continue; }
    if (e - p >= 6 && ieq(p, "<style", 6)) { p = skip_to(p + 6, e, "</style"); continue; }
    if (e - p >= 4 && (p[1] == 'h' || p[1] == 'H') && p[2] >= '1' && p[2] <= '6'
      && (p[3] == '>' || isspace((unsigned char)p[3]) || p[3] == '/')) {
      char close[5] = {'<', '/', 'h', p[2], 0};
      const char *gt = memchr(p, '>', (size_t)(e - p));
      if (!gt) return;
      const char *cl = skip_to(gt + 1, e, close);
      if (cl == e) { p = gt + 1; continue; }
      cl -= 4;
      const char *end = memchr(cl, '>', (size_t)(e - cl));
      end = end ? end + 1 : e;
      fn(ctx, s, p[2] - '0', (size_t)(p - s), (size_t)(gt + 1 - s), (size_t)(cl - s), (size_t)(end - s));
      p = end;
      continue;
    }
    p++;
  }
}

void page_open(buf *b, int theme, const char *title, size_t tn)
{
  bputs(b, "<!DOCTYPE html>\n<html>\n<head>\n<meta charset=\"utf-8\">\n");
  if (title) { bputs(b, "<title>"); besc(b, title, tn); bputs(b, "</title>\n"); }
  bprintf(b, "<style>:root{color-scheme:%s}</style>\n</head>\n<body>\n",
      theme == 1 ? "light" : theme == 2 ? "dark" : "light dark");
}

void page_close(buf *b) { bputs(b, "</body>\n</html>\n"); }

/* ---- ABI ---- */

EXPORT uint32_t brarinix_engine_abi_version(void) { return 12; }
EXPORT int32_t brarinix_engine_result_status(void *r) { return ((result *)r)->status; }
EXPORT int32_t brarinix_engine_result_render_mode(void *r) { return ((result *)r)->mode; }
EXPORT intptr_t brarinix_engine_result_length(void *r) { return (intptr_t)((result *)r)->b.n; }
EXPORT const uint8_t *brarinix_engine_result_bytes(void *r) { return (const uint8_t *)((result *)r)->b.p; }
EXPORT void brarinix_engine_result_free(void *r)
{
  if (!r) return;
  free(((result *)r)->b.p);
  free(r);
}

/* ---- mode detection ---- */

enum { AUTO, PLAIN, MARKDOWN, MERMAID, HTML, SVG, JSON, XML, PHP, EML, YAML, ASCII = 100 };

static const char *skip_ws(const char *s, const char *e)
{
  while (s < e && isspace((unsigned char)*s)) s++;
  return s;
}

static int balanced_json(const char *s, const char *e)
{
  int depth = 0, str = 0;
  for (; s < e; s++) {
    if (str) { if (*s == '\\') s++; else if (*s == '"') str = 0; continue; }
    if (*s == '"') str = 1;
    else if (*s == '{' || *s == '[') depth++;
    else if (*s == '}' || *s == ']') {
      if (--depth < 0) return 0;
      if (depth == 0) return skip_ws(s + 1, e) == e;
    }
  }
  return 0;
}

static int is_mermaid(const char *s, const char *e)
{
  while (s < e && s + 2 <= e && s[0] == '%' && s[1] == '%') { /* comment lines */
    while (s < e && *s != '\n') s++;
    s = skip_ws(s, e);
  }
  const char *w = s;
  while (s < e && !isspace((unsigned char)*s) && *s != ';' && *s != ':') s++;
  size_t n = (size_t)(s - w);
  const char *eol = s;
  while (eol < e && *eol != '\n') eol++;
  const char *r = skip_ws(s, eol), *re = r;
  while (re < eol && !isspace((unsigned char)*re) && *re != ';') re++;
  int rest = r < eol && *r != ';' && !in_list("td tb bt rl lr showdata title horizontal vertical", r, (size_t)(re - r));
  return !rest && in_list("graph flowchart gitgraph pie xychart-beta sequencediagram "
    "classdiagram classdiagram-v2 statediagram statediagram-v2 erdiagram journey gantt mindmap timeline "
    "requirementdiagram quadrantchart block-beta", w, n);
}

static int is_eml(const char *s, const char *e)
{
  int known = 0;
  while (s < e) {
    const char *eol = s;
    while (eol < e && *eol != '\n') eol++;
    const char *le = eol > s && eol[-1] == '\r' ? eol - 1 : eol;
    if (le == s) return known > 0;
    if (*s == ' ' || *s == '\t') { s = eol + 1; continue; }
    const char *c = s;
    while (c < le && (isalnum((unsigned char)*c) || *c == '-')) c++;
    if (c == s || c >= le || *c != ':') return 0;
    known += in_list("from to subject date message-id mime-version received", s, (size_t)(c - s));
    s = eol + 1;
  }
  return 0;
}

static int line_is_markdown(const char *s, const char *le)
{
  size_t n = (size_t)(le - s);
  const char *h = s;
  while (h < le && *h == '#') h++;
  if (h > s && h - s <= 6 && h < le && *h == ' ') return 1;
  if (n >= 2 && (*s == '-' || *s == '*' || *s == '+' || *s == '>') && s[1] == ' ') return 1;
  if (n >= 3 && (strncmp(s, "```", 3) == 0 || strncmp(s, "~~~", 3) == 0)) return 1;
  const char *d = s;
  while (d < le && isdigit((unsigned char)*d)) d++;
  if (d > s && d + 1 < le && *d == '.' && d[1] == ' ') return 1;
  for (const char *p = s; p + 1 < le; p++)
    if (p[0] == ']' && p[1] == '(' && memchr(s, '[', (size_t)(p - s)) && memchr(p, ')', (size_t)(le - p))) return 1;
  return 0;
}

static int detect(const char *s, size_t n)
{
  const char *e = s + n;
  s = skip_ws(s, e);
  size_t left = (size_t)(e - s);
  if (left == 0) return PLAIN;
  if (left >= 5 && ieq(s, "<?php", 5)) return PHP;
  if (*s == '<') {
    const char *p = s;
    if (left >= 5 && ieq(p, "<?xml", 5)) { p = skip_to(p, e, "?>"); p = skip_ws(p, e); }
    while (e - p >= 4 && strncmp(p, "<!--", 4) == 0) p = skip_ws(skip_to(p, e, "-->"), e);
    if (e - p >= 4 && ieq(p, "<svg", 4)) return SVG;
    if ((e - p >= 14 && ieq(p, "<!doctype html", 14)) || (e - p >= 5 && ieq(p, "<html", 5))) return HTML;
    const char *t = p + 1, *te = t;
    while (te < e && isalnum((unsigned char)*te)) te++;
    if (te < e && *te && strchr("> /\n", *te) && in_list("head body div p h1 h2 h3 h4 h5 h6 span table ul ol li a img "
        "section article meta link script style br pre main header footer nav title b i em strong", t, (size_t)(te - t)))
      return HTML;
    if (p < e - 1 && (isalpha((unsigned char)p[1]) || p != s)) return XML;
  }
  if ((*s == '{' || *s == '[') && balanced_json(s, e)) return JSON;
  if (is_mermaid(s, e)) return MERMAID;
  if (is_eml(s, e)) return EML;
  int keys = 0, other = 0, first = 1, yaml_start = 0;
  for (const char *l = s; l < e;) {
    const char *eol = l;
    while (eol < e && *eol != '\n') eol++;
    const char *le = eol > l && eol[-1] == '\r' ? eol - 1 : eol;
    if (line_is_markdown(l, le)) return MARKDOWN;
    if (first && le - l == 3 && strncmp(l, "---", 3) == 0) yaml_start = 1;
    else if (le > l && (isalpha((unsigned char)*l) || *l == '_')) {
      const char *c = l;
      while (c < le && (isalnum((unsigned char)*c) || *c == '_' || *c == '-' || *c == '.')) c++;
      if (c < le && *c == ':' && (c + 1 == le || c[1] == ' ')) keys++; else other++;
    } else if (le > l && *l != ' ' && *l != '#' && *l != '-') other++;
    first = 0;
    l = eol + 1;
  }
  if (yaml_start || (keys >= 2 && other == 0)) return YAML;
  return PLAIN;
}

EXPORT int32_t brarinix_engine_detect_mode(const uint8_t *in, intptr_t n) { return detect(S(in), (size_t)n); }

/* ---- rendering ---- */

typedef struct { buf *b; size_t from; } hctx;

static void mark_heading(void *c, const char *s, int level, size_t lt, size_t gt, size_t cl, size_t end)
{
  hctx *h = c;
  (void)level; (void)gt; (void)cl;
  bput(h->b, s + h->from, lt + 3 - h->from);
  bprintf(h->b, " data-src=\"%ld,%ld\"", u16len(s, lt), u16len(s + lt, end - lt));
  h->from = lt + 3;
}

/* HTML passes through with data-src="start,length" on h1-h6, the outline's location and length. */
static void render_html(buf *b, const char *s, size_t n, int theme)
{
  const char *e = s + n;
  int whole = skip_to(s, e, "<html") != e || skip_to(s, e, "<body") != e;
  if (!whole) page_open(b, theme, NULL, 0);
  hctx h = {b, 0};
  html_headings(s, n, mark_heading, &h);
  bput(b, s + h.from, n - h.from);
  if (!whole) page_close(b);
}

static result *render(const char *s, size_t n, int mode, int theme, int spans)
{
  if (mode == AUTO) mode = detect(s, n);
  if (mode == ASCII) return fail("ASCII mode is rendered by the application, not the engine.");
  buf b = {0};
  if (mode == HTML) render_html(&b, s, n, theme);
  else {
    page_open(&b, theme, NULL, 0);
    if (mode == MARKDOWN) md_render(&b, s, n, spans, 0, 1, NULL);
    else if (mode == SVG) bput(&b, s, n);
    else {
      bputs(&b, mode == MERMAID ? "<pre class=\"mermaid\">" : "<pre>");
      besc(&b, s, n);
      bputs(&b, "</pre>\n");
    }
    page_close(&b);
  }
  result *r = ok(b);
  r->mode = mode;
  return r;
}

EXPORT void *brarinix_engine_render(const uint8_t *in, intptr_t n) { return render(S(in), (size_t)n, AUTO, 0, 0); }

EXPORT void *brarinix_engine_render_with_options(const uint8_t *in, intptr_t n, int32_t mode, int32_t theme)
{
  return render(S(in), (size_t)n, mode, theme, 0);
}

EXPORT void *brarinix_engine_render_markdown_editor(const uint8_t *in, intptr_t n, int32_t theme, int32_t spans)
{
  return render(S(in), (size_t)n, MARKDOWN, theme, spans != 0);
}

EXPORT void *brarinix_engine_render_markdown_fragment(const uint8_t *in, intptr_t n, intptr_t offset)
{
  buf b = {0};
  md_render(&b, S(in), (size_t)n, 1, (long)offset, offset == 0, NULL);
  return ok(b);
}

/* ---- Markdown escaping ---- */

/* sel (optional): {start, end, mapped start, mapped end} in UTF-16 units; the mapped values are
 * set where the output stands when the source reaches each position. */
void md_escape(buf *b, const char *s, size_t n, int context, int atLineStart, long sel[4])
{
  long pos = 0;
  int ls = atLineStart, num = 0; /* ls: only blanks so far on the line; num: then only digits */
  for (size_t i = 0; i <= n;) {
    if (sel && pos == sel[0]) sel[2] = b->u16;
    if (sel && pos == sel[1]) sel[3] = b->u16;
    if (i == n) break;
    char c = s[i];
    int l = u8len((unsigned char)c);
    if (context == 1 && c == '\n') bputs(b, "<br>");
    else {
      if (context != 2 && c && (strchr("\\`*_[]<>!|~", c) || (ls && strchr("#>+-=", c)) || (num && strchr(".)", c))))
        bputc(b, '\\');
      bput(b, s + i, (size_t)l);
    }
    num = isdigit((unsigned char)c) && (ls || num);
    ls = c == '\n' ? context != 1 : ls && (c == ' ' || c == '\t');
    pos += l == 4 ? 2 : 1;
    i += (size_t)l;
  }
}

EXPORT void *brarinix_engine_escape_markdown_content(const uint8_t *in, intptr_t n, int32_t context, int32_t atLineStart)
{
  buf b = {0};
  md_escape(&b, S(in), (size_t)n, context, atLineStart != 0, NULL);
  return ok(b);
}

/* ---- rich paste: the plain document in the target format, its selection mapped ---- */

EXPORT void *brarinix_engine_prepare_rich_paste(const uint8_t *in, intptr_t n, intptr_t selStart, intptr_t selLen, int32_t format)
{
  const char *s = S(in);
  long sel[4] = {selStart, selStart + selLen, -1, -1};
  buf b = {0};
  if (format == 1) md_escape(&b, s, (size_t)n, 0, 1, sel);
  else {
    page_open(&b, 0, NULL, 0);
    bputs(&b, "<p>");
    long pos = 0;
    for (size_t i = 0; i <= (size_t)n;) {
      if (pos == sel[0]) sel[2] = b.u16;
      if (pos == sel[1]) sel[3] = b.u16;
      if (i == (size_t)n) break;
      int l = u8len((unsigned char)s[i]);
      if (s[i] == '\n') bputs(&b, "</p>\n<p>");
      else if (s[i] != '\r') besc(&b, s + i, (size_t)l);
      pos += l == 4 ? 2 : 1;
      i += (size_t)l;
    }
    bputs(&b, "</p>\n");
    page_close(&b);
  }
  if (sel[2] < 0) sel[2] = b.u16;
  if (sel[3] < sel[2]) sel[3] = sel[2];
  buf j = {0};
  bputs(&j, "{\"text\":");
  bjson(&j, b.p, b.n);
  bprintf(&j, ",\"selectionStart\":%ld,\"selectionLength\":%ld}", sel[2], sel[3] - sel[2]);
  free(b.p);
  return ok(j);
}
