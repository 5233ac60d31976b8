/* Plain stand-in for the native rendering/conversion engine ZalnoLinEngine (not part of this
 * source). This file: text transforms, the SVG transform, ASCII string extraction and the Word
 * (.docx) package reader. */
#define _GNU_SOURCE
#include "engine.h"
#include <ctype.h>
#include <stdlib.h>
#include <string.h>
#include <stdio.h>
#include <zlib.h>

/* ---- text transforms ---- */

static const char *ids[] = {"base64-decode", "url-decode", "sort-lines", "trim-lines", "uppercase",
              "lowercase", "base64-encode", "url-encode"};
static const char *names[] = {"Base64 Decode", "URL Decode", "Sort Lines", "Trim Lines", "Uppercase",
               "Lowercase", "Base64 Encode", "URL Encode"};
static const char b64[] = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";

/* decodes Base64 (whitespace ignored); 0 when the input is not Base64 */
static int b64_decode(const char *s, size_t n, buf *out)
{
  unsigned v = 0;
  int bits = 0, k = 0, pad = 0;
  for (size_t i = 0; i < n; i++) {
    if (isspace((unsigned char)s[i])) continue;
    if (s[i] == '=') { pad++; k++; continue; }
    const char *p = strchr(b64, s[i]);
    if (!p || !s[i] || pad) return 0;
    v = v << 6 | (unsigned)(p - b64);
    bits += 6;
    k++;
    if (bits >= 8) { bits -= 8; bputc(out, (char)(v >> bits & 0xFF)); }
  }
  return k >= 4 && k % 4 == 0 && pad <= 2;
}

static int hexval(char c) { return isdigit((unsigned char)c) ? c - '0' : isxdigit((unsigned char)c) ? (tolower(c) - 'a' + 10) : -1; }

static int cmp_lines(const void *a, const void *b)
{
  const buf *x = a, *y = b;
  int c = memcmp(x->p, y->p, x->n < y->n ? x->n : y->n);
  return c ? c : (x->n > y->n) - (x->n < y->n);
}

static const char *apply(int id, const char *s, size_t n, buf *o)
{
  if (id == 0) return b64_decode(s, n, o) ? NULL : "The input is not valid Base64.";
  if (id == 1) {
    for (size_t i = 0; i < n; i++)
      if (s[i] == '%' && i + 2 < n && hexval(s[i + 1]) >= 0 && hexval(s[i + 2]) >= 0) {
        bputc(o, (char)(hexval(s[i + 1]) * 16 + hexval(s[i + 2])));
        i += 2;
      } else bputc(o, s[i]);
  } else if (id == 2 || id == 3) { /* lines split on \n; \r counts as trailing space */
    int k = 0, trailing = n && s[n - 1] == '\n';
    buf *L = malloc(sizeof *L * (n + 1));
    for (size_t i = 0; i < n + !trailing;) {
      const char *nl = memchr(s + i, '\n', n - i);
      size_t e = nl ? (size_t)(nl - s) : n, a = i, z = e;
      while (id == 3 && a < z && (s[a] == ' ' || s[a] == '\t')) a++;
      while (z > a && (s[z - 1] == '\r' || (id == 3 && isspace((unsigned char)s[z - 1])))) z--;
      L[k++] = (buf){(char *)s + a, z - a, 0, 0};
      i = e + 1;
    }
    if (id == 2) qsort(L, (size_t)k, sizeof *L, cmp_lines);
    for (int i = 0; i < k; i++) {
      bput(o, L[i].p, L[i].n);
      if (i + 1 < k || trailing) bputc(o, '\n');
    }
    free(L);
  } else if (id == 4 || id == 5) {
    for (size_t i = 0; i < n; i++) bputc(o, (char)(id == 4 ? toupper((unsigned char)s[i]) : tolower((unsigned char)s[i])));
  } else if (id == 6) {
    for (size_t i = 0; i < n; i += 3) {
      unsigned v = (unsigned char)s[i] << 16 | (i + 1 < n ? (unsigned char)s[i + 1] << 8 : 0) | (i + 2 < n ? (unsigned char)s[i + 2] : 0);
      char q[4] = {b64[v >> 18 & 63], b64[v >> 12 & 63], i + 1 < n ? b64[v >> 6 & 63] : '=', i + 2 < n ? b64[v & 63] : '='};
      bput(o, q, 4);
    }
  } else {
    for (size_t i = 0; i < n; i++) {
      unsigned char c = (unsigned char)s[i];
      if (isalnum(c) || (c && strchr("-_.~", c))) bputc(o, (char)c);
      else bprintf(o, "%%%02X", c);
    }
  }
  return NULL;
}

