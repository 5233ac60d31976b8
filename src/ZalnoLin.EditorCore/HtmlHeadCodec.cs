using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ZalnoLin.EditorCore;

/// <summary>
/// Reads and writes <see cref="DocumentMetadata"/> inside an HTML document's head.
/// Elements the metadata doesn't own are preserved as found, so a document's own
/// elements are never destroyed by editing Properties.
/// </summary>
public static class HtmlHeadCodec
{
  /// <summary>
  /// Shares the name constants declared below; a static field may refer to a const declared later.
  /// HasMetadata walks these names in this order.
  /// </summary>
  private static readonly string[] OwnedNames = new string[]
  {
    AuthorName,
    DateName,
    DescriptionName,
    KeywordsName,
    CopyrightName
  };

  private const string AuthorName = "author";
  private const string DescriptionName = "description";
  private const string KeywordsName = "keywords";
  private const string DateName = "date";
  private const string CopyrightName = "copyright";

  /// <summary>
  /// One <c>meta</c> element per metadata name with a literal intro value, plus the
  /// title element with a cursor on its content. The title is first.
  /// </summary>
  private static (string name, string element)[] TemplateElements(string cursor)
  {
    (string name, string element) titleEntry = ("title", "<title>" + cursor + "</title>");
    (string name, string element)[] metaEntries = new(string, string)[]
    {
      (AuthorName, "<meta name=\"author\" content=\"\">"),
      (DateName, "<meta name=\"date\" content=\"" + DocumentMetadata.TodayIso() + "\">"),
      (DescriptionName, "<meta name=\"description\" content=\"\">"),
      (KeywordsName, "<meta name=\"keywords\" content=\"\">"),
      (CopyrightName, "<meta name=\"copyright\" content=\"\">")
    };
    (string name, string element)[] result = new(string, string)[metaEntries.Length + 1];
    result[0] = titleEntry;
    metaEntries.CopyTo(result, 1);
    return result;
  }

  /// <summary>
  /// The Properties intro: the template's elements that the document doesn't have
  /// yet, placed in its head. Elements already present are left out rather than
  /// duplicated; when nothing is missing the result is null.
  /// </summary>
  /// <param name="html">The document text.</param>
  /// <param name="cursor">The placeholder marking where the caret or the selection should land.</param>
  public static DocumentPropertiesInsertion? PropertiesTemplate(string html, string cursor)
  {
    string newline = NewlineOf(html);
    // Keeps a template entry only when the document lacks it. The title is looked up by element
    // and each meta by its name attribute, so a present but empty element still counts as present
    // and is not added again.
    List<string> elements = TemplateElements(cursor)
      .Where(entry => (entry.name == "title")
        ? TitleElementRange(html) == null
        : MetaElementRange(entry.name, html) == null)
      .Select(entry => entry.element)
      .ToList();
    if (elements.Count == 0)
    {
      return null;
    }
    string indent = DetectIndent(html);
    Match closeMatch = HeadCloseRegex.Match(html);
    if (closeMatch.Success)
    {
      // Insert before the element's own line indentation, so the closing tag keeps
      // its own.
      int lineStart = closeMatch.Index;
      while (lineStart > 0 && (html[lineStart - 1] == ' ' || html[lineStart - 1] == '\t'))
      {
        lineStart--;
      }
      // Example: with "  </head>", lineStart moves back two places. The inserted text ends with
      // those two spaces, so "</head>" keeps its column and each new element gets a line of its
      // own.
      string ownIndent = html[lineStart..closeMatch.Index];
      return new DocumentPropertiesInsertion(
        string.Concat(elements.Select(element => indent + element + newline)) + ownIndent,
        lineStart);
    }
    Match openMatch = HeadOpenRegex.Match(html);
    if (openMatch.Success)
    {
      // Each element is preceded by a line break, so the first one starts on a new line after the
      // opening tag.
      return new DocumentPropertiesInsertion(
        string.Concat(elements.Select(element => newline + indent + element)),
        openMatch.Index + openMatch.Length);
    }
    // No head at all: splice one after <html>, or ahead of <body>, or at the start.
    string head = "<head>" + newline
      + string.Concat(elements.Select(element => indent + element + newline))
      + "</head>" + newline;
    Match htmlMatch = HtmlTagRegex.Match(html);
    if (htmlMatch.Success)
    {
      return new DocumentPropertiesInsertion(newline + head, htmlMatch.Index + htmlMatch.Length);
    }
    Match bodyMatch = BodyTagRegex.Match(html);
    if (bodyMatch.Success)
    {
      return new DocumentPropertiesInsertion(head, bodyMatch.Index);
    }
    return new DocumentPropertiesInsertion(head, 0);
  }

