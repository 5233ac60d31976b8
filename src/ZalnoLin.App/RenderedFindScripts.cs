using System;
using System.Collections.Generic;
using System.Text.Json;

namespace ZalnoLin.App;

/// <summary>
/// JavaScript fragments for finding text in the rendered output.
/// </summary>
/// <remarks>
/// <para>
/// Matches are found in <b>text nodes</b>, not in textContent, so markup in
/// attributes (alt text, titles) never produces a hit, and a match has to lie
/// within a single text node. Page chrome is skipped: scripts, styles, and
/// SVG content are never searched.
/// </para>
/// <para>
/// Highlights are real elements in the page. <c>mark</c> is HTML's own element
/// for found text. The current match gets an orange highlight and is scrolled
/// into view.
/// </para>
/// </remarks>
public static class RenderedFindScripts
{
    // Adding or removing marks replaces the text node the caret is in, and the
    // browser then drops the caret to the start of the block: in an editable page
    // the next keystroke lands there. The marks never change the page's text, so
    // the selection is kept as character offsets into the body and put back.
    private const string SelectionHelpers = @"// Adding or removing marks replaces the text node the caret is in, and the
// browser then drops the caret to the start of the block: in an editable page
// the next keystroke lands there. The marks never change the page's text, so
// the selection is kept as character offsets into the body and put back.
function saveSelection() {
  var sel = window.getSelection ? window.getSelection() : null;
  if (!sel || !sel.rangeCount || !document.body ||
      !sel.anchorNode || !sel.focusNode ||
      !document.body.contains(sel.anchorNode) || !document.body.contains(sel.focusNode)) { return null; }
  function offsetOf(node, offset) {
    var range = document.createRange();
    range.setStart(document.body, 0);
    range.setEnd(node, offset);
    return range.toString().length;
  }
  return {
    anchorNode: sel.anchorNode, anchorOffset: sel.anchorOffset,
    focusNode: sel.focusNode, focusOffset: sel.focusOffset,
    anchor: offsetOf(sel.anchorNode, sel.anchorOffset),
    focus: offsetOf(sel.focusNode, sel.focusOffset)
  };
}
// The text node and offset at this body-relative character offset; at a
// boundary between two text nodes, the end of the earlier one.
function textPointAt(target) {
  var walker = document.createTreeWalker(document.body, NodeFilter.SHOW_TEXT);
  var seen = 0;
  var last = null;
  while (walker.nextNode()) {
    var node = walker.currentNode;
    var length = node.nodeValue.length;
    if (target <= seen + length) { return { node: node, offset: target - seen }; }
    seen += length;
    last = node;
  }
  return last ? { node: last, offset: last.nodeValue.length } : null;
}
// Where the user is typing: a collapsed caret in an editable part of a
// focused page, as a text point in the page without highlights. The match
// touching it is counted but left unhighlighted, because the browser carries
// typing at the end of an inline element into that element, so the next
// word would grow the highlight.
function editingCaretPoint(saved) {
  // brarinixPageHasFocusForTests stands in for focus a test process cannot take.
  var focused = document.hasFocus() || window.brarinixPageHasFocusForTests === true;
  if (!saved || saved.anchor !== saved.focus || !focused) { return null; }
  var point = textPointAt(saved.focus);
  if (!point) { return null; }
  var parent = point.node.parentElement;
  return parent && parent.isContentEditable ? point : null;
}
function restoreSelection(saved) {
  if (!saved) { return; }
  var sel = window.getSelection();
  if (saved.anchorNode.isConnected && saved.focusNode.isConnected &&
      sel.anchorNode === saved.anchorNode && sel.anchorOffset === saved.anchorOffset &&
      sel.focusNode === saved.focusNode && sel.focusOffset === saved.focusOffset) { return; }
  function pointAt(target) {
    var point = textPointAt(target);
    if (!point) { return null; }
    var parent = point.node.parentNode;
    var length = point.node.nodeValue.length;
    // At either edge of a highlight, stand outside it.
    if (parent && parent.nodeName === 'MARK' && parent.parentNode && (point.offset === 0 || point.offset === length)) {
      var index = Array.prototype.indexOf.call(parent.parentNode.childNodes, parent);
      return { node: parent.parentNode, offset: point.offset === 0 ? index : index + 1 };
    }
    return point;
  }
  var anchor = pointAt(saved.anchor);
  var focus = pointAt(saved.focus);
  if (!anchor || !focus) { return; }
  try { sel.setBaseAndExtent(anchor.node, anchor.offset, focus.node, focus.offset); } catch (e) { }
}";

