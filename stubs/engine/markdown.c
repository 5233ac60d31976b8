/* Plain stand-in for the native rendering/conversion engine ZalnoLinEngine (not part of this
 * source). This file: the plainest Markdown block rendering (headings, paragraphs, nested lists,
 * fenced code, blockquotes, rules; code spans, emphasis, links, images and backslash escapes
 * inline), with data-src="start,length" on every block and data-srcmap="text:source,.." on text
 * blocks when asked. Offsets are UTF-16 code units of the source. */
#include "engine.h"
#include <ctype.h>
#include <stdlib.h>
#include <string.h>

typedef struct { size_t s, e; } line;          /* a line's segment: start (after any container
                         markers) and end (before \r\n) */
typedef struct { buf *b; const char *src; long *u; int spans; long base; buf *outline; int k; } md;
typedef struct { buf m; long t, s; size_t last; } smap;

static long pos(md *c, size_t i) { return c->base + c->u[i]; }

static void map_add(smap *m, long t, long s)
{
  if (m->m.n && s - m->s == t - m->t) return;
  if (m->m.n && t == m->t) m->m.n = m->last; /* text offsets rise: the later source wins */
  m->last = m->m.n;
  bprintf(&m->m, m->m.n ? ",%ld:%ld" : "%ld:%ld", t, s);
  m->t = t;
  m->s = s;
}

static size_t first(md *c, line *l)
{
  size_t i = l->s;
  while (i < l->e && (c->src[i] == ' ' || c->src[i] == '\t')) i++;
  return i;
}
static int blank(md *c, line *l) { return first(c, l) == l->e; }
static int indent(md *c, line *l) { return (int)(first(c, l) - l->s); }

static int fence(md *c, line *l, char *ch, size_t *len)
{
  size_t i = first(c, l), k = i;
  if (indent(c, l) > 3 || i >= l->e || (c->src[i] != '`' && c->src[i] != '~')) return 0;
  while (k < l->e && c->src[k] == c->src[i]) k++;
  if (k - i < 3) return 0;
  *ch = c->src[i];
  *len = k - i;
  return 1;
}

static int atx(md *c, line *l)
{
  size_t i = first(c, l), k = i;
  if (indent(c, l) > 3) return 0;
  while (k < l->e && c->src[k] == '#') k++;
  return k > i && k - i <= 6 && (k == l->e || c->src[k] == ' ' || c->src[k] == '\t') ? (int)(k - i) : 0;
}

static int rule(md *c, line *l)
{
  size_t i = first(c, l);
  if (indent(c, l) > 3 || i >= l->e || !c->src[i] || !strchr("-*_", c->src[i])) return 0;
  int k = 0;
  for (size_t j = i; j < l->e; j++) {
    if (c->src[j] == c->src[i]) k++;
    else if (c->src[j] != ' ' && c->src[j] != '\t') return 0;
  }
  return k >= 3;
}

static int quote(md *c, line *l) { return indent(c, l) <= 3 && first(c, l) < l->e && c->src[first(c, l)] == '>'; }

/* 1 bullet, 2 ordered; *content is where the item's text starts */
static int item(md *c, line *l, size_t *content)
{
  size_t i = first(c, l), k = i;
  const char *s = c->src;
  int kind = 0;
  if (i < l->e && s[i] && strchr("-*+", s[i])) { k = i + 1; kind = 1; }
  else {
    while (k < l->e && k - i < 9 && isdigit((unsigned char)s[k])) k++;
    if (k > i && k < l->e && (s[k] == '.' || s[k] == ')')) { k++; kind = 2; }
  }
  if (!kind || (k < l->e && s[k] != ' ' && s[k] != '\t')) return 0;
  if (content) *content = k < l->e ? k + 1 : k;
  return kind;
}

static int starts_block(md *c, line *l)
{
  char ch;
  size_t fl;
  return fence(c, l, &ch, &fl) || atx(c, l) || rule(c, l) || quote(c, l) || item(c, l, NULL);
}

static void span_attr(md *c, buf *b, size_t a, size_t z)
{
  if (c->spans) bprintf(b, " data-src=\"%ld,%ld\"", pos(c, a), pos(c, z) - pos(c, a));
}

