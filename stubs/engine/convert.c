/* Plain stand-in for the native rendering/conversion engine ZalnoLinEngine (not part of this
 * source). This file: Markdown <-> HTML conversion and the document outline. */
#include "engine.h"
#include <ctype.h>
#include <stdlib.h>
#include <string.h>

typedef struct { buf *b; int kind[16], num[16], depth, pre; const char *href; size_t hrefn; } hm;

static void trim_spaces(buf *b)
{
  while (b->n && b->p[b->n - 1] == ' ') b->p[--b->n] = 0;
}

/* at least k newlines end b, unless b is empty; \1 and \2 open and close a quote */
static void ensure_nl(buf *b, int k)
{
  trim_spaces(b);
  size_t i = b->n;
  int have = 0;
  for (; i > 0 && (b->p[i - 1] == '\n' || b->p[i - 1] < 3); i--) have += b->p[i - 1] == '\n';
  while (i && have++ < k) bputc(b, '\n');
}

/* the value of attribute name inside the tag [s, e), or NULL */
const char *attr(const char *s, const char *e, const char *name, size_t *len)
{
  size_t k = strlen(name);
  for (const char *p = s + 1; p + k < e; p++) {
    if (!isspace((unsigned char)p[-1]) || !ieq(p, name, k)) continue;
    const char *v = p + k;
    while (v < e && *v == ' ') v++;
    if (v >= e || *v != '=') continue;
    v++;
    while (v < e && *v == ' ') v++;
    char q = *v == '"' || *v == '\'' ? *v++ : 0;
    const char *ve = v;
    while (ve < e && (q ? *ve != q : !isspace((unsigned char)*ve) && *ve != '>')) ve++;
    *len = (size_t)(ve - v);
    return v;
  }
  return NULL;
}

static void h2m(hm *h, const char *s, const char *e)
{
  buf *b = h->b;
  while (s < e) {
    if (*s != '<') {
      if (h->pre) { if (*s == '&') html_entity(b, &s, e); else bputc(b, *s++); continue; }
      if (isspace((unsigned char)*s)) {
        if (b->n && b->p[b->n - 1] != ' ' && b->p[b->n - 1] != '\n') bputc(b, ' ');
        s++;
      } else if (*s == '&') html_entity(b, &s, e);
      else bputc(b, *s++);
      continue;
    }
    if (e - s >= 4 && strncmp(s, "<!--", 4) == 0) {
      const char *c = find_ci(s + 4, e, "-->", 3);
      s = c ? c + 3 : e;
      continue;
    }
    const char *gt = memchr(s, '>', (size_t)(e - s));
    if (!gt) { bputs(b, "<"); s++; continue; }
    int closing = s[1] == '/';
    const char *nm = s + 1 + closing, *ne = nm;
    while (ne < gt && (isalnum((unsigned char)*ne))) ne++;
    char name[16] = {0};
    for (size_t i = 0; i < (size_t)(ne - nm) && i < 15; i++) name[i] = (char)tolower((unsigned char)nm[i]);
    const char *tag = s;
    s = gt + 1;
    if (!closing && in_list("script style head title", name, strlen(name))) {
      char end[12] = "</";
      strcat(end, name);
      const char *c = find_ci(s, e, end, strlen(end));
      c = c ? memchr(c, '>', (size_t)(e - c)) : NULL;
      s = c ? c + 1 : e;
    } else if (name[0] == 'h' && name[1] >= '1' && name[1] <= '6' && !name[2]) {
      ensure_nl(b, 2);
      if (!closing) for (int i = 0; i < name[1] - '0'; i++) bputc(b, '#');
      if (!closing) bputc(b, ' ');
    } else if (in_list("p div table section article header footer main", name, strlen(name))) {
      ensure_nl(b, h->depth ? 1 : 2);
    } else if (!strcmp(name, "tr")) {
      ensure_nl(b, 1);
    } else if (!strcmp(name, "br")) {
      trim_spaces(b);
      bputs(b, "  \n");
    } else if (in_list("strong b", name, strlen(name))) {
      bputs(b, "**");
    } else if (in_list("em i", name, strlen(name))) {
      bputs(b, "*");
    } else if (!strcmp(name, "code")) {
      if (!h->pre) bputs(b, "`");
    } else if (!strcmp(name, "pre")) {
      ensure_nl(b, closing ? 1 : 2);
      bputs(b, "```\n");
      if (closing) ensure_nl(b, 2);
      h->pre = !closing;
    } else if (!strcmp(name, "a")) {
      if (!closing) h->href = attr(tag, gt, "href", &h->hrefn);
      bputs(b, closing ? "](" : "[");
      if (closing && h->href) decode(b, h->href, h->href + h->hrefn);
      if (closing) bputc(b, ')');
    } else if (!strcmp(name, "img")) {
      size_t sn = 0, an = 0;
      const char *src = attr(tag, gt, "src", &sn), *alt = attr(tag, gt, "alt", &an);
      bputs(b, "![");
      if (alt) decode(b, alt, alt + an);
      bputs(b, "](");
      if (src) decode(b, src, src + sn);
      bputc(b, ')');
    } else if (!strcmp(name, "ul") || !strcmp(name, "ol")) {
      if (!closing && h->depth < 16) { h->kind[h->depth] = name[0] == 'o'; h->num[h->depth] = 0; }
      h->depth += closing ? (h->depth > 0 ? -1 : 0) : 1;
      ensure_nl(b, h->depth ? 1 : 2);
    } else if (!strcmp(name, "li") && !closing) {
      ensure_nl(b, 1);
      int d = h->depth > 16 ? 16 : h->depth;
      for (int i = 0; i + 1 < d; i++) bputs(b, h->kind[i] ? "   " : "  ");
      if (d && h->kind[d - 1]) bprintf(b, "%d. ", ++h->num[d - 1]);
      else bputs(b, "- ");
    } else if (!strcmp(name, "blockquote")) {
      if (!closing) ensure_nl(b, 2);
      while (closing && b->n && b->p[b->n - 1] == '\n') b->p[--b->n] = 0;
      bputc(b, closing ? 2 : 1);
      ensure_nl(b, 2);
    }
  }
}

