using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using ZalnoLin.EditorCore;
using ZalnoLin.Interop;
using ZalnoLin.Mhtml;

namespace ZalnoLin.App;

/// <summary>
/// The Render Export menu, the editor's context menu commands, document properties, data-URI
/// images and Copy Special.
/// </summary>
public partial class MainWindow
{
    /// <summary>Downloads images dropped or pasted into the page by URL.</summary>
    private static readonly HttpClient ImageHttpClient = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// The opening of a Mermaid block that renders as a diagram: a Markdown fence tagged mermaid or
    /// mmd, or a pre or div element with the mermaid class. The n-th of them in the source is the
    /// n-th diagram on the rendered page.
    /// </summary>
    [GeneratedRegex(@"^[ \t]*(?:`{3,}|~{3,})[ \t]*(?:mermaid|mmd)[ \t]*\r?$|<(?:pre|div)\b[^>]*\bclass\s*=\s*[""'][^""']*\bmermaid\b", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.CultureInvariant)]
    private static partial Regex MermaidBlockOpening();

    /// <summary>The Mermaid selection the editor's context menu offered to convert, or null.</summary>
    private ValidatedMermaidSelection? validatedMermaidSelection;

    private static Visibility Shown(bool shown) => shown ? Visibility.Visible : Visibility.Collapsed;

    private void RenderActionsButton_Click(object sender, RoutedEventArgs e)
    {
        if (RenderActionsButton.ContextMenu is not { } menu) return;
        var mode = EditorSourceMode();
        // A diagram exports from a Mermaid document; each conversion is offered from its own
        // format only.
        ExportMermaidSvgMenuItem.Visibility = Shown(mode == RenderMode.Mermaid);
        ConvertHtmlToMarkdownMenuItem.Visibility = Shown(mode == RenderMode.Html);
        ConvertMarkdownToHtmlMenuItem.Visibility = Shown(mode == RenderMode.Markdown);
        // The separator above the conversions goes with them.
        foreach (var separator in menu.Items.OfType<Separator>())
            separator.Visibility = Shown(mode is RenderMode.Html or RenderMode.Markdown);
        // Every export and the print read the page, so they wait until the page exists.
        var pageReady = previewReady && PreviewWebView.CoreWebView2 is not null;
        foreach (var item in new[] { ExportRenderedHtmlMenuItem, ExportRenderedPdfMenuItem,
                     ExportPagelessPdfMenuItem, ExportMermaidSvgMenuItem, PrintRenderedMenuItem })
            item.IsEnabled = pageReady;
        menu.IsOpen = true;
    }