EXPORT void *brarinix_engine_transform(const uint8_t *id, intptr_t idn, const uint8_t *in, intptr_t n)
{
  for (int k = 0; k < 8; k++)
    if (strlen(ids[k]) == (size_t)idn && memcmp(ids[k], S(id), (size_t)idn) == 0) {
      buf b = {0};
      const char *err = apply(k, S(in), (size_t)n, &b);
      if (err) { free(b.p); return fail(err); }
      return ok(b);
    }
  buf msg = {0};
  bputs(&msg, "Unknown transform: ");
  bput(&msg, S(id), (size_t)idn);
  result *r = ok(msg);
  r->status = 1;
  return r;
}

EXPORT void *brarinix_engine_ranked_transforms(const uint8_t *in, intptr_t n)
{
  const char *s = S(in);
  int score[8] = {0, 0, 6, 5, 4, 3, 2, 1};
  buf tmp = {0};
  if (b64_decode(s, (size_t)n, &tmp)) score[0] = 100;
  free(tmp.p);
  for (intptr_t i = 0; i + 2 < n; i++)
    if (s[i] == '%' && hexval(s[i + 1]) >= 0 && hexval(s[i + 2]) >= 0) score[1] = 90;
  if (n && memchr(s, '\n', (size_t)n - 1)) score[2] = 50;
  int order[8] = {0, 1, 2, 3, 4, 5, 6, 7};
  for (int i = 1; i < 8; i++)
    for (int j = i; j > 0 && score[order[j]] > score[order[j - 1]]; j--) {
      int t = order[j]; order[j] = order[j - 1]; order[j - 1] = t;
    }
  buf b = {0};
  bputc(&b, '[');
  for (int i = 0; i < 8; i++) {
    bputs(&b, i ? ",{\"id\":" : "{\"id\":");
    bjson(&b, ids[order[i]], strlen(ids[order[i]]));
    bputs(&b, ",\"displayName\":");
    bjson(&b, names[order[i]], strlen(names[order[i]]));
    bputc(&b, '}');
  }
  bputc(&b, ']');
  return ok(b);
}

/* ---- SVG transform ---- */

static int valid_transform(const char *s, const char *e)
{
  static const char *fn[] = {"matrix", "translate", "scale", "rotate", "skewX", "skewY"};
  int count = 0;
  while (1) {
    while (s < e && (isspace((unsigned char)*s) || *s == ',')) s++;
    if (s == e) return count > 0;
    size_t k = 0;
    for (int i = 0; i < 6 && !k; i++)
      if ((size_t)(e - s) > strlen(fn[i]) && strncmp(s, fn[i], strlen(fn[i])) == 0) k = strlen(fn[i]);
    if (!k) return 0;
    s += k;
    while (s < e && isspace((unsigned char)*s)) s++;
    if (s == e || *s != '(') return 0;
    const char *c = s + 1;
    while (c < e && *c != ')' && *c != '(') c++;
    if (c == e || *c != ')') return 0;
    s = c + 1;
    count++;
  }
}

static result *svg_outcome(int applied, const char *text, size_t tn, long start, long len, const char *msg)
{
  buf b = {0};
  bprintf(&b, "{\"applied\":%s,\"text\":", applied ? "true" : "false");
  bjson(&b, text, tn);
  bprintf(&b, ",\"selectionStart\":%ld,\"selectionLength\":%ld,\"message\":", start, len);
  bjson(&b, msg, strlen(msg));
  bputc(&b, '}');
  return ok(b);
}

