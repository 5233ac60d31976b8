/*
 * Embeds a JavaScript snippet that links selections in the rendered preview to positions in its
 * text with whitespace collapsed. Selection, mouse and key events are merged through a zero-delay
 * timer. The selection start is then counted as the number of flattened characters before the
 * range. The selected text, up to 80 characters of context on each side and the start's fractional
 * position are posted. An incoming request is placed at the match nearest its expected position,
 * falling back to the suffix, then the end of the prefix, then the position alone. A flag set
 * while applying blocks reports for 50 ms, so the host's own selection is not echoed back.
 */
namespace ZalnoLin.App;

/// <summary>
/// Holds the selection-sync script for the preview. It talks to the host only through WebView2
/// 'renderSelection' messages and the global brarinixApplySourceSelection function.
/// </summary>
internal static class PreviewSelectionBridge
{
    /// <summary>
    /// Flattening keeps non-whitespace characters plus one space per inner whitespace run, mapping
    /// a collapsed space to the run's last whitespace character and dropping leading or trailing
    /// whitespace. Positions travel as start/(length-1): start 50 in a 201-character text gives
    /// 0.25, which on a 401-character text becomes expected round(0.25*400) = 100.
    /// nearestOccurrence steps past each match by the needle length, so overlapping matches are
    /// skipped and a tie keeps the earlier one. A prefix ending at the text's end gives a start
    /// equal to the map length, so pastLast puts the caret after the last character.
    /// </summary>
    public const string Script = """
(function () {
  if (window.__brarinixSelectionTrackingInstalled) { return; }
  window.__brarinixSelectionTrackingInstalled = true;

  function normalize(value) {
    return (value || '').replace(/\s+/g, ' ').trim();
  }

  function textNodes() {
    var result = [];
    if (!document.body) { return result; }
    var walker = document.createTreeWalker(document.body, NodeFilter.SHOW_TEXT, {
      acceptNode: function (node) {
        var parent = node.parentElement;
        if (!parent) { return NodeFilter.FILTER_REJECT; }
        var tag = (parent.tagName || '').toLowerCase();
        if (tag === 'script' || tag === 'style' || tag === 'noscript') {
          return NodeFilter.FILTER_REJECT;
        }
        return NodeFilter.FILTER_ACCEPT;
      }
    });
    while (walker.nextNode()) { result.push(walker.currentNode); }
    return result;
  }

  function flattened() {
    var chars = [];
    var map = [];
    var pendingSpace = null;
    textNodes().forEach(function (node) {
      var value = node.nodeValue || '';
      for (var i = 0; i < value.length; i += 1) {
        if (/\s/.test(value[i])) {
          pendingSpace = { node: node, offset: i };
        } else {
          if (pendingSpace && chars.length) {
            chars.push(' ');
            map.push(pendingSpace);
          }
          pendingSpace = null;
          chars.push(value[i]);
          map.push({ node: node, offset: i });
        }
      }
    });
    return { text: chars.join(''), map: map };
  }

  function nearestOccurrence(haystack, needle, expected) {
    if (!needle) { return -1; }
    var best = -1;
    var bestDistance = Number.MAX_SAFE_INTEGER;
    var from = 0;
    var lowerHaystack = haystack.toLowerCase();
    var lowerNeedle = needle.toLowerCase();
    while (from <= haystack.length) {
      var found = lowerHaystack.indexOf(lowerNeedle, from);
      if (found < 0) { break; }
      var distance = Math.abs(found - expected);
      if (distance < bestDistance) {
        best = found;
        bestDistance = distance;
      }
      from = found + Math.max(1, needle.length);
    }
    return best;
  }

  function reportSelection() {
    if (window.__brarinixApplyingSelection) { return; }
    var selection = window.getSelection();
    if (!selection || !selection.rangeCount || !document.body) { return; }
    var range = selection.getRangeAt(0);
    if (!document.body.contains(range.commonAncestorContainer)) { return; }
    var flat = flattened();
    var start = flat.map.filter(function (point) {
      return range.comparePoint(point.node, point.offset) < 0;
    }).length;
    var selected = normalize(range.toString());
    var prefix = flat.text.slice(Math.max(0, start - 80), start);
    var suffix = flat.text.slice(start + selected.length, start + selected.length + 80);
    var ratio = flat.text.length > 1 ? start / (flat.text.length - 1) : 0;
    if (window.chrome && window.chrome.webview) {
      window.chrome.webview.postMessage({
        kind: 'renderSelection',
        text: selected,
        prefix: prefix,
        suffix: suffix,
        ratio: ratio
      });
    }
  }

  window.brarinixApplySourceSelection = function (request) {
    var flat = flattened();
    if (!flat.map.length) { return; }
    var expected = Math.round(Math.max(0, Math.min(1, request.ratio || 0)) * (flat.text.length - 1));
    var selected = normalize(request.text);
    var prefix = normalize(request.prefix).slice(-80);
    var suffix = normalize(request.suffix).slice(0, 80);
    var start = selected ? nearestOccurrence(flat.text, selected, expected) : -1;
    var length = selected.length;
    if (start < 0 && suffix) {
      start = nearestOccurrence(flat.text, suffix, expected);
      length = 0;
    }
    if (start < 0 && prefix) {
      var prefixStart = nearestOccurrence(flat.text, prefix, expected);
      if (prefixStart >= 0) {
        start = prefixStart + prefix.length;
        length = 0;
      }
    }
    if (start < 0) {
      start = Math.max(0, Math.min(flat.map.length - 1, expected));
      length = 0;
    }
    var end = Math.max(start, Math.min(flat.map.length, start + length));
    var startPoint = flat.map[Math.min(start, flat.map.length - 1)];
    var pastLast = start >= flat.map.length ? 1 : 0;
    var endPoint = end > start
      ? flat.map[Math.min(end - 1, flat.map.length - 1)]
      : startPoint;
    var range = document.createRange();
    range.setStart(startPoint.node, startPoint.offset + pastLast);
    range.setEnd(endPoint.node, end > start ? endPoint.offset + 1 : endPoint.offset + pastLast);
    var selection = window.getSelection();
    window.__brarinixApplyingSelection = true;
    selection.removeAllRanges();
    selection.addRange(range);
    var target = startPoint.node.nodeType === Node.ELEMENT_NODE
      ? startPoint.node
      : startPoint.node.parentElement;
    if (target && target.scrollIntoView) {
      target.scrollIntoView({ behavior: 'auto', block: 'center', inline: 'nearest' });
    }
    window.setTimeout(function () { window.__brarinixApplyingSelection = false; }, 50);
  };

  var timer = null;
  function scheduleReport() {
    window.clearTimeout(timer);
    timer = window.setTimeout(reportSelection, 0);
  }
  document.addEventListener('selectionchange', scheduleReport);
  document.addEventListener('mouseup', scheduleReport);
  document.addEventListener('keyup', scheduleReport);
})();
""";
}