static void text(md *c, buf *o, size_t a, size_t z, long *t)
{
  besc(o, c->src + a, z - a);
  *t += c->u[z] - c->u[a];
}

/* [label](url) at i: fills the label and url ranges and returns the index after ')' or 0 */
static size_t link(md *c, size_t i, size_t z, size_t r[4])
{
  const char *s = c->src;
  size_t k = i + 1;
  while (k < z && s[k] != ']') k++;
  if (k + 1 >= z || s[k + 1] != '(') return 0;
  size_t u = k + 2, d = 1, q = u;
  for (; q < z; q++) {
    if (s[q] == '(') d++;
    if (s[q] == ')' && --d == 0) break;
  }
  if (q >= z) return 0;
  size_t ue = u;
  while (ue < q && s[ue] != ' ') ue++;
  r[0] = i + 1; r[1] = k; r[2] = u; r[3] = ue;
  return q + 1;
}

static void inl(md *c, buf *o, smap *m, size_t a, size_t z, long *t)
{
  const char *s = c->src;
  map_add(m, *t, pos(c, a));
  for (size_t i = a; i < z;) {
    char ch = s[i];
    size_t r[4], end;
    if (ch == '\\' && i + 1 < z && ispunct((unsigned char)s[i + 1])) {
      map_add(m, *t, pos(c, i + 1));
      text(c, o, i + 1, i + 2, t);
      i += 2;
      map_add(m, *t, pos(c, i));
      continue;
    }
    if (ch == '`') {
      size_t k = i;
      while (k < z && s[k] == '`') k++;
      size_t run = k - i, j = k;
      for (; j + run <= z; j++)
        if (strncmp(s + j, s + i, run) == 0 && (j + run == z || s[j + run] != '`')) break;
      if (j + run <= z && j > k) {
        bputs(o, "<code>");
        map_add(m, *t, pos(c, k));
        text(c, o, k, j, t);
        bputs(o, "</code>");
        i = j + run;
        map_add(m, *t, pos(c, i));
        continue;
      }
      text(c, o, i, k, t);
      i = k;
      continue;
    }
    if ((ch == '*' || ch == '_') && i + 1 < z && !(ch == '_' && i > a && isalnum((unsigned char)s[i - 1]))) {
      size_t k = s[i + 1] == ch ? 2 : 1, j = 0;
      if (i + k < z && s[i + k] != ' ' && s[i + k] != ch)
        for (size_t q = i + k + 1; q + k <= z; q++)
          if (strncmp(s + q, s + i, k) == 0 && s[q - 1] != ' ' && s[q - 1] != ch
            && (q + k == z || s[q + k] != ch)) { j = q; break; }
      if (j) {
        bputs(o, k == 2 ? "<strong>" : "<em>");
        inl(c, o, m, i + k, j, t);
        bputs(o, k == 2 ? "</strong>" : "</em>");
        i = j + k;
        map_add(m, *t, pos(c, i));
        continue;
      }
    }
    int img = ch == '!' && i + 1 < z && s[i + 1] == '[';
    if ((img || ch == '[') && (end = link(c, i + (size_t)img, z, r))) {
      bputs(o, img ? "<img src=\"" : "<a href=\"");
      besc(o, s + r[2], r[3] - r[2]);
      if (img) { bputs(o, "\" alt=\""); besc(o, s + r[0], r[1] - r[0]); bputs(o, "\">"); }
      else { bputs(o, "\">"); inl(c, o, m, r[0], r[1], t); bputs(o, "</a>"); }
      i = end;
      map_add(m, *t, pos(c, i));
      continue;
    }
    size_t l = (size_t)u8len((unsigned char)ch);
    text(c, o, i, i + l > z ? z : i + l, t);
    i += l;
  }
}

/* A text block: its inline content rendered first, so the map can go on its opening tag. */
static void leaf(md *c, const char *tag, size_t a, size_t z, buf *content, smap *m)
{
  bprintf(c->b, "<%s", tag);
  span_attr(c, c->b, a, z);
  if (c->spans) { bputs(c->b, " data-srcmap=\""); bput(c->b, m->m.p, m->m.n); bputc(c->b, '"'); }
  bputc(c->b, '>');
  bput(c->b, content->p, content->n);
  free(content->p);
  free(m->m.p);
}

