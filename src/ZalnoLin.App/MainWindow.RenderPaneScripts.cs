/*
 * Keeps the preview web view's document-created scripts in step with two pane modes, using one id
 * field per script as the record of what is registered. RefreshRenderPaneScriptsAsync reads
 * RenderPaneEditingActive and RenderPaneAlignmentActive. It then adds or removes the selection
 * tracker, the alignment script and the caret script in that order, and only on full success
 * copies the editing mode into renderCaretInstalled. The scripts read the renderer's data-src
 * ("start,length") and data-srcmap ("textOffset:sourceOffset" pairs) attributes, and they talk to
 * the host through chrome.webview.postMessage messages such as renderSelection, renderCaret,
 * renderEdit and renderCommand. The alignment and caret scripts call into each other through
 * window globals when both are present. All three touch the __brarinixApplyingSelection flag,
 * which mutes selection reports while a position is being applied.
 */
namespace ZalnoLin.App;

public partial class MainWindow
{
    /// <summary>
    /// Brings the preview's three document-created scripts in line with the current pane modes. The
    /// selection tracker is registered only while alignment is off. The alignment script is
    /// registered only while alignment is on. The caret/editing script is registered only while
    /// render-pane editing is active. Each script id field is non-null exactly while its script is
    /// registered, so calling this again with unchanged modes adds and removes nothing.
    /// Registration and removal affect documents created after the call; a page already loaded
    /// keeps whatever it ran at creation.
    /// </summary>
    private async Task RefreshRenderPaneScriptsAsync()
    {
        // Before the preview is ready, or while CoreWebView2 is still null, there is nothing to
        // register against. The script ids stay as they are, so a later call after readiness
        // performs the full reconciliation.
        if (!previewReady || PreviewWebView.CoreWebView2 is null)
        {
            // Returning here also skips the renderCaretInstalled assignment at the end, so that
            // flag keeps describing the last completed reconciliation rather than the newly
            // requested modes.
            return;
        }

        // Both modes are read once, before the first await. Every decision below, and the final
        // renderCaretInstalled value, then uses the same snapshot even if the properties change
        // while a registration is pending.
        var wantsCaret = RenderPaneEditingActive;
        // The two flags give four outcomes. With editing and alignment both off, only the
        // selection tracker is registered. With editing on and alignment off, the tracker and the
        // caret script are registered. With alignment on and editing off, only the alignment
        // script is registered. With both on, the alignment and caret scripts are registered and
        // the tracker is removed. The caret script does not define brarinixSetCurrentBlock or
        // brarinixPlaceCaretAtSource; those come from the alignment script, so in the editing-only
        // case its presence check skips the current-block call.
        var wantsAlignment = RenderPaneAlignmentActive;

        // The registration calls can throw, and the awaits can resume after the view has changed.
        // Any failure ends the whole reconciliation at that point.
        try
        {
            // The selection tracker and the alignment script are never both requested: the tracker
            // exists only when alignment is off. The null check on selectionScriptId keeps
            // repeated calls from stacking a second copy. Inside a page the script also guards
            // itself with __brarinixSelectionTrackingInstalled, so running twice in one document
            // installs its listeners once.
            if (!wantsAlignment && selectionScriptId is null)
            {
                // The tracker works on a flattened copy of the body text. flattened walks the text
                // nodes outside script, style and noscript and drops leading and trailing
                // whitespace. It collapses each inner whitespace run to one space and records, for
                // every kept character, the text node and offset it came from; a collapsed space
                // maps to the last whitespace character of its run. For the text "a  b" the result
                // is "a b", with map points at offsets 0, 2 and 3. A whitespace run that crosses
                // from one text node into the next still becomes a single space.
                selectionScriptId = await PreviewWebView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                    """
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
                    """);
            }
            else if (wantsAlignment && selectionScriptId is not null)
            {
                // Removing the registration stops future documents from receiving the tracker. The
                // current page keeps brarinixApplySourceSelection and its listeners until it is
                // replaced.
                PreviewWebView.CoreWebView2.RemoveScriptToExecuteOnDocumentCreated(selectionScriptId);
                // Cleared only after the removal call returns, so a throw leaves the id pointing
                // at a script that is still registered.
                selectionScriptId = null;
            }

            // The alignment script is registered at most once per id. Its in-page guard,
            // __brarinixAlignInstalled, covers a second run within the same document.
            if (wantsAlignment && alignmentScriptId is null)
            {
                // Installs once per document and exposes host-callable functions on window. The
                // styles are added through brarinixWhenReady, which runs immediately if a body
                // exists and otherwise once on DOMContentLoaded. __brarinixHighlightBlocks starts
                // true unless it was already set to false. brarinixSetBlockHighlighting changes
                // that flag and, when turning it off, also removes the current-block class.
                // brarinixSetPaneFocused creates the fixed ring element at most once and toggles
                // the body class that the injected CSS uses to show it. __brarinixPost exposes the
                // postMessage wrapper to other code in the page.
                alignmentScriptId = await PreviewWebView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                    """
                    (function () {
                      if (window.__brarinixAlignInstalled) { return; }
                      window.__brarinixAlignInstalled = true;
                      function brarinixWhenReady(install) {
                      if (document.body) { install(); return; }
                      document.addEventListener('DOMContentLoaded', function () { install(); }, { once: true });
                    }

                      function post(payload) {
                        if (window.chrome && window.chrome.webview) {
                          window.chrome.webview.postMessage(payload);
                        }
                      }
                      window.__brarinixPost = post;

                      brarinixWhenReady(function () {
                        // Shadows the source pane's current-line highlight onto the block the
                        // caret is in. Deliberately a CSS class with an appearance-adaptive
                        // colour rather than a colour computed in C#: the preview has its own
                        // System/Dark/Light control, so a colour matched to the app's theme
                        // would be wrong whenever those two disagree.
                        var style = document.createElement('style');
                        style.textContent =
                          '.brarinix-current-block { background: rgba(128,128,128,0.13);' +
                          ' border-radius: 3px; }' +
                          '@media (prefers-color-scheme: dark) {' +
                          '  .brarinix-current-block { background: rgba(255,255,255,0.07); } }' +
                          '::highlight(brarinix-source-selection) {' +
                          '  background: Highlight; color: HighlightText; }' +
                          '#brarinix-focus-ring {' +
                          '  position: fixed; inset: 0; pointer-events: none; z-index: 2147483647;' +
                          '  border: 2px solid Highlight; border-radius: 2px; display: none; }' +
                          'body.brarinix-pane-focused #brarinix-focus-ring { display: block; }';
                        if (document.head) { document.head.appendChild(style); }
                      });

                      window.__brarinixHighlightBlocks = window.__brarinixHighlightBlocks !== false;

                      window.brarinixSetCurrentBlock = function (el) {
                        var previous = document.querySelector('.brarinix-current-block');
                        if (previous && previous !== el) {
                          previous.classList.remove('brarinix-current-block');
                        }
                        if (el && window.__brarinixHighlightBlocks) {
                          el.classList.add('brarinix-current-block');
                        }
                      };

                      // Resolve a SOURCE offset to a DOM position. Shared by the caret and
                      // the selection highlight, which need the same answer and must not
                      // drift apart.
                      //
                      // Every failure mode here costs the user their focus: a caret that
                      // cannot be placed leaves the pane focused with nothing in it, and the
                      // next keystroke goes nowhere. So each step degrades to the nearest
                      // defensible position rather than giving up.
                      window.__brarinixDOMPositionForSource = function (sourceOffset) {
                        var nodes = document.querySelectorAll('[data-src]');
                        var target = null, best = -1;
                        var fallback = null, fallbackStart = -1;
                        for (var i = 0; i < nodes.length; i++) {
                          // A caret target must carry a MAP. A container — <ul>, <table>,
                          // <blockquote> — has a data-src spanning its whole extent but no
                          // map, and measuring into one from its start is meaningless: its
                          // source holds markers and separators its rendered text does not.
                          //
                          // "Has no data-src descendants" was the first attempt at this and
                          // was wrong: a list item that contains a nested list has both its
                          // own text and a child block, and excluding it stopped the caret
                          // reaching the outer item at all.
                          if (!nodes[i].hasAttribute('data-srcmap')) { continue; }
                          var span = (nodes[i].getAttribute('data-src') || '').split(',');
                          var start = parseInt(span[0], 10);
                          var length = parseInt(span[1], 10);
                          if (isNaN(start) || isNaN(length)) { continue; }
                          // Innermost wins: a list and its items both contain the offset,
                          // and the item is the one carrying a usable map. Ties on start go
                          // to the later node in document order, which is the deeper one.
                          if (start <= sourceOffset && sourceOffset <= start + length && start >= best) {
                            target = nodes[i];
                            best = start;
                          }
                          // Return at the end of a block, and the blank line between two
                          // blocks, land on an offset no block spans. The preceding block's
                          // end is the only position that is even approximately right, and it
                          // keeps the pane usable.
                          if (start <= sourceOffset && start >= fallbackStart) {
                            fallback = nodes[i];
                            fallbackStart = start;
                          }
                        }
                        var atEnd = false;
                        if (!target) {
                          target = fallback;
                          atEnd = true;
                        }
                        if (!target) { target = document.body; atEnd = true; }
                        if (!target) { return null; }

                        var textOffset = 0;
                        if (!atEnd) {
                          // Walk the block's breakpoints for the last one at or before the
                          // offset; between breakpoints the mapping is one-to-one.
                          var raw = target.getAttribute('data-srcmap');
                          if (raw) {
                            var pairs = raw.split(',');
                            var chosen = null;
                            for (var j = 0; j < pairs.length; j++) {
                              var parts = pairs[j].split(':');
                              var t = parseInt(parts[0], 10);
                              var srcOffset = parseInt(parts[1], 10);
                              if (isNaN(t) || isNaN(srcOffset)) { continue; }
                              if (srcOffset <= sourceOffset) { chosen = { text: t, source: srcOffset }; }
                            }
                            if (chosen) {
                              textOffset = chosen.text + (sourceOffset - chosen.source);
                            } else {
                              atEnd = true;   // offset sits before the block's first breakpoint
                            }
                          } else {
                            // Blocks the renderer has not mapped are still 1:1 with their
                            // source until inline syntax appears, so measuring from the block
                            // start beats refusing.
                            var blockSpan = (target.getAttribute('data-src') || '').split(',');
                            var blockStart = parseInt(blockSpan[0], 10);
                            textOffset = isNaN(blockStart) ? 0 : Math.max(0, sourceOffset - blockStart);
                          }
                        }

                        var range = document.createRange();
                        var placed = false;
                        if (!atEnd) {
                          var walker = document.createTreeWalker(target, NodeFilter.SHOW_TEXT, null);
                          var seen = 0;
                          while (walker.nextNode()) {
                            var node = walker.currentNode;
                            var len = (node.nodeValue || '').length;
                            if (seen + len >= textOffset) {
                              range.setStart(node, Math.max(0, Math.min(len, textOffset - seen)));
                              range.collapse(true);
                              placed = true;
                              break;
                            }
                            seen += len;
                          }
                        }
                        if (!placed) {
                          // An empty block — the new bullet or empty paragraph a Return just
                          // created — has no text node to measure into. Collapse to the
                          // element's own content position instead; without this the caret
                          // silently failed to place and the pane lost focus on every Return
                          // at the end of a list.
                          //
                          // Collapse direction matters and is not cosmetic. Running off the
                          // end of the block's text (the offset was computed against a source
                          // the DOM has not caught up with) used to collapse to the START,
                          // which is why typing quickly could teleport the user from the end
                          // of a paragraph to its beginning mid-word.
                          try {
                            range.selectNodeContents(target);
                            range.collapse(!atEnd && textOffset === 0);
                          } catch (_) {
                            return null;
                          }
                        }
                        return { node: range.startContainer, offset: range.startOffset };
                      };

                      // Placing the caret is a focus operation: writing to the selection in a
                      // contenteditable body makes the web view take the keyboard. The host
                      // decides whether that should happen and only calls this when it
                      // should — the display-only mirror uses the highlight instead.
                      window.brarinixPlaceCaretAtSource = function (sourceOffset) {
                        var position = window.__brarinixDOMPositionForSource(sourceOffset);
                        if (!position) { return false; }
                        var selection = window.getSelection();
                        if (!selection) { return false; }
                        var range = document.createRange();
                        range.setStart(position.node, position.offset);
                        range.collapse(true);
                        window.__brarinixApplyingSelection = true;
                        selection.removeAllRanges();
                        selection.addRange(range);
                        window.setTimeout(function () {
                          window.__brarinixApplyingSelection = false;
                        }, 50);
                        return true;
                      };

                      // Mirror a SOURCE selection into the rendered pane for display only.
                      //
                      // The obvious implementation — set window.getSelection() — is a focus
                      // operation on a contenteditable body, so it pulled the keyboard out of
                      // the source pane every time the user selected something there. The CSS
                      // Custom Highlight API paints a range without touching the selection or
                      // focus at all. Where it is unavailable this is a no-op: losing the
                      // highlight is a fair price, taking the keyboard is not.
                      window.brarinixHighlightSource = function (start, end) {
                        if (typeof Highlight === 'undefined' || !window.CSS || !CSS.highlights) {
                          return false;
                        }
                        CSS.highlights.delete('brarinix-source-selection');
                        if (end <= start) { return true; }

                        var from = window.__brarinixDOMPositionForSource(start);
                        var to = window.__brarinixDOMPositionForSource(end);
                        if (!from || !to) { return false; }
                        try {
                          var range = document.createRange();
                          range.setStart(from.node, from.offset);
                          range.setEnd(to.node, to.offset);
                          CSS.highlights.set('brarinix-source-selection', new Highlight(range));
                          return true;
                        } catch (_) {
                          return false;
                        }
                      };

                      // Replace the rendered content without a navigation. A reload throws
                      // the page away — scroll position, injected scripts, the focus ring,
                      // the caret — and every catch-up render did one. That is the visible
                      // "bouncing around", and none of it is necessary when only the body has
                      // changed. The cost of a reload is not the load.
                      window.brarinixReplaceBody = function (html) {
                        if (!document.body) { return false; }
                        document.body.innerHTML = html;
                        if (window.__brarinixMarkAtomic) { window.__brarinixMarkAtomic(); }
                        return true;
                      };

                      // Guarantee the pane has a caret whenever it has the keyboard.
                      //
                      // Taking focus without placing one leaves a focused contenteditable
                      // body with no selection, and such a body has no caret to move: every
                      // arrow key does nothing, there is no insertion point on screen, and
                      // the pane looks frozen. The user cannot even click their way out if
                      // the click lands on atomic content.
                      window.brarinixEnsureCaret = function () {
                        if (!document.body) { return false; }
                        var selection = window.getSelection();
                        if (selection && selection.rangeCount) {
                          var node = selection.getRangeAt(0).startContainer;
                          if (node && document.body.contains(node)) { return true; }
                        }
                        var first = document.querySelector('[data-srcmap]');
                        if (!first) { return false; }
                        var range = document.createRange();
                        range.selectNodeContents(first);
                        range.collapse(true);
                        selection = window.getSelection();
                        selection.removeAllRanges();
                        selection.addRange(range);
                        return true;
                      };

                      // The extent of the TOP-LEVEL block containing a source offset.
                      //
                      // The page is the authority here. Its data-src attributes came from the
                      // renderer's own block splitting, so answering from them cannot drift
                      // away from what a whole render would have decided — which a second
                      // block splitter written on the host side certainly could.
                      window.brarinixTopLevelBlockSpan = function (offset) {
                        var nodes = document.querySelectorAll('[data-src]');
                        for (var i = 0; i < nodes.length; i++) {
                          var el = nodes[i];
                          if (el.parentElement && el.parentElement.closest('[data-src]')) { continue; }
                          var raw = (el.getAttribute('data-src') || '').split(',');
                          var start = parseInt(raw[0], 10);
                          var len = parseInt(raw[1], 10);
                          if (isNaN(start) || isNaN(len)) { continue; }
                          if (offset >= start && offset <= start + len) { return [start, len]; }
                        }
                        return null;
                      };

                      // Replace ONE block and repair the offsets after it.
                      //
                      // Re-rendering a whole document on every typing pause makes the browser
                      // lay the entire page out again, which is the lag and the pane that
                      // stays blank until scrolled. One block costs the same as one block
                      // regardless of how long the document is.
                      //
                      // The blocks after the edit have not changed, but their source offsets
                      // have all moved by the edit's length. Shifting attributes is
                      // arithmetic on a few thousand elements; re-rendering them is not.
                      //
                      // `caretSource` is not a convenience. Replacing the block destroys the
                      // node the caret is in, and the browser leaves it in a text node with
                      // no block ancestor — a position every edit message resolves to
                      // nothing, so keystrokes are silently DISCARDED until something puts it
                      // back. Restoring it from the host is a round trip away, and a fast
                      // typist loses every character in the gap. It has to happen here, in
                      // the same call, before this function returns.
                      window.brarinixReplaceBlock = function (blockStart, html, delta, caretSource) {
                        var nodes = document.querySelectorAll('[data-src]');
                        var target = null;
                        for (var i = 0; i < nodes.length; i++) {
                          var span = (nodes[i].getAttribute('data-src') || '').split(',');
                          if (parseInt(span[0], 10) === blockStart &&
                              nodes[i].parentElement &&
                              !nodes[i].parentElement.closest('[data-src]')) {
                            target = nodes[i];
                            break;
                          }
                        }
                        if (!target) { return false; }

                        var replacement = document.createElement('div');
                        replacement.innerHTML = html;
                        var inserted = Array.prototype.slice.call(replacement.childNodes);
                        if (!inserted.length) { return false; }

                        var parent = target.parentNode;
                        var after = target.nextSibling;
                        parent.removeChild(target);
                        for (var j = 0; j < inserted.length; j++) {
                          parent.insertBefore(inserted[j], after);
                        }

                        if (delta !== 0) {
                          // Everything positioned after the edit moves by the same amount.
                          var all = document.querySelectorAll('[data-src]');
                          for (var k = 0; k < all.length; k++) {
                            var el = all[k];
                            var raw = (el.getAttribute('data-src') || '').split(',');
                            var start = parseInt(raw[0], 10);
                            if (isNaN(start) || start < blockStart) { continue; }
                            // The replaced block's own descendants already carry corrected
                            // offsets: they were rendered with the document's coordinates.
                            var isNew = false;
                            for (var m = 0; m < inserted.length; m++) {
                              if (inserted[m].nodeType === 1 &&
                                  (inserted[m] === el || inserted[m].contains(el))) { isNew = true; break; }
                            }
                            if (isNew) { continue; }
                            el.setAttribute('data-src', (start + delta) + ',' + raw[1]);
                            var map = el.getAttribute('data-srcmap');
                            if (!map) { continue; }
                            el.setAttribute('data-srcmap', map.split(',').map(function (pair) {
                              var halves = pair.split(':');
                              return halves[0] + ':' + (parseInt(halves[1], 10) + delta);
                            }).join(','));
                          }
                        }
                        if (window.__brarinixMarkAtomic) { window.__brarinixMarkAtomic(); }
                        if (typeof caretSource === 'number' && window.brarinixPlaceCaretAtSource) {
                          window.brarinixPlaceCaretAtSource(caretSource);
                        }
                        return true;
                      };

                      window.brarinixSetPaneFocused = function (on) {
                        if (!document.body) { return; }
                        // Fixed, not an inset shadow on the body: the body is as tall as its
                        // content, so a shadow on it scrolls out of view and the affordance
                        // is missing exactly when the document is long enough to need it.
                        if (!document.getElementById('brarinix-focus-ring')) {
                          var ring = document.createElement('div');
                          ring.id = 'brarinix-focus-ring';
                          document.body.appendChild(ring);
                        }
                        document.body.classList.toggle('brarinix-pane-focused', !!on);
                      };

                      window.brarinixSetBlockHighlighting = function (on) {
                        window.__brarinixHighlightBlocks = !!on;
                        if (!on) {
                          var previous = document.querySelector('.brarinix-current-block');
                          if (previous) { previous.classList.remove('brarinix-current-block'); }
                        }
                      };

                      function spanOf(el) {
                        var raw = el.getAttribute('data-src');
                        if (!raw) { return null; }
                        var parts = raw.split(',');
                        var start = parseInt(parts[0], 10);
                        var length = parseInt(parts[1], 10);
                        if (isNaN(start) || isNaN(length)) { return null; }
                        return { start: start, end: start + length };
                      }

                      // The innermost block containing the offset, else the nearest one
                      // before it. Innermost wins because a blockquote and the paragraph
                      // inside it both contain the offset, and the paragraph is the better
                      // anchor; "nearest before" covers offsets in the blank lines between
                      // blocks, which belong to no block at all.
                      function blockFor(offset) {
                        var nodes = document.querySelectorAll('[data-src]');
                        var containing = null, containingStart = -1;
                        var preceding = null, precedingStart = -1;
                        for (var i = 0; i < nodes.length; i++) {
                          var span = spanOf(nodes[i]);
                          if (!span) { continue; }
                          if (span.start <= offset && offset < span.end && span.start > containingStart) {
                            containing = nodes[i];
                            containingStart = span.start;
                          }
                          if (span.start <= offset && span.start > precedingStart) {
                            preceding = nodes[i];
                            precedingStart = span.start;
                          }
                        }
                        return containing || preceding;
                      }

                      window.brarinixAlignToSource = function (request) {
                        var target = blockFor(request.offset);
                        if (!target) {
                          return false;
                        }
                        window.brarinixSetCurrentBlock(target);
                        var top = target.getBoundingClientRect().top;
                        var delta = top - request.targetY;
                        if (Math.abs(delta) < 1) { return true; }
                        window.__brarinixAligning = true;

                        // Absolute, not relative. scrollBy resolves the current position
                        // internally when it applies, so anything that moved the scroll
                        // between measuring and applying compounds; scrollTo states the
                        // destination, and a partial application is visible rather than
                        // silently accumulating.
                        window.scrollTo(0, window.scrollY + delta);

                        window.setTimeout(function () {
                          window.__brarinixAligning = false;
                        }, 300);
                        return true;
                      };
                    })();
                    """);
            }
            else if (!wantsAlignment && alignmentScriptId is not null)
            {
                // Unregistering affects only later documents; the loaded page keeps its alignment
                // functions and styles until it is replaced.
                PreviewWebView.CoreWebView2.RemoveScriptToExecuteOnDocumentCreated(alignmentScriptId);
                // Cleared after the removal call, so the id and the registration stay in step if
                // that call throws.
                alignmentScriptId = null;
            }