    /// <summary>A right-click opens the menu through the same per-mode pass as a click.</summary>
    private void RenderActionsButton_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        e.Handled = true;
        RenderActionsButton_Click(sender, e);
    }

    private async void ExportRenderedHtmlMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (activeDocument is not { } document) return;
        var mode = EditorSourceMode();
        // The document is rendered again for the file, as Copy Special renders it, so nothing the
        // pane adds for itself goes in and its images are the data URIs themselves. The readable
        // strings page is the app's own, as the pane shows it.
        var text = document.DetokenizedText().Text;
        string? html;
        try
        {
            html = mode == RenderMode.Ascii ? displayedPreviewHtml
                : SwiftEngine.RenderDocument(text, mode, SelectedRenderTheme()).Html;
        }
        catch (Exception ex) when (IsRenderFailure(ex))
        {
            StatusText.Text = "Could not export the rendered page: " + ex.Message;
            return;
        }
        if (html is null)
        {
            StatusText.Text = "The rendered page is not available yet.";
            return;
        }
        var path = AskExportPath(document, "Export Rendered HTML", ".html", "HTML|*.html;*.htm");
        if (path is null) return;
        try
        {
            await WriteTextAtomicallyAsync(path, html);
            StatusText.Text = $"Exported the rendered page to {Path.GetFileName(path)}.";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Could not export the rendered page: " + ex.Message;
        }
    }

    private async void ExportRenderedPdfMenuItem_Click(object sender, RoutedEventArgs e) =>
        await ExportRenderedPdfAsync(pageless: false);

    private async void ExportPagelessPdfMenuItem_Click(object sender, RoutedEventArgs e) =>
        await ExportRenderedPdfAsync(pageless: true);

    /// <summary>
    /// Prints the rendered page to a PDF file. Pageless is one page as wide and as tall as the
    /// content, so nothing breaks across pages; it then carries the document's properties.
    /// </summary>
    private async Task ExportRenderedPdfAsync(bool pageless)
    {
        if (activeDocument is not { } document || PreviewWebView.CoreWebView2 is not { } core) return;
        // Read before any await, from the text the page was rendered from.
        var metadata = DocumentMetadataOf(Editor.Document.Text, EditorSourceMode());
        var path = AskExportPath(document, pageless ? "Export Pageless PDF" : "Export PDF", ".pdf", "PDF|*.pdf");
        if (path is null) return;
        CoreWebView2PrintSettings? printSettings = null;
        if (pageless)
        {
            // CSS pixels are 1/96 inch, the unit the page size is given in.
            var size = await EvaluatePreviewAsync<double[]>(
                "[document.documentElement.scrollWidth, Math.max(document.documentElement.scrollHeight, document.body ? document.body.scrollHeight : 0)]");
            if (size is not [> 0, > 0])
            {
                StatusText.Text = "The rendered page is not available yet.";
                return;
            }
            printSettings = core.Environment.CreatePrintSettings();
            printSettings.PageWidth = size[0] / 96;
            printSettings.PageHeight = size[1] / 96;
            printSettings.MarginTop = printSettings.MarginBottom = 0;
            printSettings.MarginLeft = printSettings.MarginRight = 0;
            printSettings.ShouldPrintHeaderAndFooter = false;
            printSettings.ShouldPrintBackgrounds = true;
        }
        var name = Path.GetFileName(path);
        StatusText.Text = $"Writing {name}…";
        try
        {
            if (!await core.PrintToPdfAsync(path, printSettings))
            {
                StatusText.Text = $"Could not write {name}.";
                return;
            }
        }
        catch (Exception ex)
        {
            StatusText.Text = $"Could not write {name}: {ex.Message}";
            return;
        }
        if (!pageless)
        {
            StatusText.Text = $"Exported {name}.";
            return;
        }
        var stamp = await Task.Run(() => PdfMetadataWriter.Stamp(path, metadata));
        StatusText.Text = stamp.Reason is not null
            ? $"Exported {name}, but its properties were not written: {stamp.Reason}"
            : stamp.Written ? $"Exported {name} with the document's properties." : $"Exported {name}.";
    }

    private void PrintRenderedMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (PreviewWebView.CoreWebView2 is not { } core)
        {
            StatusText.Text = "The rendered page is not available yet.";
            return;
        }
        core.ShowPrintUI(CoreWebView2PrintDialogKind.Browser);
    }

    private async void ExportMermaidSvgMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (activeDocument is not { } document) return;
        var svg = await RenderedMermaidSvgAsync(0);
        if (svg is null)
        {
            StatusText.Text = "The rendered page shows no Mermaid diagram.";
            return;
        }
        var name = BaseNameOf(document) + ".svg";
        OpenUnsavedDocument(svg, RenderMode.Svg, name);
        StatusText.Text = $"Opened the rendered diagram as {name}.";
    }

    private async void ConvertHtmlToMarkdownMenuItem_Click(object sender, RoutedEventArgs e) =>
        await ConvertMarkupAsync(MarkupConversion.HtmlToMarkdown);

    private async void ConvertMarkdownToHtmlMenuItem_Click(object sender, RoutedEventArgs e) =>
        await ConvertMarkupAsync(MarkupConversion.MarkdownToHtml);

    /// <summary>
    /// Opens the document converted to the other markup as an unsaved tab; the source stays open
    /// and unchanged. The properties move between head metadata and front matter.
    /// </summary>
    private async Task ConvertMarkupAsync(MarkupConversion conversion)
    {
        if (activeDocument is not { } document) return;
        var toMarkdown = conversion == MarkupConversion.HtmlToMarkdown;
        // The engine converts the data URIs themselves; the result is tokenized for its own tab.
        var source = document.DetokenizedText().Text;
        var baseName = BaseNameOf(document);
        var name = baseName + (toMarkdown ? ".md" : ".html");
        StatusText.Text = $"Converting to {name}…";
        try
        {
            var converted = await Task.Run(() =>
            {
                var output = SwiftEngine.ConvertMarkup(source, conversion);
                return toMarkdown
                    ? MarkupMetadataCarry.IntoMarkdown(output, source)
                    : MarkupMetadataCarry.IntoHtml(output, source, baseName);
            });
            OpenUnsavedDocument(converted, toMarkdown ? RenderMode.Markdown : RenderMode.Html, name);
            StatusText.Text = $"Converted {document.Title} to {name}; the source is unchanged.";
        }
        catch (SwiftEngineException ex)
        {
            StatusText.Text = "Could not convert: " + ex.Message;
        }
    }

    private async void ConvertMermaidSelectionMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // The block was validated when the menu opened; the same selection must still be there.
        if (validatedMermaidSelection is not { } selection || !SelectionStillValidated(selection))
        {
            StatusText.Text = "Select one whole, valid Mermaid block to convert.";
            return;
        }
        var ordinal = MermaidBlockOpening().Matches(Editor.Document.Text[..selection.Start]).Count;
        var svg = await RenderedMermaidSvgAsync(ordinal);
        if (svg is null)
        {
            StatusText.Text = "That diagram has not rendered; check it in the rendered pane.";
            return;
        }
        // The text may have changed while the page was asked.
        if (!SelectionStillValidated(selection) || activeDocument is not { } document) return;
        var tokenized = DataUriTokenization.Tokenize(svg, document.DataUriSidecar);
        document.DataUriSidecar = tokenized.Sidecar;
        Editor.Document.Replace(selection.Start, selection.Length, tokenized.EditorText);
        Editor.Select(selection.Start, tokenized.EditorText.Length);
        StatusText.Text = "Replaced the Mermaid block with its rendered SVG.";
    }

    /// <summary>
    /// The selection as a Mermaid block the page renders as a diagram: the whole of one fence or
    /// mermaid element of a Markdown or HTML document, holding source that opens a diagram. A
    /// Mermaid document is a diagram as a whole and exports through Render Export instead.
    /// </summary>
    private ValidatedMermaidSelection? ValidateMermaidSelection()
    {
        if (activeDocument is not { } document || Editor.SelectionLength == 0
            || EditorSourceMode() is not (RenderMode.Markdown or RenderMode.Html)) return null;
        var source = MermaidExport.SourceFromExactBlock(Editor.SelectedText);
        // Bare source here is part of a fence or element, not a diagram of its own on the page.
        return source is null || source == Editor.SelectedText.Trim()
            ? null : new ValidatedMermaidSelection(document.Id, Editor.SelectionStart, Editor.SelectionLength, source);
    }

    private bool SelectionStillValidated(ValidatedMermaidSelection selection) =>
        activeDocument?.Id == selection.DocumentId
        && Editor.Document.TextLength >= selection.Start + selection.Length
        && MermaidExport.SourceFromExactBlock(Editor.Document.Text.Substring(selection.Start, selection.Length)) == selection.Source;

    /// <summary>
    /// The n-th Mermaid diagram of the rendered page as a standalone SVG document, or null when
    /// there is none or it did not render.
    /// </summary>
    private Task<string?> RenderedMermaidSvgAsync(int ordinal) => EvaluatePreviewAsync<string>(
        "(function () { var block = document.querySelectorAll('.mermaid')[" + ordinal + "];"
        + " var svg = block && (block.tagName.toLowerCase() === 'svg' ? block : block.querySelector('svg'));"
        + " return svg ? new XMLSerializer().serializeToString(svg) : null; })()");

    private void Editor_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        var mode = EditorSourceMode();
        // The remembered Copy Special choice is the checked one.
        CopySpecialHtmlOnlyMenuItem.IsChecked = !copySpecialMultiVariant;
        CopySpecialMultiVariantMenuItem.IsChecked = copySpecialMultiVariant;

        // Data-URI import and export are for the formats that write images in their source. Insert
        // Image also takes SVG, and a plain document, which first becomes HTML or Markdown.
        var dataUriImages = mode is RenderMode.Html or RenderMode.Markdown or RenderMode.Mermaid;
        var insertImage = dataUriImages || mode is RenderMode.Svg or RenderMode.Plain or RenderMode.Auto;
        DataUriImageSeparator.Visibility = Shown(insertImage);
        InsertImageMenuItem.Visibility = Shown(insertImage);
        ImportImageDataUriMenuItem.Visibility = Shown(dataUriImages);
        ExportImageDataUriMenuItem.Visibility = Shown(dataUriImages);
        ExportImageDataUriMenuItem.IsEnabled = dataUriImages && SelectedDataUriImage() is not null;

        ConvertMarkupSeparator.Visibility = Shown(mode is RenderMode.Html or RenderMode.Markdown);
        EditorConvertHtmlToMarkdownMenuItem.Visibility = Shown(mode == RenderMode.Html);
        EditorConvertMarkdownToHtmlMenuItem.Visibility = Shown(mode == RenderMode.Markdown);

        // Hidden for invalid or partial blocks.
        validatedMermaidSelection = ValidateMermaidSelection();
        MermaidSelectionSeparator.Visibility = Shown(validatedMermaidSelection is not null);
        ConvertMermaidSelectionMenuItem.Visibility = Shown(validatedMermaidSelection is not null);

        // Properties only where the format keeps them; SVG has no properties block to insert.
        var format = MetadataFormatFor(mode);
        DocumentPropertiesSeparator.Visibility = Shown(format is not null);
        DocumentPropertiesMenuItem.Visibility = Shown(format is not null);
        InsertDocumentPropertiesMenuItem.Visibility = Shown(
            format is DocumentMetadataFormat.YamlFrontMatter or DocumentMetadataFormat.HtmlHead);
    }

    /// <summary>Where a format keeps its properties, or null for a format that has no place.</summary>
    private static DocumentMetadataFormat? MetadataFormatFor(RenderMode mode) => mode switch
    {
        RenderMode.Markdown or RenderMode.Mermaid => DocumentMetadataFormat.YamlFrontMatter,
        RenderMode.Html => DocumentMetadataFormat.HtmlHead,
        RenderMode.Svg => DocumentMetadataFormat.SvgMetadata,
        _ => null,
    };

    private static DocumentMetadata DocumentMetadataOf(string text, RenderMode mode) =>
        MetadataFormatFor(mode) is { } format ? DocumentMetadataCodec.Read(text, format) : new DocumentMetadata();

    private void DocumentPropertiesMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (activeDocument is not { } document) return;
        if (MetadataFormatFor(EditorSourceMode()) is not { } format)
        {
            StatusText.Text = "This format has nowhere to keep document properties.";
            return;
        }
        var text = Editor.Document.Text;
        var dialog = new DocumentPropertiesDialog(DocumentMetadataCodec.Read(text, format), document.Title) { Owner = this };
        if (dialog.ShowDialog() != true) return;
        var updated = DocumentMetadataCodec.Write(dialog.Metadata, text, format);
        // Only the span that differs is replaced, so the caret, the undo step and the untouched
        // text stay where they are.
        if (SelectiveRender.ChangedRange(text, updated) is not { } change)
        {
            StatusText.Text = "The document properties are unchanged.";
            return;
        }
        Editor.Document.Replace(change.Start, change.Length, updated.Substring(change.Start, change.NewLength));
        StatusText.Text = "Updated the document properties.";
    }

    private void InsertDocumentPropertiesMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (activeDocument is null) return;
        var text = Editor.Document.Text;
        var format = MetadataFormatFor(EditorSourceMode());
        var insertion = format switch
        {
            DocumentMetadataFormat.YamlFrontMatter => YamlFrontMatterCodec.PropertiesTemplate(text, Snippet.CursorMarker),
            DocumentMetadataFormat.HtmlHead => HtmlHeadCodec.PropertiesTemplate(text, Snippet.CursorMarker),
            _ => null,
        };
        if (insertion is null)
        {
            StatusText.Text = format is DocumentMetadataFormat.YamlFrontMatter or DocumentMetadataFormat.HtmlHead
                ? "The document already holds every property."
                : "This format has no properties block to insert.";
            return;
        }
        // The template marks the title's place; the caret lands there.
        var resolved = SnippetInsertion.From(insertion.Text);
        Editor.Document.Insert(insertion.Offset, resolved.Text);
        Editor.Select(insertion.Offset + resolved.CursorOffset, 0);
        Editor.Focus();
    }

    private async void InsertImageMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (PickImageFile("Insert Image") is { } path) await InsertImageFromAsync(path);
    }

    private async void ImportImageDataUriMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (PickImageFile("Import Image as Data URI") is { } path) await InsertImageFromAsync(path);
    }

    private string? PickImageFile(string title)
    {
        var dialog = new OpenFileDialog
        {
            Title = title,
            CheckFileExists = true,
            Filter = "Images|*.png;*.jpg;*.jpeg;*.gif;*.svg;*.webp;*.bmp;*.tif;*.tiff;*.ico;*.heic;*.avif|All files|*.*"
        };
        if (currentFilePath is not null) dialog.InitialDirectory = Path.GetDirectoryName(currentFilePath);
        return dialog.ShowDialog(this) == true ? dialog.FileName : null;
    }

    private async void ExportImageDataUriMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (activeDocument is not { } document) return;
        if (SelectedDataUriImage() is not { } image)
        {
            StatusText.Text = "Select a data-URI image, or the tag that holds one, to export it.";
            return;
        }
        if (image.DecodedBytes() is not { } bytes)
        {
            StatusText.Text = "The selected data URI is not valid Base64.";
            return;
        }
        var extension = "." + image.FileExtension;
        var path = AskExportPath(document, "Export Selected Data URI Image", extension,
            $"{image.FileExtension.ToUpperInvariant()} image|*{extension}");
        if (path is null) return;
        try
        {
            await File.WriteAllBytesAsync(path, bytes);
            StatusText.Text = $"Exported {Path.GetFileName(path)} ({bytes.Length:N0} bytes).";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StatusText.Text = "Could not export the image: " + ex.Message;
        }
    }

    /// <summary>The first image data URI in the selection, its tokens read through the sidecar.</summary>
    private DataUriImage? SelectedDataUriImage() =>
        activeDocument is not { } document || Editor.SelectionLength == 0
            ? null
            : DataUriImages.FirstImage(DataUriTokenization.Detokenize(Editor.SelectedText, document.DataUriSidecar).Text);

    /// <summary>
    /// Reads an image from a file path, a file:// or http(s) URL, or a data URI, and inserts it.
    /// </summary>
    private async Task InsertImageFromAsync(string pathOrUrl)
    {
        ImagePayload image;
        try
        {
            if (pathOrUrl.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            {
                if (DataUriImages.FirstImage(pathOrUrl) is not { } dataImage || dataImage.DecodedBytes() is not { } decoded)
                {
                    StatusText.Text = "The dropped data URI holds no image.";
                    return;
                }
                image = new ImagePayload(decoded, dataImage.MimeType, "image." + dataImage.FileExtension);
            }
            else if (Uri.TryCreate(pathOrUrl, UriKind.Absolute, out var uri)
                     && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                StatusText.Text = $"Downloading the image from {uri.Host}…";
                using var response = await ImageHttpClient.GetAsync(uri);
                response.EnsureSuccessStatusCode();
                var bytes = await response.Content.ReadAsByteArrayAsync();
                var fileName = Path.GetFileName(uri.LocalPath);
                // The server's image type wins; without one the name's extension decides.
                var mimeType = response.Content.Headers.ContentType?.MediaType is { } served
                               && served.StartsWith("image/", StringComparison.OrdinalIgnoreCase)
                    ? served : DataUriImages.MimeTypeForExtension(Path.GetExtension(fileName));
                image = new ImagePayload(bytes, mimeType, fileName.Length > 0 ? fileName : "image");
            }
            else
            {
                var path = Uri.TryCreate(pathOrUrl, UriKind.Absolute, out var fileUri) && fileUri.IsFile
                    ? fileUri.LocalPath : pathOrUrl;
                image = new ImagePayload(await File.ReadAllBytesAsync(path),
                    DataUriImages.MimeTypeForExtension(Path.GetExtension(path)), Path.GetFileName(path));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or HttpRequestException
                                       or TaskCanceledException or ArgumentException or NotSupportedException)
        {
            StatusText.Text = "Could not read the image: " + ex.Message;
            return;
        }
        if (!image.MimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
        {
            StatusText.Text = $"{image.FileName} is not an image.";
            return;
        }
        await InsertImageAsync(image);
    }

    /// <summary>
    /// Inserts an image as a data URI at the selection, in the syntax of the document's format;
    /// over a selected image tag only its source is swapped. The Insert Image command, a dropped
    /// image and the page's pasted or dropped images all come here.
    /// </summary>
    private async Task InsertImageAsync(ImagePayload image)
    {
        if (activeDocument is not { } document) return;
        var mode = EditorSourceMode();
        if (mode is RenderMode.Plain or RenderMode.Auto)
        {
            // Plain text has no image syntax, so the document first becomes HTML or Markdown,
            // keeping its text and selection.
            var dialog = new RichPasteDialog(image: true, verb: "Insert") { Owner = this };
            if (dialog.ShowDialog() != true || !ReferenceEquals(document, activeDocument)) return;
            mode = dialog.Choice == RichPasteChoice.Markdown ? RenderMode.Markdown : RenderMode.Html;
            try
            {
                ConvertPlainDocument(document, mode);
            }
            catch (SwiftEngineException ex)
            {
                StatusText.Text = "Could not convert the document: " + ex.Message;
                return;
            }
        }

        // Mermaid labels take HTML, so a diagram gets the image as an img tag.
        var syntax = mode == RenderMode.Mermaid ? RenderMode.Html : mode;
        var dataUri = DataUriImages.DataUri(image.Bytes, new DataUriImage(image.MimeType, string.Empty).FileExtension);
        var insertion = DataUriImages.InsertionText(dataUri, image.FileName, syntax, Editor.SelectedText);
        if (insertion is null)
        {
            StatusText.Text = "This format has no way to hold an image.";
            return;
        }
        // The editor holds a short token; the sidecar keeps the data URI it stands for.
        ReplaceSelectionWithMarkup(document, insertion);
        StatusText.Text = $"Inserted {image.FileName} ({image.Bytes.Length:N0} bytes) as a data URI.";
    }

    private void CopySpecialHtmlOnlyMenuItem_Click(object sender, RoutedEventArgs e) => CopySpecial(multiVariant: false);

    private void CopySpecialMultiVariantMenuItem_Click(object sender, RoutedEventArgs e) => CopySpecial(multiVariant: true);

    /// <summary>
    /// Copies the selection, or the whole document when nothing is selected, as HTML alone or as
    /// HTML with the source as plain text. The choice is remembered.
    /// </summary>
    private void CopySpecial(bool multiVariant)
    {
        if (activeDocument is not { } document) return;
        if (copySpecialMultiVariant != multiVariant)
        {
            copySpecialMultiVariant = multiVariant;
            SaveWindowSettings();
        }
        var wholeDocument = Editor.SelectionLength == 0;
        var text = DataUriTokenization.Detokenize(
            wholeDocument ? Editor.Document.Text : Editor.SelectedText, document.DataUriSidecar).Text;
        var mode = EditorSourceMode();
        try
        {
            // HTML is copied as written and every other format as it renders; of a whole page only
            // the body goes on the clipboard.
            var html = mode == RenderMode.Html ? text : SwiftEngine.RenderDocument(text, mode, RenderTheme.Light).Html;
            var data = new DataObject();
            data.SetData(DataFormats.Html, HtmlClipboardFormat.Wrap(PreviewHtmlParts.Split(html)?.Body ?? html));
            if (multiVariant) data.SetData(DataFormats.UnicodeText, text);
            Clipboard.SetDataObject(data, true);
            StatusText.Text = $"Copied the {(wholeDocument ? "document" : "selection")} as {(multiVariant ? "HTML and plain text" : "HTML only")}.";
        }
        catch (Exception ex) when (ex is SwiftEngineException or System.Runtime.InteropServices.ExternalException)
        {
            StatusText.Text = "Could not copy: " + ex.Message;
        }
    }

    /// <summary>The document's name without its extension, for the files made from it.</summary>
    private static string BaseNameOf(EditorTabDocument document) => Path.GetFileNameWithoutExtension(document.Title);

    /// <summary>Opens text as a new, unsaved tab; its data URIs go into the tab's own sidecar.</summary>
    private void OpenUnsavedDocument(string text, RenderMode mode, string untitledName)
    {
        var tokenized = DataUriTokenization.Tokenize(text);
        var document = CreateDocument(tokenized.EditorText, null, mode, isDirty: true,
            sidecar: tokenized.Sidecar, untitledName: untitledName);
        PlaceOpenedDocument(document, true, false);
    }

    private string? AskExportPath(EditorTabDocument document, string title, string extension, string filter)
    {
        var dialog = new SaveFileDialog
        {
            Title = title,
            AddExtension = true,
            DefaultExt = extension,
            FileName = BaseNameOf(document) + extension,
            Filter = filter + "|All files|*.*"
        };
        if (document.FilePath is not null) dialog.InitialDirectory = Path.GetDirectoryName(document.FilePath);
        return dialog.ShowDialog(this) == true ? dialog.FileName : null;
    }

    /// <summary>Runs a script in the page and reads its JSON result; null when there is no page or
    /// the result is null or of another shape.</summary>
    private async Task<T?> EvaluatePreviewAsync<T>(string script) where T : class
    {
        var json = await ExecutePreviewScriptAsync(script);
        try
        {
            return string.IsNullOrEmpty(json) ? null : JsonSerializer.Deserialize<T>(json);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