static void paragraph(md *c, line *L, int n, buf *o, smap *m)
{
  long t = 0;
  for (int i = 0; i < n; i++) {
    size_t e = L[i].e;
    if (i) { bputc(o, '\n'); t++; }
    while (e > first(c, &L[i]) && c->src[e - 1] == ' ') e--;
    inl(c, o, m, first(c, &L[i]), e, &t);
  }
}

static void blocks(md *c, line *L, int n);

static void list(md *c, line *L, int n, int *used)
{
  size_t cs;
  int kind = item(c, &L[0], &cs), base = indent(c, &L[0]), i = 0, last = 0;
  buf body = {0};
  buf *outer = c->b;
  c->b = &body;
  while (i < n) {
    int ccol = (int)(cs - L[i].s), k = i + 1;
    while (k < n) {
      if (blank(c, &L[k])) {
        int m = k;
        while (m < n && blank(c, &L[m])) m++;
        if (m < n && indent(c, &L[m]) >= ccol) { k = m; continue; }
        break;
      }
      if (indent(c, &L[k]) >= ccol || indent(c, &L[k]) > base + 1) { k++; continue; }
      if (!starts_block(c, &L[k]) && !blank(c, &L[k - 1])) { k++; continue; }
      break;
    }
    line *sub = malloc(sizeof *sub * (size_t)(k - i));
    sub[0] = (line){cs, L[i].e};
    for (int j = i + 1; j < k; j++) {
      int d = indent(c, &L[j]);
      sub[j - i] = (line){L[j].s + (size_t)(d < ccol ? d : ccol), L[j].e};
    }
    int p = 0, nsub = k - i;
    if (!blank(c, &sub[0]) || nsub == 1) {
      p = 1;
      if (blank(c, &sub[0])) sub[0].s = sub[0].e;
      while (p < nsub && !blank(c, &sub[p]) && !starts_block(c, &sub[p])) p++;
      if (starts_block(c, &sub[0])) p = 0;
    }
    if (p) {
      buf content = {0};
      smap m = {0};
      if (blank(c, &sub[0])) { long t = 0; inl(c, &content, &m, sub[0].s, sub[0].s, &t); }
      else paragraph(c, sub, p, &content, &m);
      leaf(c, "li", L[i].s + (size_t)indent(c, &L[i]), L[k - 1].e, &content, &m);
    } else {
      bputs(c->b, "<li");
      span_attr(c, c->b, L[i].s + (size_t)indent(c, &L[i]), L[k - 1].e);
      bputc(c->b, '>');
    }
    if (p < nsub) { bputc(c->b, '\n'); blocks(c, sub + p, nsub - p); }
    bputs(c->b, "</li>\n");
    free(sub);
    last = k;
    i = k;
    while (i < n && blank(c, &L[i])) i++;
    if (i >= n || item(c, &L[i], &cs) != kind || indent(c, &L[i]) > base + 1) break;
  }
  c->b = outer;
  const char *tag = kind == 1 ? "ul" : "ol";
  bprintf(c->b, "<%s", tag);
  span_attr(c, c->b, L[0].s + (size_t)base, L[last - 1].e);
  bputs(c->b, ">\n");
  bput(c->b, body.p, body.n);
  bprintf(c->b, "</%s>\n", tag);
  free(body.p);
  *used = last;
}