EXPORT void *brarinix_engine_svg_transform(const uint8_t *in, intptr_t n, const uint8_t *t, intptr_t tn, intptr_t selStart, intptr_t selLen)
{
  const char *s = S(in), *tr = S(t);
  size_t len = (size_t)n;
  while (tn > 0 && isspace((unsigned char)tr[tn - 1])) tn--;
  while (tn > 0 && isspace((unsigned char)*tr)) { tr++; tn--; }
  if (!valid_transform(tr, tr + tn))
    return svg_outcome(0, s, len, selStart, selLen, "Not a valid SVG transform; use matrix, translate, scale, rotate, skewX or skewY.");
  size_t a = u8at(s, len, (long)selStart), z = u8at(s, len, (long)(selStart + selLen)), vn;
  buf pre = {0}, out = {0};
  if (a == z) { /* the nearest start tag at or before the caret gets the transform */
    size_t q = a < len ? a + 1 : len;
    while (q > 0 && !(s[q - 1] == '<' && q < len && isalpha((unsigned char)s[q]))) q--;
    const char *gt = q ? memchr(s + q, '>', len - q) : NULL, *v = gt ? attr(s + q - 1, gt, "transform", &vn) : NULL;
    if (!gt) return svg_outcome(0, s, len, selStart, selLen, "There is no element at the caret to transform.");
    for (a = q; !v && a < len && !isspace((unsigned char)s[a]) && s[a] != '/' && s[a] != '>';) a++;
    if (v) a = (size_t)(v - s) + vn;
    z = a;
    bputs(&pre, v ? " " : " transform=\"");
    bput(&pre, tr, (size_t)tn);
    if (!v) bputc(&pre, '"');
  } else { /* whole elements are wrapped in a group */
    size_t x = a, y = z;
    int depth = 0, whole;
    while (x < y && isspace((unsigned char)s[x])) x++;
    while (y > x && isspace((unsigned char)s[y - 1])) y--;
    whole = y - x > 2 && s[x] == '<' && s[y - 1] == '>';
    for (size_t i = x; whole && i < y; i++) {
      if (s[i] != '<') continue;
      const char *gt = memchr(s + i, '>', y - i);
      if (!gt) { whole = 0; break; }
      if (s[i + 1] == '/') whole = --depth >= 0;
      else if (isalpha((unsigned char)s[i + 1]) && gt[-1] != '/') depth++;
      i = (size_t)(gt - s);
    }
    if (!whole || depth != 0)
      return svg_outcome(0, s, len, selStart, selLen, "Select whole elements to wrap them in a transformed group.");
    bputs(&pre, "<g transform=\"");
    bput(&pre, tr, (size_t)tn);
    bputs(&pre, "\">");
  }
  bput(&out, s, a);
  long start = out.u16;
  bput(&out, pre.p, pre.n);
  bput(&out, s + a, z - a);
  if (z > a) bputs(&out, "</g>");
  long changed = out.u16 - start;
  bput(&out, s + z, len - z);
  result *r = svg_outcome(1, out.p, out.n, start, changed, "Transform applied.");
  free(out.p);
  free(pre.p);
  return r;
}

/* ---- ASCII strings ---- */

typedef struct { size_t off; buf text; int u16; } run;

static int run_cmp(const void *a, const void *b)
{
  const run *x = a, *y = b;
  int c = (x->off > y->off) - (x->off < y->off);
  return c ? c : x->u16 - y->u16;
}