  /// <summary>Reads the metadata from an HTML document's head.</summary>
  public static DocumentMetadata Read(string html)
  {
    // A missing element or a missing content attribute reads as an empty string, the same as an
    // empty value.
    return new DocumentMetadata
    {
      Title = TitleText(html) ?? string.Empty,
      Author = MetaContent(AuthorName, html) ?? string.Empty,
      Description = MetaContent(DescriptionName, html) ?? string.Empty,
      Keywords = MetaContent(KeywordsName, html) ?? string.Empty,
      Date = MetaContent(DateName, html) ?? string.Empty,
      Copyright = MetaContent(CopyrightName, html) ?? string.Empty
    };
  }

  /// <summary>True when the document has any of the elements the metadata owns.</summary>
  public static bool HasMetadata(string html)
  {
    // A title counts only when its text is not empty, while a meta counts whenever it has a
    // content attribute, even an empty one.
    return !string.IsNullOrEmpty(TitleText(html))
      || OwnedNames.Any(name => MetaContent(name, html) != null);
  }

  /// <summary>
  /// Writes the metadata into an HTML document's head. Owned elements already
  /// present are rewritten in place; non-empty values among absent ones are
  /// spliced into the head; empty values remove the element. Nothing else in
  /// the head is touched.
  /// </summary>
  public static string Write(DocumentMetadata metadata, string html)
  {
    string result = html;
    // The indent is read once, before any edit, so every inserted element gets the same indent.
    string indent = DetectIndent(result);
    // Each step searches the text produced by the step before, because earlier edits shift
    // positions. Insertions go in just before "</head>", so new elements appear in call order.
    result = WriteTitle(metadata.Title, result, indent);
    result = WriteMeta(metadata.Author, AuthorName, result, indent);
    result = WriteMeta(metadata.Date, DateName, result, indent);
    result = WriteMeta(metadata.Description, DescriptionName, result, indent);
    result = WriteMeta(metadata.Keywords, KeywordsName, result, indent);
    result = WriteMeta(metadata.Copyright, CopyrightName, result, indent);
    return result;
  }

  private static string WriteTitle(string value, string html, string indent)
  {
    (int start, int length)? range = TitleElementRange(html);
    if (range == null)
    {
      return value.Length == 0 ? html : InsertIntoHead("<title>" + Escape(value) + "</title>", html, indent);
    }
    // An empty value removes the element. Otherwise the whole element is replaced, which also
    // drops any other attributes on the old title tag.
    return value.Length == 0
      ? RemoveElement(range.Value, html)
      : html.Remove(range.Value.start, range.Value.length).Insert(range.Value.start, "<title>" + Escape(value) + "</title>");
  }

  private static string WriteMeta(string value, string name, string html, string indent)
  {
    string element = $"<meta name=\"{name}\" content=\"{Escape(value)}\">";
    (int start, int length)? range = MetaElementRange(name, html);
    if (range == null)
    {
      return value.Length == 0 ? html : InsertIntoHead(element, html, indent);
    }
    return value.Length == 0
      ? RemoveElement(range.Value, html)
      : html.Remove(range.Value.start, range.Value.length).Insert(range.Value.start, element);
  }

  private static string RemoveElement((int start, int length) range, string html)
  {
    // Take the element's whole line (leading indent and trailing line break)
    // when the element stands on a line of its own; otherwise just the element.
    int start = range.start;
    while (start > 0 && (html[start - 1] == ' ' || html[start - 1] == '\t'))
    {
      start--;
    }
    int end = range.start + range.length;
    while (end < html.Length && (html[end] == ' ' || html[end] == '\t'))
    {
      end++;
    }
    if (end < html.Length && html[end] == '\r')
    {
      end++;
    }
    if (end < html.Length && html[end] == '\n')
    {
      end++;
    }
    else if (start > 0 && html[start - 1] == '\n')
    {
      start--;
    }
    return html.Remove(start, end - start);
  }

  private static string InsertIntoHead(string element, string html, string indent)
  {
    string newline = NewlineOf(html);
    Match closeMatch = HeadCloseRegex.Match(html);
    if (closeMatch.Success)
    {
      // Insert before the element's own line indentation, so the closing tag
      // keeps its own.
      int lineStart = closeMatch.Index;
      while (lineStart > 0 && (html[lineStart - 1] == ' ' || html[lineStart - 1] == '\t'))
      {
        lineStart--;
      }
      string ownIndent = html[lineStart..closeMatch.Index];
      return html.Insert(lineStart, indent + element + newline + ownIndent);
    }
    Match openMatch = HeadOpenRegex.Match(html);
    if (openMatch.Success)
    {
      return html.Insert(openMatch.Index + openMatch.Length, newline + indent + element);
    }
    string head = $"<head>{newline}{indent}{element}{newline}</head>{newline}";
    Match htmlMatch = HtmlTagRegex.Match(html);
    if (htmlMatch.Success)
    {
      return html.Insert(htmlMatch.Index + htmlMatch.Length, newline + head);
    }
    Match bodyMatch = BodyTagRegex.Match(html);
    if (bodyMatch.Success)
    {
      return html.Insert(bodyMatch.Index, head);
    }
    // With no html, head or body tag, a new head is placed at the very start of the text.
    return head + html;
  }