static void blocks(md *c, line *L, int n)
{
  for (int i = 0; i < n;) {
    line *l = &L[i];
    char ch;
    size_t flen;
    int level;
    if (blank(c, l)) { i++; continue; }
    if (fence(c, l, &ch, &flen)) {
      int j = i + 1;
      for (; j < n; j++) {
        size_t f = first(c, &L[j]), k = f;
        while (k < L[j].e && c->src[k] == ch) k++;
        if (k - f >= flen && first(c, &(line){k, L[j].e}) == L[j].e) break;
      }
      size_t info = first(c, l) + flen, ie = info;
      while (ie < l->e && !isspace((unsigned char)c->src[ie])) ie++;
      buf content = {0};
      smap m = {0};
      long t = 0;
      bputs(&content, "<code");
      if (ie > info) { bputs(&content, " class=\"language-"); besc(&content, c->src + info, ie - info); bputc(&content, '"'); }
      bputc(&content, '>');
      map_add(&m, 0, pos(c, i + 1 < n ? L[i + 1].s : l->e));
      for (int k = i + 1; k < j && k < n; k++) {
        map_add(&m, t, pos(c, L[k].s));
        text(c, &content, L[k].s, L[k].e, &t);
        bputc(&content, '\n');
        t++;
      }
      leaf(c, "pre", l->s, L[j < n ? j : n - 1].e, &content, &m);
      bputs(c->b, "</code></pre>\n");
      i = j < n ? j + 1 : n;
    } else if ((level = atx(c, l))) {
      size_t a = first(c, l) + (size_t)level, z = l->e;
      while (a < z && c->src[a] == ' ') a++;
      while (z > a && c->src[z - 1] == ' ') z--;
      size_t h = z;
      while (h > a && c->src[h - 1] == '#') h--;
      if (h < z && (h == a || c->src[h - 1] == ' ')) { z = h; while (z > a && c->src[z - 1] == ' ') z--; }
      buf content = {0};
      smap m = {0};
      long t = 0;
      inl(c, &content, &m, a, z, &t);
      char tag[3] = {'h', (char)('0' + level), 0};
      if (c->outline) outline_entry(c->outline, &c->k, level, c->src + a, z - a, pos(c, l->s), pos(c, l->e) - pos(c, l->s));
      leaf(c, tag, l->s, l->e, &content, &m);
      bprintf(c->b, "</%s>\n", tag);
      i++;
    } else if (rule(c, l)) {
      bputs(c->b, "<hr");
      span_attr(c, c->b, l->s, l->e);
      bputs(c->b, ">\n");
      i++;
    } else if (quote(c, l)) {
      int j = i;
      while (j < n && !blank(c, &L[j]) && (quote(c, &L[j]) || !starts_block(c, &L[j]))) j++;
      line *sub = malloc(sizeof *sub * (size_t)(j - i));
      for (int k = i; k < j; k++) {
        size_t f = first(c, &L[k]);
        if (f < L[k].e && c->src[f] == '>') f++;
        if (f < L[k].e && c->src[f] == ' ') f++;
        sub[k - i] = (line){f, L[k].e};
      }
      bputs(c->b, "<blockquote");
      span_attr(c, c->b, l->s, L[j - 1].e);
      bputs(c->b, ">\n");
      blocks(c, sub, j - i);
      bputs(c->b, "</blockquote>\n");
      free(sub);
      i = j;
    } else if (item(c, l, NULL)) {
      int used;
      list(c, L + i, n - i, &used);
      i += used;
    } else {
      int j = i + 1;
      while (j < n && !blank(c, &L[j]) && !starts_block(c, &L[j])) j++;
      buf content = {0};
      smap m = {0};
      paragraph(c, L + i, j - i, &content, &m);
      leaf(c, "p", l->s, L[j - 1].e, &content, &m);
      bputs(c->b, "</p>\n");
      i = j;
    }
  }
}

void md_render(buf *b, const char *s, size_t n, int spans, long base, int frontMatter, buf *outline)
{
  long *u = malloc(sizeof *u * (n + 1));
  u[0] = 0;
  for (size_t i = 0; i < n; i++)
    u[i + 1] = u[i] + u16len(s + i, 1);
  int cap = 16, k = 0;
  line *L = malloc(sizeof *L * (size_t)cap);
  for (size_t i = 0; i < n;) {
    size_t e = i;
    while (e < n && s[e] != '\n') e++;
    if (k == cap) L = realloc(L, sizeof *L * (size_t)(cap *= 2));
    L[k++] = (line){i, e > i && s[e - 1] == '\r' ? e - 1 : e};
    i = e + 1;
  }
  int from = 0;
  if (frontMatter && k > 1 && L[0].e - L[0].s == 3 && strncmp(s, "---", 3) == 0)
    for (int j = 1; j < k; j++)
      if (L[j].e - L[j].s == 3 && (strncmp(s + L[j].s, "---", 3) == 0 || strncmp(s + L[j].s, "...", 3) == 0)) {
        from = j + 1;
        break;
      }
  md c = {b, s, u, spans, base, outline, 0};
  blocks(&c, L + from, k - from);
  free(L);
  free(u);
}