    /// <summary>
    /// Scrolls the heading whose data-src starts at one source offset into view.
    /// </summary>
    /// <remarks>
    /// Headings with a data-src are scanned in document order; the first whose
    /// recorded start equals the offset is scrolled to, and the scan stops at the
    /// first start past the offset, leaving the page where it is.
    /// </remarks>
    /// <returns>A script that evaluates to true when a heading was found to scroll to.</returns>
    public static string RevealSourceOffset(int offset) => $@"(function () {{
  var element = null;
  var nodes = document.querySelectorAll('h1[data-src],h2[data-src],h3[data-src],h4[data-src],h5[data-src],h6[data-src]');
  for (var i = 0; i < nodes.length; i++) {{
    var start = parseInt((nodes[i].getAttribute('data-src') || '').split(',')[0], 10);
    if (start === {offset}) {{ element = nodes[i]; break; }}
    if (start > {offset}) {{ break; }}
  }}
  if (element) {{ element.scrollIntoView({{ block: 'start' }}); }}
  return !!element;
}})();";

    /// <summary>
    /// Scrolls the heading with this zero-based document-order ordinal into
    /// view; the script evaluates to true when such a heading exists.
    /// </summary>
    public static string RevealHeadingOrdinal(int ordinal) => $@"(function () {{
  var element = document.querySelectorAll('h1,h2,h3,h4,h5,h6')[{ordinal}] || null;
  if (element) {{ element.scrollIntoView({{ block: 'start' }}); }}
  return !!element;
}})();";

    /// <summary>Parses a script's JSON result. Anything malformed is treated
    /// as no matches rather than an error.</summary>
    public static RenderedFindResult ParseResult(string raw)
    {
        try
        {
            // The host runs the script through WebView2, which hands back the script's value
            // encoded as JSON. The script returns the output of JSON.stringify, so raw is a JSON
            // string literal that wraps a second JSON document, and it has to be decoded twice:
            // once here to get the inner text, then again by JsonDocument.Parse below. A script
            // that produced no value comes back as the literal null, which decodes to a null
            // string and ends as an empty result.
            var json = JsonSerializer.Deserialize<string>(raw);
            // The decoded string is null only when the outer JSON was the null literal.
            if (json == null) return RenderedFindResult.Empty;
            // JsonDocument rents pooled buffers, so it is disposed at the end of the method. The
            // snippet strings are copied out with GetString before that happens.
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            // A missing count means no matches. GetInt32 throws InvalidOperationException when the
            // value is not a number, and FormatException when it is a number that does not fit in
            // an int. Both are caught below, so one bad field discards the whole result instead of
            // yielding a partial one.
            int count = root.TryGetProperty("count", out var c) ? c.GetInt32() : 0;
            // A missing index falls back to -1, the same value the script uses for no current
            // match.
            int index = root.TryGetProperty("index", out var i) ? i.GetInt32() : -1;
            var snippets = new List<RenderedFindSnippet>();
            // Snippets are optional. If the property is missing or is not an array, the result
            // keeps its count with an empty snippet list. The count can also be larger than the
            // number of snippets, because the script stops listing after 1000 of them while it
            // goes on counting hits.
            if (root.TryGetProperty("snippets", out var s) && s.ValueKind == JsonValueKind.Array)
            {
                foreach (var snippet in s.EnumerateArray())
                {
                    // Each snippet is a three-element array: the text before the match, the match
                    // as it appears on the page, and the text after it. The two context parts hold
                    // at most 48 characters each, with runs of whitespace collapsed to one space.
                    // Entries of any other shape are skipped rather than failing the whole result.
                    // A JSON null in a slot becomes an empty string. Any other non-string value
                    // makes GetString throw InvalidOperationException, which the filter below
                    // turns into an empty result.
                    if (snippet.ValueKind == JsonValueKind.Array && snippet.GetArrayLength() == 3)
                        snippets.Add(new RenderedFindSnippet(
                            snippet[0].GetString() ?? "",
                            snippet[1].GetString() ?? "",
                            snippet[2].GetString() ?? ""));
                }
            }
            // The current index is reported only when there is at least one match and the script
            // sent a non-negative index. The script sends -1 both when nothing matched and when
            // the query was empty. For example, {"count":3,"index":2} gives count 3 and index 2,
            // while {"count":0,"index":-1} gives count 0 and no index. The index is taken exactly
            // as sent and is not compared with count here.
            return new RenderedFindResult(count, count > 0 && index >= 0 ? index : null, snippets);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            // Malformed output is reported the same way as a search that found nothing, so the
            // caller cannot tell the two apart.
            return RenderedFindResult.Empty;
        }
    }

    /// <summary>
    /// The search-and-highlight script. <paramref name="step"/> is one of
    /// <c>next</c>, <c>previous</c>, <c>index</c> (<paramref name="target"/>),
    /// <c>refresh</c> (re-apply a live query after the page content changed,
    /// keeping the hit being read), or anything else for the first hit at or
    /// below the top of the view.
    /// </summary>
    /// <remarks>
    /// Each run clears the previous marks before marking again; the state lives
    /// on the page as <c>window.brarinixFindState</c>. Matching is optionally
    /// case-sensitive, accent-sensitive and whole-word, and walks text nodes, so
    /// a match has to lie within one text node.
    /// </remarks>
    public static string Search(
        string query, bool caseSensitive, bool accentSensitive, bool wholeWord, string step, int target) => $@"(function () {{
  var query = {JsonSerializer.Serialize(query)};
  var caseSensitive = {(caseSensitive ? "true" : "false")};
  var accentSensitive = {(accentSensitive ? "true" : "false")};
  var wholeWord = {(wholeWord ? "true" : "false")};
  var step = {JsonSerializer.Serialize(step)};
  var target = {target};
  var maxSnippets = 1000;
  var state = window.brarinixFindState || {{ key: '', index: -1 }};
  var key = [query, caseSensitive, accentSensitive, wholeWord].join('\u0000');

  function clearMarks(root) {{
    var marks = Array.prototype.slice.call(root.querySelectorAll('mark.brarinix-find-hit'));
    marks.forEach(function (mark) {{
      var parent = mark.parentNode;
      if (!parent) {{ return; }}
      parent.replaceChild(document.createTextNode(mark.textContent), mark);
      parent.normalize();
    }});
  }}

  // Folding can change length (a decomposed ""é"" folds to one unit
  // when accents are ignored), so starts/ends map each folded unit
  // back to the original text and the highlight covers what is
  // actually on the page.
  var combiningMarks = /\p{{M}}/gu;
  function fold(text) {{
    var folded = '';
    var starts = [];
    var ends = [];
    for (var i = 0; i < text.length; ) {{
      var code = text.charCodeAt(i);
      var width = code >= 0xD800 && code <= 0xDBFF && i + 1 < text.length ? 2 : 1;
      var piece = text.slice(i, i + width);
      if (!accentSensitive) {{ piece = piece.normalize('NFD').replace(combiningMarks, ''); }}
      if (!caseSensitive) {{ piece = piece.toLowerCase(); }}
      if (piece.length) {{
        for (var k = 0; k < piece.length; k++) {{
          folded += piece[k];
          starts.push(i);
          ends.push(i + width);
        }}
      }} else if (ends.length) {{
        // A lone combining mark joins the preceding character.
        ends[ends.length - 1] = i + width;
      }}
      i += width;
    }}
    return {{ folded: folded, starts: starts, ends: ends }};
  }}

  var wordChar = /[\p{{L}}\p{{N}}_]/u;
  function isWholeWord(text, start, end) {{
    var before = start > 0 ? text.charAt(start - 1) : '';
    var after = end < text.length ? text.charAt(end) : '';
    return !(before && wordChar.test(before)) && !(after && wordChar.test(after));
  }}

  function ensureStyle() {{
    if (document.getElementById('brarinix-find-style')) {{ return; }}
    var style = document.createElement('style');
    style.id = 'brarinix-find-style';
    style.textContent = 'mark.brarinix-find-hit{{background:#fff176;color:#111827;padding:0 1px;border-radius:2px}}mark.brarinix-find-current{{background:#ff9800;color:#111827}}';
    (document.head || document.documentElement).appendChild(style);
  }}

  function markMatches(root, needle, caret) {{
    var hits = [];
    var snippets = [];
    var foldedNeedle = fold(needle).folded;
    if (!foldedNeedle.length) {{ return {{ hits: hits, snippets: snippets }}; }}
    var walker = document.createTreeWalker(root, NodeFilter.SHOW_TEXT, {{
      acceptNode: function (node) {{
        if (!node.nodeValue || !node.nodeValue.trim()) {{ return NodeFilter.FILTER_REJECT; }}
        var parent = node.parentElement;
        if (!parent) {{ return NodeFilter.FILTER_REJECT; }}
        if (parent.closest && parent.closest('svg')) {{ return NodeFilter.FILTER_REJECT; }}
        var tag = parent.tagName ? parent.tagName.toLowerCase() : '';
        if (tag === 'script' || tag === 'style' || (tag === 'mark' && parent.classList.contains('brarinix-find-hit'))) {{ return NodeFilter.FILTER_REJECT; }}
        return NodeFilter.FILTER_ACCEPT;
      }}
    }});
    var nodes = [];
    while (walker.nextNode()) {{
      var candidate = walker.currentNode;
      var map = fold(candidate.nodeValue);
      if (map.folded.indexOf(foldedNeedle) !== -1) {{
        nodes.push({{ node: candidate, map: map }});
      }}
    }}
    nodes.forEach(function (entry) {{
      var node = entry.node;
      var map = entry.map;
      var text = node.nodeValue;
      var frag = document.createDocumentFragment();
      var pos = 0;
      var found = false;
      var idx = map.folded.indexOf(foldedNeedle);
      while (idx !== -1) {{
        var start = map.starts[idx];
        var end = map.ends[idx + foldedNeedle.length - 1];
        if (start >= pos && (!wholeWord || isWholeWord(text, start, end))) {{
          var atCaret = caret && caret.node === node && start <= caret.offset && caret.offset <= end;
          if (atCaret) {{
            // Counted and listed, left as plain text (see editingCaretPoint).
            hits.push({{ unmarked: true, element: node.parentElement }});
          }} else {{
            if (start > pos) {{ frag.appendChild(document.createTextNode(text.slice(pos, start))); }}
            var mark = document.createElement('mark');
            mark.className = 'brarinix-find-hit';
            mark.textContent = text.slice(start, end);
            frag.appendChild(mark);
            hits.push(mark);
          }}
          if (snippets.length < maxSnippets) {{
            snippets.push([
              text.slice(Math.max(0, start - 48), start).replace(/\s+/g, ' '),
              text.slice(start, end),
              text.slice(end, end + 48).replace(/\s+/g, ' ')
            ]);
          }}
          if (!atCaret) {{
            pos = end;
            found = true;
          }}
          idx = map.folded.indexOf(foldedNeedle, idx + foldedNeedle.length);
        }} else {{
          idx = map.folded.indexOf(foldedNeedle, idx + 1);
        }}
      }}
      if (!found) {{ return; }}
      if (pos < text.length) {{ frag.appendChild(document.createTextNode(text.slice(pos))); }}
      node.parentNode.replaceChild(frag, node);
    }});
    return {{ hits: hits, snippets: snippets }};
  }}

  {SelectionHelpers}

  if (!document.body) {{ return JSON.stringify({{ count: 0, index: -1, snippets: [] }}); }}
  var savedSelection = saveSelection();
  clearMarks(document.body);
  if (!query.length) {{
    restoreSelection(savedSelection);
    window.brarinixFindState = null;
    return JSON.stringify({{ count: 0, index: -1, snippets: [] }});
  }}
  ensureStyle();
  var marked = markMatches(document.body, query, editingCaretPoint(savedSelection));
  restoreSelection(savedSelection);
  var hits = marked.hits;
  function hitElement(hit) {{ return hit.unmarked ? hit.element : hit; }}
  if (!hits.length) {{
    window.brarinixFindState = {{ key: key, index: -1 }};
    return JSON.stringify({{ count: 0, index: -1, snippets: [] }});
  }}

  var sameQuery = state.key === key && state.index >= 0;
  var index = 0;
  if (step === 'next') {{
    index = sameQuery ? (state.index + 1) % hits.length : 0;
  }} else if (step === 'previous') {{
    index = sameQuery ? (state.index - 1 + hits.length) % hits.length : hits.length - 1;
  }} else if (step === 'index') {{
    index = Math.min(Math.max(target, 0), hits.length - 1);
  }} else if (step === 'refresh') {{
    index = sameQuery ? Math.min(state.index, hits.length - 1) : 0;
  }} else {{
    index = 0;
    for (var h = 0; h < hits.length; h++) {{
      if (hitElement(hits[h]).getBoundingClientRect().top >= 0) {{ index = h; break; }}
    }}
  }}
  if (!hits[index].unmarked) {{ hits[index].classList.add('brarinix-find-current'); }}
  if (step !== 'refresh') {{
    hitElement(hits[index]).scrollIntoView({{ behavior: 'smooth', block: 'center' }});
  }}
  window.brarinixFindState = {{ key: key, index: index }};
  return JSON.stringify({{ count: hits.length, index: index, snippets: marked.snippets }});
}})();";

    /// <summary>Removes the highlight marks the search script adds and restores
    /// the text nodes they had split.</summary>
    public static readonly string Clear = @"(function () {
  " + SelectionHelpers + @"
  var savedSelection = saveSelection();
  var marks = Array.prototype.slice.call(document.querySelectorAll('mark.brarinix-find-hit'));
  marks.forEach(function (mark) {
    var parent = mark.parentNode;
    if (!parent) { return; }
    parent.replaceChild(document.createTextNode(mark.textContent), mark);
    parent.normalize();
  });
  window.brarinixFindState = null;
  restoreSelection(savedSelection);
})();";
}
