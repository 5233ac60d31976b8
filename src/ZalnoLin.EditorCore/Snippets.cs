/*
 * Chooses a list of insertable text snippets for an Interop.RenderMode and, for Html or Markdown,
 * lets the file path swap in a shell or .robokeys palette instead. For sends the mode through one
 * switch whose first two arms call IsRoboKeysFile and IsShellFile, so the path test wins over the
 * mode arms below it. Otherwise Html and Markdown receive combined lists that HtmlWithSvg and
 * MarkdownWithMermaid build on every read, with Nested prefixing the groups of the second list.
 * The base lists are static readonly fields, set once when the class initializes and shared by all
 * callers.
 */
namespace ZalnoLin.EditorCore;

/// <summary>
/// Supplies the snippet palette for the current document category.
/// </summary>
public static class Snippets
{
    /// <summary>
    /// With no path, Html and Markdown always get their merged palettes, since both file checks
    /// reject null.
    /// </summary>
    public static IReadOnlyList<Snippet> For(Interop.RenderMode mode) => For(mode, null);

    /// <summary>
    /// Html or Markdown gets the RoboKeys or Shell palette when the path names a .robokeys or
    /// shell file, and otherwise its merged list (HtmlWithSvg, MarkdownWithMermaid); every mode
    /// without a palette gets an empty array, never null. The RoboKeys arm runs first, but no path
    /// passes both tests, because ".robokeys" is in neither shell set.
    /// </summary>
    public static IReadOnlyList<Snippet> For(Interop.RenderMode mode, string? filePath)
        => mode switch
        {
            Interop.RenderMode.Html or Interop.RenderMode.Markdown
                when IsRoboKeysFile(filePath) => RoboKeys,
            Interop.RenderMode.Html or Interop.RenderMode.Markdown
                when IsShellFile(filePath) => Shell,
            Interop.RenderMode.Html => HtmlWithSvg,
            Interop.RenderMode.Svg => Svg,
            Interop.RenderMode.Markdown => MarkdownWithMermaid,
            Interop.RenderMode.Mermaid => Mermaid,
            _ => Array.Empty<Snippet>(),
        };