EXPORT void *brarinix_engine_extract_ascii(const uint8_t *in, intptr_t n, const uint8_t *json, intptr_t jn)
{
  const unsigned char *s = (const unsigned char *)S(in);
  const char *j = S(json);
  int minLen = json_int(j, (size_t)jn, "minLen", 6), ratio = json_int(j, (size_t)jn, "alphaRatio", 80);
  int want8 = json_int(j, (size_t)jn, "utf8", 1), want16 = json_int(j, (size_t)jn, "utf16", 0);
  buf suppress = json_str(j, (size_t)jn, "suppress"), ignore = json_str(j, (size_t)jn, "ignore"),
    search = json_str(j, (size_t)jn, "search");
  int cap = 64, k = 0;
  run *R = malloc(sizeof *R * (size_t)cap);
  for (int pass = 0; pass < 2; pass++) {
    if (pass == 0 ? !want8 : !want16) continue;
    int step = pass + 1;
    for (size_t i = 0; i + (size_t)step <= (size_t)n;) {
      size_t e = i;
      while (e + (size_t)step <= (size_t)n && ((s[e] >= 0x20 && s[e] < 0x7F) || s[e] == '\t') && (step == 1 || s[e + 1] == 0)) e += (size_t)step;
      if (e == i) { i++; continue; }
      buf t = {0};
      int alnum = 0;
      for (size_t q = i; q < e; q += (size_t)step)
        if (!memchr(ignore.p, s[q], ignore.n)) { bputc(&t, (char)s[q]); alnum += isalnum(s[q]) != 0; }
      int keep = (int)t.n >= minLen && t.n > 0 && alnum * 100 >= ratio * (int)t.n
           && (!search.n || find_ci(t.p, t.p + t.n, search.p, search.n));
      for (size_t a = 0; keep && a < suppress.n;) {
        size_t b = a;
        while (b < suppress.n && suppress.p[b] != ',' && suppress.p[b] != '\n') b++;
        size_t x = a, y = b;
        while (x < y && isspace((unsigned char)suppress.p[x])) x++;
        while (y > x && isspace((unsigned char)suppress.p[y - 1])) y--;
        if (y > x && find_ci(t.p, t.p + t.n, suppress.p + x, y - x)) keep = 0;
        a = b + 1;
      }
      if (keep) {
        if (k == cap) R = realloc(R, sizeof *R * (size_t)(cap *= 2));
        R[k++] = (run){i, t, pass};
      } else free(t.p);
      i = e;
    }
  }
  qsort(R, (size_t)k, sizeof *R, run_cmp);
  buf b = {0};
  bputc(&b, '[');
  for (int i = 0; i < k; i++) {
    bprintf(&b, "%s{\"offset\":%zu,\"text\":", i ? "," : "", R[i].off);
    bjson(&b, R[i].text.p, R[i].text.n);
    bprintf(&b, ",\"utf16\":%s}", R[i].u16 ? "true" : "false");
    free(R[i].text.p);
  }
  bputc(&b, ']');
  free(R); free(suppress.p); free(ignore.p); free(search.p);
  return ok(b);
}

/* ---- Word packages ---- */

static unsigned le16(const unsigned char *p) { return (unsigned)p[0] | (unsigned)p[1] << 8; }
static unsigned long le32(const unsigned char *p) { return le16(p) | (unsigned long)le16(p + 2) << 16; }

/* inflates (or copies) one zip entry into out; 0 when it is absent or broken */
static int zip_entry(const unsigned char *z, size_t n, const char *name, buf *out)
{
  if (n < 22) return 0;
  size_t eocd = n - 22;
  while (eocd > 0 && le32(z + eocd) != 0x06054b50UL && n - eocd < 65557) eocd--;
  if (le32(z + eocd) != 0x06054b50UL) return 0;
  size_t p = le32(z + eocd + 16), count = le16(z + eocd + 10), nl = strlen(name);
  for (size_t i = 0; i < count && p + 46 <= n && le32(z + p) == 0x02014b50UL; i++) {
    unsigned method = le16(z + p + 10), len = le16(z + p + 28);
    size_t csize = le32(z + p + 20), local = le32(z + p + 42);
    if (len == nl && p + 46 + len <= n && memcmp(z + p + 46, name, nl) == 0) {
      if (!out) return 1;
      if (local + 30 > n || le32(z + local) != 0x04034b50UL) return 0;
      size_t data = local + 30 + le16(z + local + 26) + le16(z + local + 28);
      if (data + csize > n) return 0;
      if (method == 0) { bput(out, (const char *)z + data, csize); return 1; }
      if (method != 8) return 0;
      z_stream zs = {0};
      if (inflateInit2(&zs, -15) != Z_OK) return 0;
      zs.next_in = (Bytef *)(z + data);
      zs.avail_in = (uInt)csize;
      char chunk[16384];
      int rc;
      do {
        zs.next_out = (Bytef *)chunk;
        zs.avail_out = sizeof chunk;
        rc = inflate(&zs, Z_NO_FLUSH);
        bput(out, chunk, sizeof chunk - zs.avail_out);
      } while (rc == Z_OK);
      inflateEnd(&zs);
      return rc == Z_STREAM_END;
    }
    p += 46 + len + le16(z + p + 30) + le16(z + p + 32);
  }
  return 0;
}

EXPORT int32_t brarinix_engine_is_word_package(const uint8_t *in, intptr_t n)
{
  return zip_entry(in, (size_t)n, "word/document.xml", NULL);
}