  private static string NewlineOf(string text)
  {
    // Only the first line break decides the style. "a\r\nb" gives "\r\n". A text with no line
    // break, or one that starts with '\n', gives "\n".
    int lf = text.IndexOf('\n');
    return lf > 0 && text[lf - 1] == '\r' ? "\r\n" : "\n";
  }

  /// <summary>
  /// The indentation of the head's own children, read from an existing element's
  /// line in the head when there is one, four spaces otherwise.
  /// </summary>
  private static string DetectIndent(string html)
  {
    Match openMatch = HeadOpenRegex.Match(html);
    Match closeMatch = HeadCloseRegex.Match(html);
    if (openMatch.Success && closeMatch.Success)
    {
      int contentStart = openMatch.Index + openMatch.Length;
      if (contentStart < closeMatch.Index)
      {
        string head = html[contentStart..closeMatch.Index];
        // Splitting on '\n' leaves any '\r' at the line end. Trim drops it for the blank test, and
        // it never reaches the indent because only the leading spaces and tabs are taken.
        foreach (string line in head.Split('\n'))
        {
          if (line.Trim().Length == 0)
          {
            continue;
          }
          var indent = new string(line.TakeWhile(character => character == '\t' || character == ' ').ToArray());
          // A line with no indent, such as a title on the same line as "<head>", is passed over so
          // the next indented line can decide.
          if (indent.Length > 0)
          {
            return indent;
          }
        }
      }
    }
    return "    ";
  }

  private static (int start, int length)? TitleElementRange(string html)
  {
    Match match = TitleRegex.Match(html);
    while (match.Success && match.Groups[1].Success)
    {
      match = match.NextMatch();
    }
    return match.Success ? (match.Index, match.Length) : null;
  }

  private static string? TitleText(string html)
  {
    (int start, int length)? range = TitleElementRange(html);
    if (range == null)
    {
      return null;
    }
    string element = html.Substring(range.Value.start, range.Value.length);
    // The first '>' ends the opening tag and the last "</" starts the closing one; the text
    // between them is the title.
    int open = element.IndexOf('>');
    int close = element.LastIndexOf("</", StringComparison.Ordinal);
    if (open < 0 || close < open)
    {
      return null;
    }
    return Unescape(element[(open + 1)..close]).Trim();
  }

  private static (int start, int length)? MetaElementRange(string name, string html)
  {
    // The first meta whose name attribute matches, ignoring case, wins. Later duplicates are
    // neither read nor rewritten.
    foreach (Match match in MetaRegex.Matches(html))
    {
      string? attributeName = Attribute("name", match.Value);
      if (attributeName != null && string.Equals(attributeName, name, StringComparison.OrdinalIgnoreCase))
      {
        return (match.Index, match.Length);
      }
    }
    return null;
  }

  private static string? MetaContent(string name, string html)
  {
    (int start, int length)? range = MetaElementRange(name, html);
    if (range == null)
    {
      return null;
    }
    string element = html.Substring(range.Value.start, range.Value.length);
    string? content = Attribute("content", element);
    return content == null ? null : Unescape(content).Trim();
  }

  /// <summary>
  /// The value of an attribute in an element's tag text.
  /// </summary>
  private static string? Attribute(string name, string tag)
  {
    // Accepts double-quoted, single-quoted or unquoted values, and returns the value of whichever
    // group matched. Only the first occurrence of the attribute in the tag is used.
    string pattern = $@"\b{Regex.Escape(name)}\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s>]+))";
    Match match = Regex.Match(tag, pattern, RegexOptions.IgnoreCase);
    if (!match.Success)
    {
      return null;
    }
    for (int group = 1; group <= 3; group++)
    {
      if (match.Groups[group].Success)
      {
        return match.Groups[group].Value;
      }
    }
    return null;
  }

  private static string Escape(string value)
  {
    // '&' is replaced first so the entities added by the later replacements are not escaped a
    // second time.
    return value.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
  }

  private static string Unescape(string value)
  {
    // "&amp;" is decoded last, so "&amp;lt;" becomes "&lt;" rather than "<".
    return value
      .Replace("&lt;", "<")
      .Replace("&gt;", ">")
      .Replace("&quot;", "\"")
      .Replace("&#39;", "'")
      .Replace("&apos;", "'")
      .Replace("&nbsp;", " ")
      .Replace("&amp;", "&");
  }

  /// <summary>
  /// Singleline lets a title span several lines. The lazy match stops at the first closing tag;
  /// an inline SVG graphic matches whole (group 1), so its own title is passed over.
  /// </summary>
  private static readonly Regex TitleRegex = new(
    @"(<svg\b.*?</svg\s*>)|<title\b[^>]*>.*?</title\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);
  private static readonly Regex MetaRegex = new(
    @"<meta\b[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);
  private static readonly Regex HeadOpenRegex = new(
    @"<head\b[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
  private static readonly Regex HeadCloseRegex = new(
    @"</head\s*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
  private static readonly Regex HtmlTagRegex = new(
    @"<html\b[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
  private static readonly Regex BodyTagRegex = new(
    @"<body\b[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
}