    /// <summary>
    /// These are compared with the output of Path.GetExtension, which keeps the leading dot, so
    /// every entry needs its dot. The OrdinalIgnoreCase comparer lets "RUN.SH" match ".sh". A name
    /// like "notes.sh.txt" yields ".txt" and is not a shell file.
    /// </summary>
    private static readonly HashSet<string> ShellExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".sh", ".bash", ".zsh", ".fish", ".ksh", ".command",
    };

    /// <summary>
    /// These are matched against the whole last path segment, not an extension, so "work.bashrc"
    /// fails here; its extension ".bashrc" is also absent from ShellExtensions. Case is ignored, so
    /// ".BASHRC" matches.
    /// </summary>
    private static readonly HashSet<string> ShellConfigFileNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ".zshrc", ".zprofile", ".zshenv", ".zlogin", ".zlogout",
        ".bashrc", ".bash_profile", ".bash_login", ".profile",
        ".kshrc", ".inputrc", ".xinitrc", ".xprofile",
    };

    /// <summary>
    /// True when the last path segment is a listed config name or ends in a listed extension; an
    /// Html or Markdown document that passes makes For return the Shell palette. Example:
    /// "/home/u/.zshrc" matches by name, and "C:\scripts\deploy.Bash" matches by extension ".Bash".
    /// </summary>
    public static bool IsShellFile(string? filePath)
    {
        // Null or empty paths are never shell files, and this check keeps the indexing below from
        // running on null.
        if (string.IsNullOrEmpty(filePath))
            return false;
        // Searching for both separators makes a Windows-style path yield the same file name on any
        // platform, whereas Path.GetFileName treats '\' as a separator only on Windows. With no
        // separator the result is -1.
        int slash = filePath.LastIndexOfAny(new[] { '/', '\\' });
        // When no separator was found, slash + 1 is 0, so a bare "run.sh" is used whole. A path
        // ending in a separator gives an empty name, which matches neither set.
        string fileName = filePath[(slash + 1)..];
        // The config-name test runs first. Path.GetExtension also treats a leading-dot name like
        // ".bashrc" as its own extension, but no such name is in ShellExtensions, so only the
        // first set matches it. A file named exactly ".sh" passes through the extension set.
        return ShellConfigFileNames.Contains(fileName) || ShellExtensions.Contains(Path.GetExtension(fileName));
    }

    /// <summary>
    /// Tests only the extension of the full path, ignoring case, so "macros/Login.RoboKeys" passes
    /// while "a.robokeys.txt" does not. Null and empty paths return false before Path.GetExtension
    /// is called. An Html or Markdown document that passes gets the RoboKeys palette from For.
    /// </summary>
    public static bool IsRoboKeysFile(string? filePath)
        => !string.IsNullOrEmpty(filePath)
           && string.Equals(Path.GetExtension(filePath), ".robokeys", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// For returns this list, with no SVG or Mermaid entries added, for an Html or Markdown
    /// document whose path passes IsShellFile. The texts contain shell expansions such as $HOME,
    /// $PATH, $@ and $-, none of which is written as the two-character $| sequence that also
    /// appears in each entry. Multi-line entries use \n breaks, and the case…esac bodies keep their
    /// two-space indents.
    /// </summary>
    public static readonly IReadOnlyList<Snippet> Shell =
    [
        new Snippet("Export variable",          "export NAME=\"$|value\"",                       "Variables"),
        new Snippet("Alias",                    "alias name='$|command'",                          "Aliases"),
        new Snippet("Function",                 "name() {\n  $|command \"$@\"\n}",               "Functions"),
        new Snippet("Add ~/bin to PATH",        "export PATH=\"$HOME/bin:$PATH\"$|",             "PATH"),
        new Snippet("Add Homebrew to PATH",     "export PATH=\"/opt/homebrew/bin:$PATH\"$|",     "PATH"),
        new Snippet("Prepend PATH if missing",  "case \":$PATH:\" in\n  *\":$HOME/bin:\"*) ;;\n  *) export PATH=\"$HOME/bin:$PATH\" ;;\nesac\n$|", "PATH"),
        new Snippet("Source if present",        "[ -f \"$HOME/.file\" ] && source \"$HOME/.file\"$|", "Guards"),
        new Snippet("Interactive shell guard",  "case $- in\n  *i*) ;;\n  *) return ;;\nesac\n$|", "Guards"),
    ];

    /// <summary>
    /// For returns this list for an Html or Markdown document with a .robokeys extension. Each text
    /// is one or more brace-wrapped tokens, and the two "Patterns" entries chain several in order,
    /// for example {ctrl+c}{pause 100}{grab}{url decode}{put}{ctrl+v}. Labels and tokens do not
    /// always share words: "Delete" inserts {forwarddelete}, and the arrow labels insert {left},
    /// {right}, {up} and {down}. Only the four Insert and Trim before/after entries carry the $|
    /// sequence, placed inside the brace.
    /// </summary>
    public static readonly IReadOnlyList<Snippet> RoboKeys =
    [
        new Snippet("Ctrl+C — copy",             "{ctrl+c}",                       "Common shortcuts"),
        new Snippet("Ctrl+V — paste",            "{ctrl+v}",                       "Common shortcuts"),
        new Snippet("Ctrl+X — cut",              "{ctrl+x}",                       "Common shortcuts"),
        new Snippet("Ctrl+A — select all",       "{ctrl+a}",                       "Common shortcuts"),
        new Snippet("Ctrl+Z — undo",             "{ctrl+z}",                       "Common shortcuts"),
        new Snippet("Ctrl+Y — redo",             "{ctrl+y}",                       "Common shortcuts"),
        new Snippet("Ctrl+S — save",             "{ctrl+s}",                       "Common shortcuts"),
        new Snippet("Ctrl+F — find",             "{ctrl+f}",                       "Common shortcuts"),
        new Snippet("Enter",                    "{enter}",                          "Keys"),
        new Snippet("Tab",                      "{tab}",                            "Keys"),
        new Snippet("Space",                    "{space}",                          "Keys"),
        new Snippet("Escape",                   "{escape}",                         "Keys"),
        new Snippet("Backspace",                "{backspace}",                      "Keys"),
        new Snippet("Delete",                   "{forwarddelete}",                  "Keys"),
        new Snippet("←",                        "{left}",                           "Keys"),
        new Snippet("→",                        "{right}",                          "Keys"),
        new Snippet("↑",                        "{up}",                             "Keys"),
        new Snippet("↓",                        "{down}",                           "Keys"),
        new Snippet("Pause 100 ms",             "{pause 100}",                     "Timing"),
        new Snippet("Pause 500 ms",             "{pause 500}",                     "Timing"),
        new Snippet("Pause 1000 ms",            "{pause 1000}",                    "Timing"),
        new Snippet("Grab clipboard → buffer",   "{grab}",                         "Clipboard"),
        new Snippet("Put buffer → clipboard",    "{put}",                          "Clipboard"),
        new Snippet("Paste buffer (type)",       "{paste}",                        "Clipboard"),
        new Snippet("Insert before …",           "{insert before $|}",              "Clipboard"),
        new Snippet("Insert after …",            "{insert after $|}",               "Clipboard"),
        new Snippet("Trim before …",             "{trim before $|}",                "Clipboard"),
        new Snippet("Trim after …",              "{trim after $|}",                 "Clipboard"),
        new Snippet("ROT-13",                    "{rot13}",                        "Transforms"),
        new Snippet("ROT-18",                    "{rot18}",                        "Transforms"),
        new Snippet("Auto (pick best)",           "{auto}",                         "Transforms"),
        new Snippet("Uppercase",                 "{uppercase}",                     "Transforms"),
        new Snippet("Lowercase",                 "{lowercase}",                     "Transforms"),
        new Snippet("Trim (whole)",              "{trim}",                         "Transforms"),
        new Snippet("Trim each line",             "{trim lines}",                   "Transforms"),
        new Snippet("Sort lines",                "{sort lines}",                     "Transforms"),
        new Snippet("Unique lines",              "{unique lines}",                  "Transforms"),
        new Snippet("Sort unique lines",          "{sort unique lines}",           "Transforms"),
        new Snippet("JSON beautify",             "{json beautify}",                "Transforms"),
        new Snippet("JSON minify",               "{json minify}",                  "Transforms"),
        new Snippet("XML beautify",              "{xml beautify}",                 "Transforms"),
        new Snippet("HTML escape",               "{html escape}",                  "Transforms"),
        new Snippet("HTML unescape",             "{html unescape}",                "Transforms"),
        new Snippet("URL encode",                "{url encode}",                   "Transforms"),
        new Snippet("URL decode",                "{url decode}",                   "Transforms"),
        new Snippet("URL parse",                 "{url parse}",                    "Transforms"),
        new Snippet("Base64 encode",              "{base64 encode}",                "Transforms"),
        new Snippet("Base64 decode",              "{base64 decode}",                "Transforms"),
        new Snippet("Remove query",              "{remove query}",                  "Transforms"),
        new Snippet("Copy → grab → ROT-13 → paste back", "{ctrl+a}{ctrl+c}{pause 100}{grab}{rot13}{put}{ctrl+v}", "Patterns"),
        new Snippet("Selection → URL-decode → paste back", "{ctrl+c}{pause 100}{grab}{url decode}{put}{ctrl+v}", "Patterns"),
    ];

    /// <summary>
    /// This list reaches a caller only through HtmlWithSvg, which For returns for Html unless the
    /// file is a .robokeys or shell file.
    /// </summary>
    public static readonly IReadOnlyList<Snippet> Html =
    [
        new Snippet("Bold",              "<strong>$|</strong>",                           "Inline"),
        new Snippet("Italic",            "<em>$|</em>",                                    "Inline"),
        new Snippet("Inline Code",      "<code>$|</code>",                               "Inline"),
        new Snippet("Link",             "<a href=\"$|\"></a>",                            "Inline"),
        new Snippet("Image",            "<img src=\"$|\" alt=\"\">",                     "Inline"),
        new Snippet("Line Break",       "<br>",                                          "Inline"),
        new Snippet("Heading 1",        "<h1>$|</h1>",                                    "Block"),
        new Snippet("Heading 2",        "<h2>$|</h2>",                                    "Block"),
        new Snippet("Heading 3",        "<h3>$|</h3>",                                    "Block"),
        new Snippet("Paragraph",        "<p>$|</p>",                                      "Block"),
        new Snippet("Blockquote",       "<blockquote>\n  $|\n</blockquote>",             "Block"),
        new Snippet("Horizontal Rule",  "<hr>",                                          "Block"),
        new Snippet("Bullet List",      "<ul>\n  <li>$|</li>\n  <li></li>\n</ul>",      "Lists"),
        new Snippet("Numbered List",    "<ol>\n  <li>$|</li>\n  <li></li>\n</ol>",      "Lists"),
        new Snippet("Code Block",       "<pre><code>$|</code></pre>",                     "Code"),
        new Snippet("Table",            "<table>\n  <tr>\n    <th>$|</th>\n    <th></th>\n  </tr>\n  <tr>\n    <td></td>\n    <td></td>\n  </tr>\n</table>", "Tables"),
        new Snippet("Empty Document",    "<!DOCTYPE html>\n<html lang=\"en\">\n<head>\n  <meta charset=\"UTF-8\">\n  <title>$|</title>\n</head>\n<body>\n</body>\n</html>", "Document"),
    ];

    /// <summary>
    /// Svg mode gets this list with its own group labels, while Html mode sees it only through
    /// HtmlWithSvg, with each group prefixed "SVG/". Most entries repeat stroke #39ff14 and opacity
    /// 1. "Resize Canvas" uses a 144 by 144 canvas, and "Transform: Rotate" uses rotate(15 72 72),
    /// which turns 15 degrees about the point 72,72, the centre of that canvas. In self-closing
    /// elements the $| sequence follows the "/&gt;", and in "Text" it sits before the word Text.
    /// </summary>
    public static readonly IReadOnlyList<Snippet> Svg =
    [
        new Snippet("svg",                  "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"320\" height=\"180\" viewBox=\"0 0 320 180\">\n  $|\n</svg>", "Document"),
        new Snippet("Group",                "<g fill=\"none\" stroke=\"#39ff14\" stroke-width=\"2\" opacity=\"1\">\n  $|\n</g>", "Structure"),
        new Snippet("Defs + Linear Gradient", "<defs>\n  <linearGradient id=\"grad\" x1=\"0\" y1=\"0\" x2=\"1\" y2=\"1\">\n    <stop offset=\"0%\" stop-color=\"#39ff14\" stop-opacity=\"1\" />\n    <stop offset=\"100%\" stop-color=\"#00e5ff\" stop-opacity=\"1\" />\n  </linearGradient>\n</defs>\n$|", "Structure"),
        new Snippet("Resize Canvas",        "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"144\" height=\"144\" viewBox=\"0 0 144 144\">\n  $|\n</svg>", "Transforms"),
        new Snippet("Transform: Translate", "<g transform=\"translate(10 10)\" fill=\"none\" stroke=\"#39ff14\" stroke-width=\"2\" opacity=\"1\">\n  $|\n</g>", "Transforms"),
        new Snippet("Transform: Rotate",    "<g transform=\"rotate(15 72 72)\" fill=\"none\" stroke=\"#39ff14\" stroke-width=\"2\" opacity=\"1\">\n  $|\n</g>", "Transforms"),
        new Snippet("Transform: Scale",     "<g transform=\"scale(1.25)\" fill=\"none\" stroke=\"#39ff14\" stroke-width=\"2\" opacity=\"1\">\n  $|\n</g>", "Transforms"),
        new Snippet("Transform: Skew X",    "<g transform=\"skewX(12)\" fill=\"none\" stroke=\"#39ff14\" stroke-width=\"2\" opacity=\"1\">\n  $|\n</g>", "Transforms"),
        new Snippet("Transform: Skew Y",    "<g transform=\"skewY(12)\" fill=\"none\" stroke=\"#39ff14\" stroke-width=\"2\" opacity=\"1\">\n  $|\n</g>", "Transforms"),
        new Snippet("Transform: Matrix",    "<g transform=\"matrix(1 0 0 1 0 0)\" fill=\"none\" stroke=\"#39ff14\" stroke-width=\"2\" opacity=\"1\">\n  $|\n</g>", "Transforms"),
        new Snippet("Rect",                 "<rect x=\"20\" y=\"20\" width=\"120\" height=\"80\" rx=\"8\" fill=\"#39ff14\" fill-opacity=\"0.25\" stroke=\"#39ff14\" stroke-width=\"2\" opacity=\"1\" />$|", "Shapes"),
        new Snippet("Circle",               "<circle cx=\"80\" cy=\"80\" r=\"40\" fill=\"#39ff14\" fill-opacity=\"0.25\" stroke=\"#39ff14\" stroke-width=\"2\" opacity=\"1\" />$|", "Shapes"),
        new Snippet("Ellipse",              "<ellipse cx=\"120\" cy=\"80\" rx=\"80\" ry=\"40\" fill=\"#39ff14\" fill-opacity=\"0.25\" stroke=\"#39ff14\" stroke-width=\"2\" opacity=\"1\" />$|", "Shapes"),
        new Snippet("Line",                 "<line x1=\"20\" y1=\"20\" x2=\"160\" y2=\"100\" stroke=\"#39ff14\" stroke-width=\"2\" opacity=\"1\" />$|", "Shapes"),
        new Snippet("Polyline",             "<polyline points=\"20,100 60,40 100,100 140,40\" fill=\"none\" stroke=\"#39ff14\" stroke-width=\"2\" opacity=\"1\" />$|", "Shapes"),
        new Snippet("Polygon",              "<polygon points=\"80,20 140,120 20,120\" fill=\"#39ff14\" fill-opacity=\"0.25\" stroke=\"#39ff14\" stroke-width=\"2\" opacity=\"1\" />$|", "Shapes"),
        new Snippet("Path",                 "<path d=\"M 20 120 C 60 20, 120 20, 160 120\" fill=\"none\" stroke=\"#39ff14\" stroke-width=\"3\" stroke-linecap=\"round\" opacity=\"1\" />$|", "Shapes"),
        new Snippet("Text",                 "<text x=\"20\" y=\"48\" fill=\"#39ff14\" font-family=\"ui-monospace, Menlo, monospace\" font-size=\"32\" opacity=\"1\">$|Text</text>", "Text"),
        new Snippet("Image",                "<image href=\"image.png\" x=\"20\" y=\"20\" width=\"120\" height=\"80\" opacity=\"1\" />$|", "Media"),
    ];

    /// <summary>
    /// Only MarkdownWithMermaid reads this list, so Markdown documents get it followed by the
    /// prefixed Mermaid entries unless the path picks the Shell or RoboKeys palette. "Horizontal
    /// Rule" opens with two line breaks because a "---" directly under a text line is a setext
    /// level-2 heading, as the "Setext Heading (H2)" entry shows. "Hard Line Break" relies on two
    /// trailing spaces before the newline. In "Table (aligned)", the alignment row reads left,
    /// centre and right from ":---", ":----:" and "-----:".
    /// </summary>
    public static readonly IReadOnlyList<Snippet> Markdown =
    [
        new Snippet("Bold",               "**$|**",                                         "Inline"),
        new Snippet("Italic",             "*$|*",                                          "Inline"),
        new Snippet("Strikethrough",      "~~$|~~",                                        "Inline"),
        new Snippet("Inline Code",        "`$|`",                                          "Inline"),
        new Snippet("Link",              "[$|](url)",                                      "Inline"),
        new Snippet("Image",             "![alt]($|)",                                     "Inline"),
        new Snippet("Autolink",          "https://$|",                                    "Inline"),
        new Snippet("Footnote Ref",       "[^note$|]",                                      "Inline"),
        new Snippet("Link with Title",    "[$|](url \"Title\")",                            "Inline"),
        new Snippet("Reference Link",      "[$|][ref]",                                      "Inline"),
        new Snippet("Angle Autolink",      "<https://$|>",                                  "Inline"),
        new Snippet("Hard Line Break",     "  \n$|",                                          "Inline"),
        new Snippet("Heading 1",         "# $|",                                         "Headings"),
        new Snippet("Heading 2",         "## $|",                                        "Headings"),
        new Snippet("Heading 3",         "### $|",                                       "Headings"),
        new Snippet("Setext Heading (H1)", "$|\n===",                                      "Headings"),
        new Snippet("Setext Heading (H2)", "$|\n---",                                      "Headings"),
        new Snippet("Bullet List",       "- $|\n- \n- ",                                 "Lists"),
        new Snippet("Numbered List",     "1. $|\n2. \n3. ",                             "Lists"),
        new Snippet("Nested Bullet List",  "- Level 1\n  - Level 2\n    - Level 3 $|", "Lists"),
        new Snippet("Nested Numbered List","1. Level 1\n   1. Level 2\n      1. Level 3 $|", "Lists"),
        new Snippet("Task List",          "- [ ] $|\n- [x] Done",                          "Lists"),
        new Snippet("Definition List",     "**Term**\n    $|\n\n**Second term**\n    Its definition", "Lists"),
        new Snippet("Blockquote",         "> $|",                                          "Block"),
        new Snippet("Horizontal Rule",    "\n\n---\n$|",                                     "Block"),
        new Snippet("Code Block",         "```\n$|\n```",                                    "Block"),
        new Snippet("Code Block (tilde)",  "~~~\n$|\n~~~",                                    "Block"),
        new Snippet("Code Block (lang)",   "```swift\n$|\n```",                                  "Block"),
        new Snippet("Footnote Definition", "[^note]: $|",                                     "Block"),
        new Snippet("Nested Blockquote",   "> $|\n>\n> > Nested quote",                          "Block"),
        new Snippet("Link Definition",   "[ref]: https://$| \"Title\"",                             "Block"),
        new Snippet("Table",              "| Header | Header |\n| ------ | ------ |\n| $|     |        |", "Tables"),
        new Snippet("Table (aligned)",    "| Left | Center | Right |\n| :--- | :----: | -----: |\n| $|   |        |       |", "Tables"),
    ];

    /// <summary>
    /// Mermaid mode gets this list directly, and Markdown gets it through MarkdownWithMermaid.
    /// Apart from the three directive entries, each text starts with its diagram keyword line, such
    /// as flowchart, sequenceDiagram, classDiagram or stateDiagram-v2. Every text except "Comment"
    /// ends with a line break followed by $|; "Comment" ends "%% $|" on the same line.
    /// </summary>
    public static readonly IReadOnlyList<Snippet> Mermaid =
    [
        new Snippet("Init Directive", "%%{init: {'theme':'default'}}%%\n$|", "Directives/Config"),
        new Snippet("Frontmatter Config", "---\nconfig:\n  theme: default\n---\n$|", "Directives/Config"),
        new Snippet("Comment", "%% $|", "Directives/Config"),

        new Snippet("Flowchart Skeleton", "flowchart TD\n  A[Start] --> B[Step]\n  B --> C[End]\n$|", "Flowchart/Common"),
        new Snippet("Decision", "flowchart TD\n  A[Start] --> B{Decision}\n  B -->|Yes| C[Continue]\n  B -->|No| D[Stop]\n$|", "Flowchart/Common"),
        new Snippet("Relationship: has", "flowchart LR\n  A -->|has| B\n$|", "Flowchart/Relationships"),
        new Snippet("Relationship: receives", "flowchart LR\n  A -->|receives| B\n$|", "Flowchart/Relationships"),
        new Snippet("Relationship: liable for", "flowchart LR\n  A -->|liable for| B\n$|", "Flowchart/Relationships"),
        new Snippet("Subgraph", "flowchart LR\n  subgraph Cluster\n    A[Node A]\n    B[Node B]\n  end\n  A --> B\n$|", "Flowchart/Structure"),
        new Snippet("Class & Style", "flowchart TD\n  A[Start]:::good --> B[Done]\n  classDef good fill:#d1fae5,stroke:#10b981,color:#065f46;\n$|", "Flowchart/Styling"),

        new Snippet("Sequence Skeleton", "sequenceDiagram\n  participant A as App\n  participant B as Service\n  A->>B: Request\n  B-->>A: Response\n$|", "Sequence/Common"),
        new Snippet("Sequence alt/else", "sequenceDiagram\n  A->>B: Query\n  alt success\n    B-->>A: 200 OK\n  else failure\n    B-->>A: 500 Error\n  end\n$|", "Sequence/Blocks"),
        new Snippet("Sequence loop/par", "sequenceDiagram\n  par Worker A\n    A->>B: Task A\n  and Worker C\n    C->>B: Task C\n  end\n  loop Retry\n    B-->>A: still running\n  end\n$|", "Sequence/Blocks"),

        new Snippet("Class Diagram Skeleton", "classDiagram\n  class User {\n    +String name\n    +login()\n  }\n  class Account\n  User --> Account\n$|", "Class/Common"),
        new Snippet("Class Inheritance", "classDiagram\n  Animal <|-- Dog\n  Animal <|-- Cat\n$|", "Class/Relations"),

        new Snippet("State Diagram v2", "stateDiagram-v2\n  [*] --> Idle\n  Idle --> Running\n  Running --> [*]\n$|", "State/Common"),
        new Snippet("State Choice", "stateDiagram-v2\n  [*] --> Check\n  Check --> Done: yes\n  Check --> Retry: no\n$|", "State/Patterns"),

        new Snippet("ER Diagram", "erDiagram\n  CUSTOMER ||--o{ ORDER : places\n  ORDER ||--|{ LINE_ITEM : contains\n  CUSTOMER {\n    string id\n    string name\n  }\n$|", "ER/Common"),

        new Snippet("Gantt Chart", "gantt\n  title Project Plan\n  dateFormat  YYYY-MM-DD\n  section Build\n  Implement :a1, 2026-06-01, 5d\n  Verify    :a2, after a1, 2d\n$|", "Other Charts/Gantt"),
        new Snippet("User Journey", "journey\n  title Checkout Flow\n  section Web\n    Browse: 5: User\n    Add to cart: 4: User\n    Pay: 2: User\n$|", "Other Charts/Journey"),
        new Snippet("Pie Chart", "pie title Traffic Sources\n  \"Search\" : 42\n  \"Direct\" : 27\n  \"Referral\" : 31\n$|", "Other Charts/Pie"),
        new Snippet("Mindmap", "mindmap\n  root((Mermaid))\n    Flowchart\n    Sequence\n    Class\n$|", "Other Charts/Mindmap"),
        new Snippet("Timeline", "timeline\n  title Release History\n  2024 : MVP\n  2025 : v2\n  2026 : Mermaid mode\n$|", "Other Charts/Timeline"),

        new Snippet("Git Graph", "gitGraph\n  commit id: \"init\"\n  branch feature\n  checkout feature\n  commit id: \"work\"\n$|", "Advanced/Git & Requirements"),
        new Snippet("Requirement Diagram", "requirementDiagram\n  requirement r1 {\n    id: 1\n    text: System shall render Mermaid\n    risk: low\n    verifymethod: test\n  }\n$|", "Advanced/Git & Requirements"),

        new Snippet("C4 Context", "C4Context\n  title System Context\n  Person(user, \"User\")\n  System(app, \"Brarinix\")\n  Rel(user, app, \"uses\")\n$|", "Advanced/C4"),

        new Snippet("XY Chart (beta)", "xychart-beta\n  title \"Quarterly\"\n  x-axis [Q1, Q2, Q3, Q4]\n  y-axis \"Revenue\" 0 --> 100\n  bar [20, 40, 65, 90]\n$|", "Advanced/Beta Charts"),
        new Snippet("Quadrant Chart", "quadrantChart\n  title Risk Matrix\n  x-axis Low --> High\n  y-axis Low --> High\n  quadrant-1 \"Monitor\"\n  quadrant-2 \"Mitigate\"\n  quadrant-3 \"Ignore\"\n  quadrant-4 \"Act\"\n  \"Item A\": [0.2, 0.8]\n$|", "Advanced/Beta Charts"),
        new Snippet("Sankey (beta)", "sankey-beta\n  Source,Target,Value\n  A,B,5\n  A,C,3\n  B,D,2\n$|", "Advanced/Beta Charts"),
        new Snippet("Block Diagram (beta)", "block-beta\n  columns 3\n  A[Input] B[Process] C[Output]\n  A --> B --> C\n$|", "Advanced/Beta Charts"),
    ];

    /// <summary>
    /// Copies each entry with a prefix and a slash added to its Group. The source list is left
    /// untouched because the with expression builds a new value instead of changing the shared one.
    /// Example: prefix "SVG" with Group "Shapes" gives "SVG/Shapes", and a null Group gives
    /// "SVG/Common". Select is lazy, so the copies are made only when AddRange enumerates the
    /// result.
    /// </summary>
    private static IEnumerable<Snippet> Nested(IReadOnlyList<Snippet> snippets, string prefix)
        => snippets.Select(s => s with { Group = prefix + "/" + (s.Group ?? "Common") });

    /// <summary>
    /// Each read allocates a fresh list, so two reads return different objects with equal contents,
    /// and callers that cache or compare by reference see a new instance every time. Because this
    /// is a getter, it reads Html and Svg only after every static field is set, so its position in
    /// the class does not matter.
    /// </summary>
    public static IReadOnlyList<Snippet> HtmlWithSvg
    {
        get
        {
            // Example: the 17 Html entries come first and the 19 Svg entries follow, 36 in all,
            // each in its source list's order.
            var list = new List<Snippet>();
            // Html entries keep their own unprefixed groups, such as "Inline" and "Block".
            list.AddRange(Html);
            // The prefix keeps apart names that occur in both lists: Html's "Image" stays in
            // "Inline", while Svg's "Image" lands in "SVG/Media".
            list.AddRange(Nested(Svg, "SVG"));
            // AsReadOnly wraps the new list, so callers cannot add or remove entries through the
            // IReadOnlyList they receive.
            return list.AsReadOnly();
        }
    }

    /// <summary>
    /// Built the same way as HtmlWithSvg and likewise allocated anew on each read: 33 Markdown
    /// entries, then 30 Mermaid ones, 63 in all.
    /// </summary>
    public static IReadOnlyList<Snippet> MarkdownWithMermaid
    {
        get
        {
            var list = new List<Snippet>();
            // Markdown entries keep plain groups such as "Inline", "Lists" and "Tables".
            list.AddRange(Markdown);
            // Mermaid labels already hold a slash, so the prefix adds a third part:
            // "Sequence/Blocks" becomes "Mermaid/Sequence/Blocks".
            list.AddRange(Nested(Mermaid, "Mermaid"));
            // Same read-only wrapper as HtmlWithSvg; the underlying list is a local that is not
            // kept, so nothing later changes what a caller holds.
            return list.AsReadOnly();
        }
    }
}