/* the decoded text of <tag>..</tag> in xml, empty when absent */
static void xml_element(buf *b, const char *x, size_t n, const char *tag)
{
  char open[40], close[40];
  snprintf(open, sizeof open, "<%s", tag);
  snprintf(close, sizeof close, "</%s>", tag);
  const char *e = x + n, *p = x;
  for (; (p = memmem(p, (size_t)(e - p), open, strlen(open))); p++) {
    char c = p[strlen(open)];
    if (c != '>' && c != ' ' && c != '/') continue;
    const char *gt = memchr(p, '>', (size_t)(e - p)), *cl;
    if (!gt || gt[-1] == '/') return;
    if ((cl = memmem(gt, (size_t)(e - gt), close, strlen(close)))) decode(b, gt + 1, cl);
    return;
  }
}

EXPORT void *brarinix_engine_word_convert(const uint8_t *in, intptr_t n, int32_t kind, const uint8_t *json, intptr_t jn)
{
  buf doc = {0}, core = {0}, out = {0};
  if (!zip_entry(in, (size_t)n, "word/document.xml", &doc)) {
    free(doc.p);
    return fail("The file is not a readable Word document.");
  }
  zip_entry(in, (size_t)n, "docProps/core.xml", &core);
  buf title = {0};
  xml_element(&title, core.p, core.n, "dc:title");
  if (!title.n) { free(title.p); title = json_str(S(json), (size_t)jn, "fallbackTitle"); }
  if (kind == 2) {
    static const char *props[][2] = {{"dc:title", "Title"}, {"dc:subject", "Subject"}, {"dc:creator", "Author"},
      {"cp:keywords", "Keywords"}, {"dc:description", "Description"}, {"cp:lastModifiedBy", "Last Modified By"},
      {"dcterms:created", "Created"}, {"dcterms:modified", "Modified"}};
    for (size_t i = 0; i < sizeof props / sizeof *props; i++) {
      buf v = {0};
      xml_element(&v, core.p, core.n, props[i][0]);
      if (v.n) bprintf(&out, "%s: ", props[i][1]), bput(&out, v.p, v.n), bputc(&out, '\n');
      free(v.p);
    }
    buf path = json_str(S(json), (size_t)jn, "filePath");
    bputs(&out, "File: ");
    bput(&out, path.p, path.n);
    bputc(&out, '\n');
    free(path.p);
  } else {
    if (kind == 0) page_open(&out, 0, title.p, title.n);
    const char *p = doc.p, *e = doc.p + doc.n;
    while ((p = memmem(p, (size_t)(e - p), "<w:p", 4))) {
      char c = p[4];
      p += 4;
      if (c != '>' && c != ' ') continue;
      const char *pe = memmem(p, (size_t)(e - p), "</w:p>", 6);
      if (!pe) pe = e;
      int level = 0;
      const char *st = memmem(p, (size_t)(pe - p), "<w:pStyle w:val=\"", 17);
      if (st && strncmp(st + 17, "Heading", 7) == 0 && st[24] >= '1' && st[24] <= '6') level = st[24] - '0';
      if (st && strncmp(st + 17, "Title\"", 6) == 0) level = 1;
      buf t = {0};
      for (const char *q = p; (q = memmem(q, (size_t)(pe - q), "<w:t", 4)); q += 4) {
        if (q[4] != '>' && q[4] != ' ') continue;
        const char *gt = memchr(q, '>', (size_t)(pe - q)), *cl;
        if (gt && gt[-1] != '/' && (cl = memmem(gt, (size_t)(pe - gt), "</w:t>", 6))) decode(&t, gt + 1, cl);
      }
      if (t.n && kind == 0) {
        char tag[3] = {level ? 'h' : 'p', level ? (char)('0' + level) : 0, 0};
        bprintf(&out, "<%s>", tag);
        besc(&out, t.p, t.n);
        bprintf(&out, "</%s>\n", tag);
      } else if (t.n) {
        for (int i = 0; i < level; i++) bputc(&out, '#');
        if (level) bputc(&out, ' ');
        md_escape(&out, t.p, t.n, 0, !level, NULL);
        bputs(&out, "\n\n");
      }
      free(t.p);
      p = pe;
    }
    if (kind == 0) page_close(&out);
    else if (out.n) out.p[--out.n] = 0;
  }
  free(doc.p); free(core.p); free(title.p);
  return ok(out);
}
