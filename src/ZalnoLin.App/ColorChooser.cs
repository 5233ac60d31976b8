using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Interop;

namespace ZalnoLin.App;

internal static partial class ColorChooser
{
  // Persisted across calls, per the standard CHOOSECOLOR custom-colors pattern.
  private static readonly int[] CustomColors = new int[16];
  private const int DefaultSeed = 0x34C759;
  private const int CcRgbInit  = 0x00000001;
  private const int CcFullOpen = 0x00000002;

  [DllImport("comdlg32.dll", EntryPoint = "ChooseColorW", CharSet = CharSet.Unicode)]
  private static extern bool ChooseColor(ref ChooseColorInfo info);

  /// <summary>
  /// Extracts a hex color from arbitrary selected text and converts it to an int seed. Supports
  /// "#RRGGBB", "#RGB" shorthand, or longer text with an embedded hex code.
  /// </summary>
  internal static int? SeedFromSelection(string? selection)
  {
    if (string.IsNullOrEmpty(selection))
      return null;

    // Exact match handles surrounding whitespace or '#' without needing regex anchors.
    var exact = ParseHex(selection);
    if (exact.HasValue)
      return exact;

    // Fall back to searching for a hex code embedded in a longer word or phrase.
    var match = HexColorPattern().Match(selection);
    return match.Success ? ParseHex(match.Value) : null;
  }

  internal static int? ParseHex(string text)
  {
    var hex = text.Trim().TrimStart('#');
    // Expand shorthand "#RGB" -> "#RRGGBB".
    if (hex.Length == 3)
      hex = string.Concat(hex.Select(c => $"{c}{c}"));
    // Only 3 or 6 digits survive after trimming, so "abc" becomes "aabbcc" and other lengths
    // return null.
    return hex.Length == 6 && int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb)
      ? rgb
      : null;
  }

  /// <summary>
  /// The \b stops a longer run of hex digits from matching a 3- or 6-digit prefix.
  /// </summary>
  [GeneratedRegex(@"#[0-9A-Fa-f]{3}(?:[0-9A-Fa-f]{3})?\b")]
  private static partial Regex HexColorPattern();

  /// <summary>Shows the system color picker seeded with <paramref name="seed"/>; returns a "#RRGGBB" hex string, or null if cancelled.</summary>
  internal static string? Pick(Window owner, int? seed)
  {
    // A null seed falls back to DefaultSeed. Example: seed 0x112233 swaps to the COLORREF
    // 0x332211.
    var rgb = seed ?? DefaultSeed;
    // Colorref layout is 0x00BBGGRR; the seed is stored as 0x00RRGGBB.
    var initial = ((rgb & 0xFF) << 16) | (rgb & 0xFF00) | ((rgb >> 16) & 0xFF);

    // The dialog reads and writes the custom colours through lpCustColors, so the array stays
    // pinned until ChooseColor returns; the finally block frees it on every path.
    var pinned = GCHandle.Alloc(CustomColors, GCHandleType.Pinned);
    try
    {
      // CcRgbInit makes the picker start at rgbResult, and CcFullOpen opens the custom-colour
      // panel.
      var info = new ChooseColorInfo
      {
        lStructSize = Marshal.SizeOf<ChooseColorInfo>(),
        hwndOwner = new WindowInteropHelper(owner).Handle,
        rgbResult = initial,
        lpCustColors = pinned.AddrOfPinnedObject(),
        Flags = CcFullOpen | CcRgbInit
      };

      if (!ChooseColor(ref info))
        return null; // user cancelled — not an error

      // rgbResult comes back as 0x00BBGGRR, so red is the low byte; 0x332211 becomes "#112233".
      var r = info.rgbResult & 0xFF;
      var g = (info.rgbResult >> 8) & 0xFF;
      var b = (info.rgbResult >> 16) & 0xFF;
      return $"#{r:X2}{g:X2}{b:X2}";
    }
    finally
    {
      pinned.Free();
    }
  }

  /// <summary>
  /// Field order and pointer-sized fields must match the native CHOOSECOLOR layout, because
  /// lStructSize is taken from this struct.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
  private struct ChooseColorInfo
  {
    public int lStructSize;
    public nint hwndOwner;
    public nint hInstance;
    public int rgbResult;
    public nint lpCustColors;
    public int Flags;
    public nint lCustData;
    public nint lpfnHook;
    public nint lpTemplateName;
  }
}