static void html_to_markdown(buf *out, const char *s, size_t n)
{
  const char *e = s + n, *body = find_ci(s, e, "<body", 5);
  if (body) {
    const char *gt = memchr(body, '>', (size_t)(e - body));
    s = gt ? gt + 1 : e;
    for (const char *q = e - 7; q >= s; q--)
      if (ieq(q, "</body", 6)) { e = q; break; }
  }
  buf md = {0};
  hm h = {.b = &md};
  h2m(&h, s, e);
  size_t a = 0;
  while (a < md.n && (md.p[a] == '\n' || md.p[a] == ' ')) a++;
  int newlines = 0, quote = 0;
  for (size_t i = a; i < md.n; i++) {
    char c = md.p[i];
    if (c == 1 || c == 2) { quote += c == 1 ? 1 : -1; continue; }
    if (c == '\n' && ++newlines > 2) continue;
    for (int q = 0, at = !out->n || out->p[out->n - 1] == '\n'; at && q < quote; q++)
      bputs(out, c == '\n' && q + 1 == quote ? ">" : "> ");
    if (c != '\n') newlines = 0;
    bputc(out, c);
  }
  while (out->n && (out->p[out->n - 1] == '\n' || out->p[out->n - 1] == ' ')) out->p[--out->n] = 0;
  bputc(out, '\n');
  free(md.p);
}

EXPORT void *brarinix_engine_convert_markup(const uint8_t *in, intptr_t n, int32_t conversion)
{
  buf b = {0};
  if (conversion == 0) html_to_markdown(&b, S(in), (size_t)n);
  else {
    page_open(&b, 0, NULL, 0);
    md_render(&b, S(in), (size_t)n, 0, 0, 1, NULL);
    page_close(&b);
  }
  return ok(b);
}

/* ---- outline ---- */

void outline_entry(buf *b, int *k, int level, const char *title, size_t tn, long loc, long len)
{
  bputs(b, *k ? ",{\"kind\":\"heading\",\"level\":" : "{\"kind\":\"heading\",\"level\":");
  bprintf(b, "%d,\"title\":", level);
  bjson(b, title, tn);
  bprintf(b, ",\"location\":%ld,\"length\":%ld,\"headingOrdinal\":%d}", loc, len, (*k)++);
}

typedef struct { buf *b; int k; } octx;

static void html_outline(void *c, const char *s, int level, size_t lt, size_t gt, size_t cl, size_t end)
{
  octx *o = c;
  buf t = {0};
  html_text(&t, s + gt, cl - gt);
  outline_entry(o->b, &o->k, level, t.p, t.n, u16len(s, lt), u16len(s + lt, end - lt));
  free(t.p);
}

/* Markdown headings come from the block rendering, so they match its data-src spans. */
EXPORT void *brarinix_engine_document_outline(const uint8_t *in, intptr_t n, int32_t format)
{
  buf b = {0}, page = {0};
  octx o = {&b, 0};
  bputc(&b, '[');
  if (format == 0) html_headings(S(in), (size_t)n, html_outline, &o);
  else md_render(&page, S(in), (size_t)n, 0, 0, 1, &b);
  bputc(&b, ']');
  free(page.p);
  return ok(b);
}
