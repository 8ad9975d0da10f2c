/*
 * Keeps app-wide brushes and fonts as mutable static fields. The static constructor tries to load
 * bundled Barlow fonts, then applies the light palette, so every field is set before first use.
 * Apply rebuilds all brushes for light or dark mode and, under system high contrast, swaps
 * surfaces, lines, text and primary colours for system brushes. Elements keep the brush objects
 * they were given, so only elements built after a later Apply use the new palette. TitleBar asks
 * DWM to match a window's frame to Dark, and HalfHeightRadius turns a height into pill-shaped
 * corners.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace Evtevik
{
  public static class Pal
  {
    /// <summary>
    /// Set only by Apply; read by Themed and TitleBar.
    /// </summary>
    public static bool Dark;
    public static bool HighContrast;
    public static Brush BrandNavy, BrandBlue, BrandSky, OnBrand, OnScrimMuted, Scrim;
    public static Brush Surface0, Surface1, Surface2, Selected, Line1, Line2, Ink1, Ink2;
    public static Brush Primary, PrimaryHover, OnPrimary, Focus, Changed, ChangedFill, Success, Danger, DangerFill;
    public static Brush Sim2020, Sim2020Fill, Sim2024, Sim2024Fill;
    /// <summary>
    /// The Segoe families remain when loading the bundled fonts throws.
    /// </summary>
    public static FontFamily Sans = new FontFamily("Segoe UI"), Condensed = new FontFamily("Segoe UI Semibold");
    public static readonly FontFamily Icons = new FontFamily("Segoe MDL2 Assets");

    /// <summary>
    /// Returns an HRESULT, where 0 means success.
    /// </summary>
    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

    static Pal()
    {
      try
      {
        Sans = new FontFamily(new Uri("pack://application:,,,/"), "./fonts/#Barlow");
        Condensed = new FontFamily(new Uri("pack://application:,,,/"), "./fonts/#Barlow Condensed SemiBold");
      }
      catch { }
      // Always starts light; switching to dark takes a later Apply(true).
      Apply(false);
    }

    private static SolidColorBrush Solid(string hex)
    {
      // Freezing makes the brush immutable so one instance can be shared freely; an unparsable
      // string throws here.
      SolidColorBrush b = (SolidColorBrush)new BrushConverter().ConvertFromString(hex);
      b.Freeze();
      return b;
    }
    /// <summary>
    /// Picks by the current Dark value, which Apply sets before calling it.
    /// </summary>
    private static Brush Themed(string light, string dark) { return Solid(Dark ? dark : light); }

    /// <summary>
    /// True only when AppsUseLightTheme is an int equal to 0; a missing key or value, a non-int
    /// value or any exception gives false.
    /// </summary>
    public static bool SystemDark()
    {
      try
      {
        using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize"))
          { object v = key == null ? null : key.GetValue("AppsUseLightTheme"); return v is int && (int)v == 0; }
      }
      catch { return false; }
    }

    public static void Apply(bool dark)
    {
      // High contrast is sampled again on each Apply.
      Dark = dark; HighContrast = SystemParameters.HighContrast;
      // Brand brushes are identical in both modes.
      BrandNavy = Solid("#2d497a"); BrandBlue = Solid("#5672ab"); BrandSky = Solid("#a8bede"); OnBrand = Solid("#ffffff"); OnScrimMuted = Solid("#c9d5e6"); Scrim = Solid("#C70A1220");
      Surface0 = Themed("#ffffff", "#152035"); Surface1 = Themed("#f2f4f8", "#0e1624"); Surface2 = Themed("#ebf1f9", "#1d2c47"); Selected = Themed("#e1eaf7", "#22375c");
      Line1 = Themed("#dae2ed", "#24334d"); Line2 = Themed("#becadc", "#3a4d6e"); Ink1 = Themed("#19283e", "#e8eef7"); Ink2 = Themed("#556880", "#9aabc4");
      Primary = Themed("#2d497a", "#4f6ca8"); PrimaryHover = Themed("#233b63", "#6582bd"); OnPrimary = Themed("#ffffff", "#ffffff"); Focus = Themed("#5672ab", "#a8bede");
      Changed = Themed("#9a5a1e", "#e8a964"); ChangedFill = Themed("#fbf1e6", "#3a2a17");
      Success = Themed("#2e7d4f", "#6cc398"); Danger = Themed("#b42318", "#f97066"); DangerFill = Themed("#fdecea", "#3a1a1c");
      Sim2020 = Themed("#0e6e66", "#6fd6c9"); Sim2020Fill = Themed("#dff3f0", "#12322f"); Sim2024 = Themed("#5b35b0", "#b9a3f5"); Sim2024Fill = Themed("#ece6fa", "#2a2147");
      // Brand, status and simulator brushes keep their palette colours even in high contrast.
      if (HighContrast) { Surface0 = SystemColors.WindowBrush; Surface1 = SystemColors.WindowBrush; Surface2 = SystemColors.ControlBrush; Selected = SystemColors.HighlightBrush; Line1 = SystemColors.WindowTextBrush; Line2 = SystemColors.WindowTextBrush; Ink1 = SystemColors.WindowTextBrush; Ink2 = SystemColors.WindowTextBrush; Primary = SystemColors.HighlightBrush; PrimaryHover = SystemColors.HighlightBrush; OnPrimary = SystemColors.HighlightTextBrush; Focus = SystemColors.HighlightBrush; }
    }

    /// <summary>
    /// Only the exact string "2024" selects the 2024 brushes; any other value gets the 2020 ones.
    /// </summary>
    public static Brush SimColor(string year) { return year == "2024" ? Sim2024 : Sim2020; }
    public static Brush SimFill(string year) { return year == "2024" ? Sim2024Fill : Sim2020Fill; }

    /// <summary>
    /// Does nothing until the window has a handle. If the call with attribute 20 returns nonzero,
    /// it retries with 19, and any exception is ignored.
    /// </summary>
    public static void TitleBar(Window w)
    {
      try
      {
        IntPtr h = new WindowInteropHelper(w).Handle;
        if (h == IntPtr.Zero) return;
        int dark = Dark ? 1 : 0;
        if (DwmSetWindowAttribute(h, 20, ref dark, 4) != 0) DwmSetWindowAttribute(h, 19, ref dark, 4);
      }
      catch { }
    }
  }

  /// <summary>
  /// One-way converter returning half the bound height as the corner radius, for example 36 gives
  /// 18; a non-double or NaN gives 0, and ConvertBack always throws.
  /// </summary>
  public sealed class HalfHeightRadius : System.Windows.Data.IValueConverter
  {
    public static readonly HalfHeightRadius Instance = new HalfHeightRadius();
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    { double h = value is double && !double.IsNaN((double)value) ? (double)value : 0; return new CornerRadius(h / 2); }
    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) { throw new NotSupportedException(); }
  }
}