            // The caret script makes the body contentEditable, so it is registered only while
            // render-pane editing is active. Without it the preview stays display-only, and source
            // selections reach it through the highlight instead.
            if (wantsCaret && caretScriptId is null)
            {
                // Makes the body editable once per document and turns what the user does into host
                // messages instead of relying on DOM changes. The install step, run at once or on
                // DOMContentLoaded, sets contentEditable. It then starts a MutationObserver on the
                // body subtree, so any child-list change re-runs markAtomic and keeps sup,
                // footnote back-links, img, pre.mermaid and svg elements non-editable. cut and
                // dragstart are cancelled in the capture phase.
                caretScriptId = await PreviewWebView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                    """
                    (function () {
                      if (window.__brarinixCaretInstalled) { return; }
                      window.__brarinixCaretInstalled = true;
                      function brarinixWhenReady(install) {
                      if (document.body) { install(); return; }
                      document.addEventListener('DOMContentLoaded', function () { install(); }, { once: true });
                    }

                      function post(payload) {
                        if (window.chrome && window.chrome.webview) {
                          window.chrome.webview.postMessage(payload);
                        }
                      }

                      function postEdit(fields) {
                        fields.kind = 'renderEdit';
                        post(fields);
                      }

                      // Re-mark atomic content after the document is replaced by a
                      // re-render. Declared before the install below, which may run
                      // synchronously if this script is ever injected into a page that
                      // already has a body.
                      var observer = new MutationObserver(markAtomic);
                      var body = null;

                      brarinixWhenReady(function () {
                        body = document.body;
                        if (!body) { return; }
                        body.contentEditable = 'true';
                        body.spellcheck = false;
                        body.style.caretColor = 'auto';
                        // Editable regions get the OS spelling/substitution machinery and an
                        // editing context menu; neither belongs in a view of a document
                        // whose text lives in the other pane.
                        body.setAttribute('autocorrect', 'off');
                        body.setAttribute('autocapitalize', 'off');
                        markAtomic();
                        observer.observe(body, { childList: true, subtree: true });
                      });

                      // Cut, drop and drag stay refused: each would remove or move content
                      // the host has not been told about. Paste is allowed through, and
                      // becomes escaped content like anything else typed here — refusing it
                      // meant a character with no keyboard route could not be entered at all.
                      ['cut', 'dragstart'].forEach(function (name) {
                        document.addEventListener(name, function (e) { e.preventDefault(); }, true);
                      });

                      // An external drop — of a file or a browser image — is read here
                      // and posted to the host, the same shape paste already uses,
                      // rather than refused: WebView2 must be left free to accept
                      // external drops at all (`AllowExternalDrop` at its default) for
                      // this event to fire in the first place, and the page is the only
                      // place that can read what was actually dropped — there is no
                      // real filesystem path available to the host from an OS-level
                      // drop landing on a hosted web control.
                      document.addEventListener('drop', function (e) {
                        e.preventDefault();
                        var files = e.dataTransfer && e.dataTransfer.files;
                        for (var i = 0; files && i < files.length; i++) {
                          if ((files[i].type || '').indexOf('image/') !== 0) { continue; }
                          var file = files[i];
                          var reader = new FileReader();
                          reader.onload = function () {
                            var result = reader.result || '';
                            var comma = result.indexOf(',');
                            post({
                              kind: 'pasteImage',
                              mime: file.type,
                              base64: comma >= 0 ? result.slice(comma + 1) : '',
                              fileName: file.name || 'dropped-image'
                            });
                          };
                          reader.readAsDataURL(file);
                          return;
                        }
                        var url = e.dataTransfer && (e.dataTransfer.getData('text/uri-list') ||
                          e.dataTransfer.getData('text/plain'));
                        if (url) {
                          post({ kind: 'dropImageUrl', url: url.split(/\r?\n/)[0].trim() });
                        }
                      }, true);

                      // Paste is handled from the paste event rather than through
                      // `beforeinput`, because a readable clipboard is only reliably exposed
                      // there.
                      //
                      // An image on the clipboard is read and sent as bytes rather than
                      // through `postContentInsertion`, which only ever carries text: the
                      // host decides embed-vs-reference and does the actual insertion,
                      // the same as a drop or the Insert Image command, so the three
                      // cannot drift.
                      document.addEventListener('paste', function (e) {
                        e.preventDefault();
                        var items = e.clipboardData && e.clipboardData.items;
                        for (var i = 0; items && i < items.length; i++) {
                          if (items[i].kind !== 'file' || (items[i].type || '').indexOf('image/') !== 0) { continue; }
                          var file = items[i].getAsFile();
                          if (!file) { continue; }
                          var reader = new FileReader();
                          reader.onload = function () {
                            var result = reader.result || '';
                            var comma = result.indexOf(',');
                            post({
                              kind: 'pasteImage',
                              mime: file.type,
                              base64: comma >= 0 ? result.slice(comma + 1) : '',
                              fileName: file.name || 'pasted-image'
                            });
                          };
                          reader.readAsDataURL(file);
                          return;
                        }
                        var text = e.clipboardData && e.clipboardData.getData('text/plain');
                        if (!text) { return; }
                        postContentInsertion(text);
                      }, true);

                      function mappedCells(table) {
                        if (!table) { return []; }
                        return Array.prototype.slice.call(
                          table.querySelectorAll('td[data-srcmap], th[data-srcmap]'));
                      }

                      function caretToStartOf(el) {
                        var range = document.createRange();
                        range.selectNodeContents(el);
                        range.collapse(true);
                        var selection = window.getSelection();
                        selection.removeAllRanges();
                        selection.addRange(range);
                        if (document.body) { document.body.focus(); }
                      }

                      // Step the caret over content it cannot enter.
                      //
                      // An image is contenteditable=false, so it holds no caret position.
                      // Left and Right step around it because horizontal movement walks
                      // positions; Down does not, because vertical movement is geometric — it
                      // looks for a caret position on the next line, finds none in the image,
                      // and leaves the caret exactly where it was. The user cannot get past
                      // their own pasted image with the down arrow.
                      //
                      // Only ever acts when the caret did not move at all, so a working arrow
                      // key cannot be broken by this.
                      function stepOverUnenterableContent(forwards) {
                        var selection = window.getSelection();
                        if (!selection || !selection.rangeCount) { return; }
                        var before = selection.getRangeAt(0);
                        var node = before.startContainer;
                        var offset = before.startOffset;
                        var beforeFrom = node.nodeType === 1 ? node : node.parentElement;
                        var beforeBlock = beforeFrom && beforeFrom.closest('[data-srcmap]');
                        setTimeout(function () {
                          var now = window.getSelection();
                          if (!now || !now.rangeCount) { return; }
                          var after = now.getRangeAt(0);
                          if (after.startContainer !== node || after.startOffset !== offset) {
                            // The caret moved on its own. Normally that means it worked and
                            // there is nothing to do — except at a document edge, where the
                            // browser has been seen to normalise a vertical move to the
                            // WRONG end entirely rather than leaving the caret alone: Down at
                            // the last line landing at source offset 0. Moving forwards must
                            // never land in an EARLIER block, and moving backwards must never
                            // land in a LATER one; when it does, the jump is wrong rather
                            // than a real move, and is undone rather than left on screen.
                            if (beforeBlock) {
                              var mappedAll = document.querySelectorAll('[data-srcmap]');
                              var beforeIndex = Array.prototype.indexOf.call(mappedAll, beforeBlock);
                              var afterFrom = after.startContainer.nodeType === 1
                                ? after.startContainer : after.startContainer.parentElement;
                              var afterBlock = afterFrom && afterFrom.closest('[data-srcmap]');
                              var afterIndex = afterBlock
                                ? Array.prototype.indexOf.call(mappedAll, afterBlock) : -1;
                              if (beforeIndex >= 0 && afterIndex >= 0 &&
                                  ((forwards && afterIndex < beforeIndex) ||
                                   (!forwards && afterIndex > beforeIndex))) {
                                now.removeAllRanges();
                                now.addRange(before);
                              }
                            }
                            return;
                          }
                          var from = node.nodeType === 1 ? node : node.parentElement;
                          var block = from && from.closest('[data-srcmap]');
                          if (!block) { return; }
                          var mapped = document.querySelectorAll('[data-srcmap]');
                          var index = Array.prototype.indexOf.call(mapped, block);
                          if (index < 0) { return; }
                          for (var i = index + (forwards ? 1 : -1);
                               forwards ? i < mapped.length : i >= 0;
                               i += forwards ? 1 : -1) {
                            var candidate = mapped[i];
                            if (candidate.closest('[contenteditable="false"]')) { continue; }
                            if (block.contains(candidate) || candidate.contains(block)) { continue; }
                            caretToStartOf(candidate);
                            return;
                          }
                        }, 0);
                      }

                      // The browser binds Ctrl+B/I to its own rich-text commands inside
                      // editable content and reports the key handled, so the application menu
                      // never sees them and `beforeinput` then refuses the DOM edit — the
                      // keystroke does nothing at all. They are claimed here and routed to
                      // the host, which writes real markup into the source.
                      //
                      // Ctrl+Z likewise: the page has its own DOM undo manager, which knows
                      // nothing about the document. Undo belongs to the source.
                      var commandKeys = {
                        'b': 'bold',
                        'i': 'italic'
                      };

                      document.addEventListener('keydown', function (e) {
                        var key = (e.key || '').toLowerCase();

                        if ((e.ctrlKey || e.metaKey) && !e.altKey) {
                          if (key === 'z') {
                            e.preventDefault();
                            e.stopPropagation();
                            post({ kind: 'renderCommand', command: e.shiftKey ? 'redo' : 'undo' });
                            return;
                          }
                          if (key === 'y') {
                            e.preventDefault();
                            e.stopPropagation();
                            post({ kind: 'renderCommand', command: 'redo' });
                            return;
                          }
                          if (commandKeys[key]) {
                            e.preventDefault();
                            e.stopPropagation();
                            post({ kind: 'renderCommand', command: commandKeys[key] });
                            return;
                          }
                        }

                        if ((e.key === 'ArrowDown' || e.key === 'ArrowUp') &&
                            !e.ctrlKey && !e.altKey && !e.shiftKey) {
                          stepOverUnenterableContent(e.key === 'ArrowDown');
                        }

                        // A second, independent route out of this pane, for the same reason
                        // the host claims it too: an assumption about who sees a chord first
                        // has been wrong here before.
                        if (e.key === 'ArrowLeft' && e.ctrlKey && e.altKey) {
                          e.preventDefault();
                          e.stopPropagation();
                          post({ kind: 'renderCommand', command: 'focusSource' });
                          return;
                        }

                        if (e.key !== 'Tab') { return; }
                        // Ctrl+Tab switches documents and belongs to the app.
                        if (e.ctrlKey) { return; }
                        // Everything else is claimed, whatever the modifiers. Returning early
                        // WITHOUT preventing the default is what lets Alt+Tab-style
                        // combinations drop a literal tab into the document while the user is
                        // hunting for a way to move focus out of this pane.
                        e.preventDefault();
                        e.stopPropagation();
                        if (e.altKey) { return; }

                        var selection = window.getSelection();
                        if (!selection || !selection.rangeCount) { return; }
                        var block = blockOf(selection.getRangeAt(0).startContainer);
                        if (!block) { return; }

                        var cell = block.closest && block.closest('td, th');
                        if (cell) {
                          // Scoped to ONE table. Collecting cells across the document made
                          // "the last cell" true only for the last table on the page, so Tab
                          // out of any earlier table stepped into the next table's first cell
                          // instead of adding a row.
                          var ownTable = cell.closest('table');
                          var cells = mappedCells(ownTable);
                          var index = cells.indexOf(cell);
                          var next = index + (e.shiftKey ? -1 : 1);
                          // Stop at the ends rather than wrapping into another table.
                          if (index >= 0 && next >= 0 && next < cells.length) {
                            caretToStartOf(cells[next]);
                            return;
                          }
                          // Tab out of the LAST cell means "another row", the way it does in
                          // every table editor. Arrow keys still leave the table.
                          if (!e.shiftKey && ownTable) {
                            var tableSpan = (ownTable.getAttribute('data-src') || '').split(',');
                            postEdit({
                              edit: 'appendTableRow',
                              text: '', textOffset: 0, endTextOffset: 0, collapsed: true,
                              endSourceOffset: -1, crossBlock: false,
                              blockStart: parseInt(tableSpan[0], 10),
                              tag: 'table', dirty: false,
                              sourceOffset: parseInt(tableSpan[1], 10),   // length, not an offset
                              prevSourceOffset: -1
                            });
                          }
                          return;
                        }

                        var item = block.closest && block.closest('li');
                        if (!item) { return; }
                        // Depth is a source edit, so the host makes it — through the same
                        // indent command the source pane uses.
                        var span = (block.getAttribute('data-src') || '').split(',');
                        postEdit({
                          edit: e.shiftKey ? 'outdent' : 'indent',
                          text: '',
                          textOffset: textOffsetWithin(block, selection.getRangeAt(0).startContainer,
                                                       selection.getRangeAt(0).startOffset),
                          endTextOffset: 0,
                          collapsed: true,
                          endSourceOffset: -1,
                          crossBlock: false,
                          blockStart: parseInt(span[0], 10),
                          tag: (block.tagName || '').toLowerCase(),
                          dirty: !!block.__brarinixDirty,
                          sourceOffset: -1,
                          prevSourceOffset: -1
                        });
                      }, true);

                      // Shift+Return may be reported as `insertParagraph` rather than
                      // `insertLineBreak`, and the input event carries no modifier state — so
                      // the key has to be remembered. Confirmed the hard way on macOS, where
                      // the hard break arrived as a Return and started a new bullet.
                      var lastKeyWasShiftEnter = false;
                      document.addEventListener('keydown', function (e) {
                        lastKeyWasShiftEnter = e.key === 'Enter' && e.shiftKey
                          && !e.ctrlKey && !e.altKey && !e.metaKey;
                      }, true);

                      // Report an insertion of arbitrary text at the caret, in the same terms
                      // `beforeinput` uses. The host escapes it as content and, being more
                      // than one character, re-renders rather than tracking a run.
                      function postContentInsertion(text) {
                        var selection = window.getSelection();
                        if (!selection || !selection.rangeCount) { return; }
                        var range = selection.getRangeAt(0);
                        var block = blockOf(range.startContainer);
                        if (!block) { return; }
                        var span = (block.getAttribute('data-src') || '').split(',');
                        var textOffset = textOffsetWithin(block, range.startContainer, range.startOffset);
                        var endOffset = textOffset;
                        var endSource = -1;
                        var crossBlock = false;
                        if (!range.collapsed) {
                          var endBlock = blockOf(range.endContainer);
                          if (!endBlock || block.__brarinixDirty || endBlock.__brarinixDirty) { return; }
                          endOffset = textOffsetWithin(endBlock, range.endContainer, range.endOffset);
                          endSource = resolve(endBlock, endOffset);
                          crossBlock = endBlock !== block;
                        }
                        postEdit({
                          edit: 'insert',
                          text: text,
                          textOffset: textOffset,
                          endTextOffset: endOffset,
                          collapsed: range.collapsed,
                          endSourceOffset: endSource,
                          crossBlock: crossBlock,
                          blockStart: parseInt(span[0], 10),
                          tag: (block.tagName || '').toLowerCase(),
                          dirty: !!block.__brarinixDirty,
                          sourceOffset: block.__brarinixDirty ? -1 : resolve(block, textOffset),
                          prevSourceOffset: -1
                        });
                      }

                      // Typing and backspace are allowed through to the DOM so the pane stays
                      // responsive; everything else is refused. The edit is reported BEFORE
                      // it happens, while the selection still describes the position it
                      // applies to.
                      //
                      // Letting the DOM change means this block's data-srcmap is stale
                      // afterwards, so the host tracks the run and re-renders when it ends.
                      document.addEventListener('beforeinput', function (e) {
                        var kind = null;
                        var typed = e.data;
                        // A character with no key of its own — one picked from a character
                        // map, an autocorrect replacement, a paste — does not arrive as
                        // `insertText`. Refusing those input types is why such a character
                        // could be typed in the source pane but not here.
                        if (e.inputType === 'insertFromPaste' || e.inputType === 'insertFromDrop') {
                          typed = (e.dataTransfer && e.dataTransfer.getData('text/plain')) || '';
                          if (typed) { kind = 'insert'; }
                        }
                        else if (e.inputType === 'insertReplacementText' ||
                                 e.inputType === 'insertFromYank' ||
                                 e.inputType === 'insertTranspose') {
                          if (typeof typed !== 'string' || !typed) {
                            typed = (e.dataTransfer && e.dataTransfer.getData('text/plain')) || '';
                          }
                          if (typed) { kind = 'insert'; }
                        }
                        else if (e.inputType === 'insertText' && typeof e.data === 'string') { kind = 'insert'; }
                        else if (e.inputType === 'deleteContentBackward') { kind = 'deleteBackward'; }
                        else if (e.inputType === 'deleteContentForward') { kind = 'deleteForward'; }
                        else if (e.inputType === 'deleteWordBackward') { kind = 'deleteBackward'; }
                        else if (e.inputType === 'insertParagraph') {
                          kind = lastKeyWasShiftEnter ? 'insertLineBreak' : 'insertParagraph';
                        }
                        else if (e.inputType === 'insertLineBreak') { kind = 'insertLineBreak'; }
                        if (!kind) { e.preventDefault(); return; }

                        var selection = window.getSelection();
                        if (!selection || !selection.rangeCount) { e.preventDefault(); return; }
                        var range = e.inputType === 'deleteWordBackward' && e.getTargetRanges().length
                          ? e.getTargetRanges()[0] : selection.getRangeAt(0);

                        var found = blockOfOrPreceding(range.startContainer, range.startOffset);
                        if (!found) {
                          e.preventDefault();
                          return;
                        }
                        var block = found.block;
                        // Between blocks the position IS that block's end.
                        var textOffset = found.atEnd
                          ? (block.textContent || '').length
                          : textOffsetWithin(block, range.startContainer, range.startOffset);
                        var span = (block.getAttribute('data-src') || '').split(',');

                        // A ranged selection deletes or replaces an extent, so both ends are
                        // needed. Resolving an end against a dirty map is meaningless and is
                        // still refused. A range that LEAVES this block is not: each end is
                        // resolved against its own block's map, which is what makes deleting
                        // a multi-paragraph selection possible at all.
                        var endOffset = textOffset;
                        var endSource = -1;
                        var crossBlock = false;
                        var structuralOverride = false;
                        if (!range.collapsed) {
                          var endBlock = blockOf(range.endContainer);
                          if (!endBlock) { e.preventDefault(); return; }
                          if (block.__brarinixDirty || endBlock.__brarinixDirty) {
                            e.preventDefault();
                            return;
                          }
                          endOffset = textOffsetWithin(endBlock, range.endContainer, range.endOffset);
                          endSource = resolve(endBlock, endOffset);
                          crossBlock = endBlock !== block;
                          // Crossing a boundary changes block structure, so it can never be a
                          // deferred run — say so and let the host re-render.
                          if (crossBlock) { structuralOverride = true; }
                        }

                        // Structural edits change block boundaries, so the whole document has
                        // to be re-rendered rather than patched — they end the run.
                        var structural = (kind === 'insertParagraph' || kind === 'insertLineBreak')
                          || structuralOverride;
                        if (structural) { e.preventDefault(); }

                        postEdit({
                          edit: kind,
                          text: typed || '',
                          textOffset: textOffset,
                          endTextOffset: endOffset,
                          collapsed: range.collapsed,
                          endSourceOffset: endSource,
                          crossBlock: crossBlock,
                          blockStart: parseInt(span[0], 10),
                          tag: (block.tagName || '').toLowerCase(),
                          // Once this block has been typed into, its data-srcmap describes
                          // text that is no longer on screen. Say so, so the host falls back
                          // to the run it is tracking instead of trusting a stale map.
                          dirty: !!block.__brarinixDirty,
                          sourceOffset: block.__brarinixDirty ? -1 : resolve(block, textOffset),
                          prevSourceOffset: (block.__brarinixDirty || textOffset < 1)
                            ? -1 : resolve(block, textOffset - 1)
                        });

                        // A paste is many characters at once and cannot extend a run that
                        // counts them one at a time, so let it re-render like a structural
                        // edit rather than leave the map describing something else.
                        if (kind === 'insert' && typed && typed.length > 1) { e.preventDefault(); }
                        else if (!structural) { block.__brarinixDirty = true; }
                      }, true);

                      // End means "end of the visual line", and on a block's LAST line the
                      // browser resolves that by stepping over the block boundary into the
                      // start of the next block — a paragraph's trailing collapsed space is
                      // not a caret position, so the caret visibly lands at the top of the
                      // following paragraph instead of at the end of this one.
                      //
                      // Correct only that: the caret ending up at offset zero of a DIFFERENT
                      // block. End within a wrapped paragraph stays where the browser put it,
                      // which is what End is supposed to do.
                      document.addEventListener('keydown', function (e) {
                        if (e.key !== 'End') { return; }
                        if (e.ctrlKey || e.altKey || e.shiftKey || e.metaKey) { return; }
                        var selection = window.getSelection();
                        if (!selection || !selection.rangeCount) { return; }
                        var before = blockOf(selection.getRangeAt(0).startContainer);
                        if (!before) { return; }
                        window.setTimeout(function () {
                          var now = window.getSelection();
                          if (!now || !now.rangeCount) { return; }
                          var range = now.getRangeAt(0);
                          if (!range.collapsed) { return; }
                          var after = blockOf(range.startContainer);
                          if (after === before) { return; }
                          if (after &&
                              textOffsetWithin(after, range.startContainer, range.startOffset) !== 0) {
                            return;
                          }
                          var fixed = document.createRange();
                          fixed.selectNodeContents(before);
                          fixed.collapse(false);
                          now.removeAllRanges();
                          now.addRange(fixed);
                        }, 0);
                      }, true);

                      // Generated and atomic content has no source position of its own, so
                      // the caret must not be able to sit inside it.
                      function markAtomic() {
                        var selectors = ['sup', 'a.footnote-backref', 'img', 'pre.mermaid', 'svg'];
                        selectors.forEach(function (sel) {
                          var nodes = document.querySelectorAll(sel);
                          for (var i = 0; i < nodes.length; i++) {
                            nodes[i].contentEditable = 'false';
                          }
                        });
                      }
                      // Exposed so an in-place body or block replacement can re-run it.
                      window.__brarinixMarkAtomic = markAtomic;

                      function lastMappedWithin(element) {
                        if (!element || element.nodeType !== 1) { return null; }
                        if (element.hasAttribute('data-srcmap')) { return element; }
                        var inner = element.querySelectorAll('[data-srcmap]');
                        return inner.length ? inner[inner.length - 1] : null;
                      }

                      // Resolve a caret that belongs to no block to the end of the block
                      // BEFORE it.
                      //
                      // A caret with no block cannot be described, so no message is sent: the
                      // user types and the document does not change. There is no error,
                      // nothing to undo, and nothing on screen. This is the single most
                      // damaging defect class in this feature, found five separate times on
                      // macOS in five different shapes:
                      //
                      //   1. (body, childIndex) — a caret between two blocks, which is where
                      //      it lands after an image paragraph with no text of its own.
                      //   2. (someWrapper, childIndex) — the same inside any element that can
                      //      hold children.
                      //   3. A bare text node under no block, created to hold the first
                      //      character typed in a gap. Every subsequent keystroke then goes
                      //      into that orphan; one traced session lost 150 seconds of
                      //      continuous typing this way.
                      //
                      // So walk OUTWARDS: any container, then its own preceding siblings, up
                      // to the body. Refusing a position is never the safe option, because
                      // refusing it silently destroys input.
                      function blockOfOrPreceding(node, offset) {
                        var direct = blockOf(node);
                        if (direct) { return { block: direct, atEnd: false }; }
                        if (!node) { return null; }

                        var container = node;
                        var index;
                        if (node.nodeType !== 1) {
                          var owner = node.parentNode;
                          if (!owner || owner.nodeType !== 1) { return null; }
                          container = owner;
                          index = Array.prototype.indexOf.call(owner.childNodes, node);
                          if (index < 0) { return null; }
                        } else {
                          index = Math.min(offset, container.childNodes.length);
                        }
                        while (container) {
                          for (var i = index - 1; i >= 0; i--) {
                            var found = lastMappedWithin(container.childNodes[i]);
                            if (found) { return { block: found, atEnd: true }; }
                          }
                          // Nothing before the caret inside this container. The container
                          // itself may be inside a block, or have blocks before it.
                          var mappedAncestor = container.closest && container.closest('[data-srcmap]');
                          if (mappedAncestor) { return { block: mappedAncestor, atEnd: true }; }
                          if (container === document.body || !container.parentNode) { return null; }
                          var parent = container.parentNode;
                          index = Array.prototype.indexOf.call(parent.childNodes, container);
                          container = parent.nodeType === 1 ? parent : null;
                        }
                        return null;
                      }

                      // The resolution the reporter performs, exposed so it can be tested
                      // directly rather than replicated. A copy in a test suite is a copy that
                      // can drift from the thing it is meant to be checking.
                      window.__brarinixResolvedCaretSource = function () {
                        var selection = window.getSelection();
                        if (!selection || !selection.rangeCount) { return -1; }
                        var range = selection.getRangeAt(0);
                        var found = blockOfOrPreceding(range.startContainer, range.startOffset);
                        if (!found) { return -1; }
                        var offset = found.atEnd
                          ? (found.block.textContent || '').length
                          : textOffsetWithin(found.block, range.startContainer, range.startOffset);
                        var resolved = resolve(found.block, offset);
                        return resolved === null ? -1 : resolved;
                      };

                      // Prefer the innermost MAPPED ancestor, falling back to a merely
                      // spanned one. Without the preference a caret that lands between a
                      // container's children reports against the container, whose offsets are
                      // not in the same coordinate space as its rendered text.
                      function blockOf(node) {
                        if (!node) { return null; }
                        var el = node.nodeType === 3 ? node.parentElement : node;
                        var spanned = null;
                        while (el && el !== document.body) {
                          if (el.hasAttribute && el.hasAttribute('data-src')) {
                            if (el.hasAttribute('data-srcmap')) { return el; }
                            if (!spanned) { spanned = el; }
                          }
                          el = el.parentElement;
                        }
                        return spanned;
                      }

                      // Offset of the caret within the block's rendered TEXT, counting the
                      // same way the srcmap was built: text nodes in document order.
                      function textOffsetWithin(block, node, offset) {
                        // A DOM caret at an inline boundary may be represented as
                        // (element, childIndex), not (textNode, characterIndex). Measuring a
                        // Range handles both representations; a TreeWalker path treats every
                        // element-container caret as the end of the block.
                        try {
                          var prefix = document.createRange();
                          prefix.selectNodeContents(block);
                          prefix.setEnd(node, offset);
                          return prefix.toString().length;
                        } catch (_) {
                          // Keep a defensive text-node fallback for transient ranges whose
                          // container was detached during a mutation.
                        }
                        var walker = document.createTreeWalker(block, NodeFilter.SHOW_TEXT, null);
                        var total = 0;
                        while (walker.nextNode()) {
                          var current = walker.currentNode;
                          if (current === node) { return total + offset; }
                          total += (current.nodeValue || '').length;
                        }
                        return total;
                      }

                      // Breakpoints are "textOffset:sourceOffset", emitted only where the
                      // delta changes; between them the mapping is one-to-one.
                      function resolve(block, textOffset) {
                        var raw = block.getAttribute('data-srcmap');
                        var span = (block.getAttribute('data-src') || '').split(',');
                        var blockStart = parseInt(span[0], 10);
                        if (!raw) { return isNaN(blockStart) ? null : blockStart; }
                        var best = null;
                        var pairs = raw.split(',');
                        for (var i = 0; i < pairs.length; i++) {
                          var parts = pairs[i].split(':');
                          var t = parseInt(parts[0], 10);
                          var srcOffset = parseInt(parts[1], 10);
                          if (isNaN(t) || isNaN(srcOffset)) { continue; }
                          if (t <= textOffset) { best = { text: t, source: srcOffset }; } else { break; }
                        }
                        if (!best) { return isNaN(blockStart) ? null : blockStart; }
                        return best.source + (textOffset - best.text);
                      }

                      function report() {
                        if (window.__brarinixApplyingSelection) { return; }
                        var selection = window.getSelection();
                        if (!selection || !selection.rangeCount) { return; }
                        var range = selection.getRangeAt(0);
                        if (!document.body || !document.body.contains(range.commonAncestorContainer)) { return; }
                        var reported = blockOfOrPreceding(range.startContainer, range.startOffset);
                        if (!reported) {
                          return;
                        }
                        var block = reported.block;
                        // The DOM is deliberately ahead of its source map during a typing
                        // run. Reporting a caret through that stale map can move the source
                        // selection backward — especially when one rendered character was
                        // escaped to several source characters. The source already owns the
                        // authoritative post-edit caret; wait for the catch-up render before
                        // resuming mapped navigation from this block.
                        if (block.__brarinixDirty) {
                          return;
                        }
                        if (window.brarinixSetCurrentBlock) { window.brarinixSetCurrentBlock(block); }
                        var textOffset = reported.atEnd
                          ? (block.textContent || '').length
                          : textOffsetWithin(block, range.startContainer, range.startOffset);
                        var start = resolve(block, textOffset);
                        if (start === null) { return; }
                        var end = start;
                        if (!range.collapsed) {
                          var endBlock = blockOf(range.endContainer) || block;
                          var resolvedEnd = resolve(endBlock,
                            textOffsetWithin(endBlock, range.endContainer, range.endOffset));
                          if (resolvedEnd !== null) { end = resolvedEnd; }
                        }
                        post({
                          kind: 'renderCaret',
                          location: Math.min(start, end),
                          length: Math.abs(end - start)
                        });
                      }

                      var pending = null;
                      document.addEventListener('selectionchange', function () {
                        if (pending) { window.clearTimeout(pending); }
                        pending = window.setTimeout(report, 30);
                      });
                      document.addEventListener('focus', function () {
                        post({ kind: 'renderFocus', focused: true });
                      }, true);
                      document.addEventListener('blur', function () {
                        post({ kind: 'renderFocus', focused: false });
                      }, true);
                    })();
                    """);
            }
            else if (!wantsCaret && caretScriptId is not null)
            {
                // Removing the registration does not turn off contentEditable in the page that is
                // already loaded; that page stays editable until it is replaced.
                PreviewWebView.CoreWebView2.RemoveScriptToExecuteOnDocumentCreated(caretScriptId);
                // Cleared only once the removal call has returned without throwing.
                caretScriptId = null;
            }
        }
        catch (Exception)
        {
            // An exception ends reconciliation wherever it happened. Ids already updated stay
            // updated, the remaining scripts are left as they were, and renderCaretInstalled keeps
            // its previous value. The next call compares the modes against the ids afresh and
            // completes the work.
            return;
        }
        // Reached only when every step succeeded, so this records the editing mode that the
        // registrations now match.
        renderCaretInstalled = wantsCaret;
    }
}
