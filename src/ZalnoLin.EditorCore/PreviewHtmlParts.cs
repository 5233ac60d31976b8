namespace ZalnoLin.EditorCore;

/// <summary>A live-rendered HTML document split around the element that changes on each
/// keystroke, so only that element is replaced in the WebView.</summary>
/// <param name="Shell">The document minus its element contents, with the element in place.</param>
/// <param name="Body">What belongs inside the element.</param>
public readonly record struct PreviewHtmlParts(string Shell, string Body)
{
    /// <summary>Null when the markup is not a recognisable full document.</summary>
    public static PreviewHtmlParts? Split(string html)
    {
        if (string.IsNullOrEmpty(html))
            return null;

        // Starting after the last </head> skips any "<body" text that appears inside the head.
        var headEnded = html.LastIndexOf("</head>", StringComparison.OrdinalIgnoreCase);
        var searchFrom = headEnded >= 0 ? headEnded : 0;

        var elementStart = html.IndexOf("<body", searchFrom, StringComparison.OrdinalIgnoreCase);
        if (elementStart < 0)
            return null;

        var elementOpen = html.IndexOf('>', elementStart);
        if (elementOpen < 0)
            return null;

        // Using the last </body> keeps closing tags inside the content from cutting the body
        // short.
        var elementClose = html.LastIndexOf("</body>", StringComparison.OrdinalIgnoreCase);
        if (elementClose < 0 || elementClose < elementOpen)
            return null;

        // The shell keeps the opening tag with its attributes. Putting the body back between its
        // two halves restores the input exactly.
        var shell = html[..(elementOpen + 1)] + html[elementClose..];
        var body = html[(elementOpen + 1)..elementClose];
        return new PreviewHtmlParts(Shell: shell, Body: body);
    }
}
