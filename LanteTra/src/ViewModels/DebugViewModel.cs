/*
 * Backs a diagnostics page with several independent tools. It shows runtime and version details,
 * lists bundled graphics and sample data, and writes network interface details to the log. Its
 * font lab measures metrics and computes a vertical nudge for one selected font and for every font
 * option. Two NFC tools share the NfcService singleton: a mailbox write, and a memory-read
 * benchmark that collects 128-byte chunks across scans. Both attach their connection handler
 * before StartSession and detach it again when starting fails or the work ends. Starting the
 * benchmark first closes any pending mailbox session, and background results reach bound
 * properties through Dispatcher.UIThread.Post.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Fonts.Tables.Cmap;
using Avalonia.Media.TextFormatting;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;
using LanteTra.Services;
using LanteTra.UI.Pages;
using LanteTra.UserControls;
using LanteTra.Utilities;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace LanteTra.ViewModels;

public sealed partial class DebugViewModel : PageViewModelBase
{
    /// <summary>
    /// Source tag for this page's log entries; the NFC tools log under NfcLogSource instead.
    /// </summary>
    private const string LogSource = "Debug";

    /// <summary>
    /// The constructor assigns backing fields, not the generated properties, so no change callbacks
    /// such as UpdateFontOptionMargins run during construction. Property initializers like
    /// FontOptions have already run by the time this body executes, so FontOptions is ready to read
    /// here.
    /// </summary>
    public DebugViewModel()
    {
        Title = "Debug";
        NavKey = "Debug";
        // The font preview starts on the first font at a readable size.
        selectedFont = FontOptions.FirstOrDefault();
        fontSize = 16;
        fontWeight = FontWeight.Normal;
        fontStyle = FontStyle.Normal;
        sampleVerticalAlignment = VerticalAlignment.Center;
        sampleText = "Sample Ag";
        rowHeight = 32;
        nudgeStrength = 1;
    }

    /// <summary>Version of the application, formatted as major.minor.build.</summary>
    public string AppVersion => typeof(DebugViewModel).Assembly.GetName().Version?.ToString(3) ?? "-.-.-";

    /// <summary>Name of the runtime the application is hosted on.</summary>
    public string FrameworkDescription => RuntimeInformation.FrameworkDescription;

    /// <summary>Name of the operating system the application runs on.</summary>
    public string OperatingSystem => RuntimeInformation.OSDescription;

    /// <summary>
    /// Enumerated once when the view model is created; an empty list means enumeration failed and
    /// was logged.
    /// </summary>
    public IReadOnlyList<GfxAssetItem> GfxAssets { get; } = LoadGfxAssets();
    public IReadOnlyList<string> SampleOptions { get; } = ["Alpha", "Alpha Beta", "Beta", "Gamma", "Delta"];
    /// <summary>
    /// The second value differs from row to row: dotted numbers of different lengths, a non-numeric
    /// string and null, so the rows cover each of these cases.
    /// </summary>
    public IReadOnlyList<SampleRowItem> SampleRows { get; } =
    [
        new("Cue 1 release the fire on all faders of the show", "0.0.1.11"),
        new("Stage wash overschrijven in het kleurblok", "2025.4.17"),
        new("Powerline blackout", "3.1.4"),
        new("Blinder look", "not-a-version"),
        new("Plain audio cue", null),
    ];
    /// <summary>
    /// Built once; both series share the same 240 time points.
    /// </summary>
    public IReadOnlyList<PlotSeries> SamplePlotSeries { get; } = BuildSamplePlotSeries();

    /// <summary>Whether trace logging is enabled, backed by the log service.</summary>
    public bool IsLoggingEnabled
    {
        get => LogService.Instance.IsEnabled;
        set
        {
            // The check avoids raising PropertyChanged when the value is already in place.
            if (LogService.Instance.IsEnabled != value)
            {
                LogService.Instance.IsEnabled = value;
                OnPropertyChanged(nameof(IsLoggingEnabled));
            }
        }
    }

    /// <summary>
    /// Builds two 240-point series over 0 to 60 seconds. Latency follows 200 * (1 - e^(-t/3)) and
    /// approaches 200. The leaking series then subtracts 1.8 for every second past t = 10. At t =
    /// 20 this gives about 199.75 and 181.75; at t = 60 it gives about 200 and 110.
    /// </summary>
    private static IReadOnlyList<PlotSeries> BuildSamplePlotSeries()
    {
        var tight = new List<Point>(240);
        var leaking = new List<Point>(240);
        for (var i = 0; i < 240; i++)
        {
            // Dividing by 239 rather than 240 places the last point exactly at 60 seconds.
            double time = i / 239.0 * 60.0;
            double latency = 200.0 * (1.0 - Math.Exp(-time / 3.0));
            tight.Add(new Point(time, latency));
            leaking.Add(new Point(time, latency - Math.Max(0.0, time - 10.0) * 1.8));
        }

        return
        [
            new PlotSeries("Tight sample", tight),
            new PlotSeries("Leaking sample", leaking),
        ];
    }

    /// <summary>
    /// The name is the unescaped file name, so an escaped space such as %20 appears as a real
    /// space. The display path is rebuilt under /Assets/Gfx/, and items are sorted
    /// case-insensitively. Any failure is logged and yields an empty array, so the page still
    /// builds.
    /// </summary>
    private static IReadOnlyList<GfxAssetItem> LoadGfxAssets()
    {
        try
        {
            return AssetLoader.GetAssets(new Uri("avares://LanteTra/Assets/Gfx"), null)
                .Select(uri => new GfxAssetItem(
                    Path.GetFileName(Uri.UnescapeDataString(uri.AbsolutePath)),
                    "/Assets/Gfx/" + Path.GetFileName(Uri.UnescapeDataString(uri.AbsolutePath)),
                    uri))
                .OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch (Exception ex)
        {
            LogService.Instance.Error(LogSource, "Failed to enumerate Gfx assets", ex);
            return Array.Empty<GfxAssetItem>();
        }
    }

    /// <summary>
    /// Runs three independent try blocks: managed interfaces, then the native list from
    /// CalraNo.telrebex, then the interfaces ArtNetService offers for selection. A failure in one
    /// source is logged and the remaining sources are still reported.
    /// </summary>
    [RelayCommand]
    private void LogNetworkInterfaces()
    {
        var log = LogService.Instance;

        try
        {
            NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
            log.Info(LogSource, $"Network interfaces: {interfaces.Length} found");

            foreach (NetworkInterface ni in interfaces)
            {
                LogInterface(log, ni);
            }
        }
        catch (Exception ex)
        {
            log.Error(LogSource, "Failed to enumerate network interfaces", ex);
        }

        try
        {
            CalraNo.telrebex.NetworkInterfaceManager.LogNativeInterfaces();
        }
        catch (Exception ex)
        {
            log.Error(LogSource, "Failed to enumerate native network interfaces", ex);
        }

        try
        {
            IReadOnlyList<CalraNo.telrebex.NetworkInterface> selectable = ArtNetService.GetAvailableInterfaces();
            log.Info(LogSource, $"Selectable interfaces: {selectable.Count}");

            foreach (CalraNo.telrebex.NetworkInterface ni in selectable)
            {
                log.Info(LogSource, $"Selectable: {ni.Name} {ni.IPAddress} / {ni.Mask}");
            }
        }
        catch (Exception ex)
        {
            log.Error(LogSource, "Failed to enumerate selectable network interfaces", ex);
        }
    }

    /// <summary>
    /// Writes one interface's fixed properties first, then its IP configuration inside a try. A
    /// failure there is logged with the interface name and does not stop the caller's loop.
    /// Multicast and DNS entries go out at Debug level; the rest go out at Info.
    /// </summary>
    private static void LogInterface(LogService log, NetworkInterface ni)
    {
        log.Info(LogSource, $"--- {ni.Name} ---");
        log.Info(LogSource, $"Description: {ni.Description}");
        log.Info(LogSource, $"Id: {ni.Id}");
        log.Info(LogSource, $"Type: {ni.NetworkInterfaceType}, Status: {ni.OperationalStatus}, Speed: {ni.Speed}");
        log.Info(LogSource, $"IsReceiveOnly: {ni.IsReceiveOnly}, SupportsMulticast: {ni.SupportsMulticast}");
        log.Info(LogSource, $"PhysicalAddress: {FormatMac(ni.GetPhysicalAddress())}");
        log.Info(LogSource, $"Supports IPv4: {ni.Supports(NetworkInterfaceComponent.IPv4)}, IPv6: {ni.Supports(NetworkInterfaceComponent.IPv6)}");

        try
        {
            IPInterfaceProperties ipProps = ni.GetIPProperties();

            foreach (UnicastIPAddressInformation unicast in ipProps.UnicastAddresses)
            {
                // Only IPv4 addresses carry a mask here; IPv6 addresses and a null mask are shown
                // as "-".
                string mask = unicast.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                    ? unicast.IPv4Mask?.ToString() ?? "-"
                    : "-";

                log.Info(LogSource, $"Unicast: {unicast.Address} / {mask} ({unicast.Address.AddressFamily})");
            }

            foreach (MulticastIPAddressInformation multicast in ipProps.MulticastAddresses)
            {
                log.Debug(LogSource, $"Multicast: {multicast.Address}");
            }

            foreach (GatewayIPAddressInformation gateway in ipProps.GatewayAddresses)
            {
                log.Info(LogSource, $"Gateway: {gateway.Address}");
            }

            foreach (System.Net.IPAddress dns in ipProps.DnsAddresses)
            {
                log.Debug(LogSource, $"DNS: {dns}");
            }

            log.Info(LogSource, $"DnsSuffix: {ipProps.DnsSuffix}");

            // This try catches only NetworkInformationException from GetIPv4Properties, which is
            // logged at debug level instead of reaching the outer error handler.
            try
            {
                IPv4InterfaceProperties? ipv4 = ipProps.GetIPv4Properties();
                if (ipv4 != null)
                {
                    log.Info(LogSource, $"IPv4: Index {ipv4.Index}, MTU {ipv4.Mtu}");
                }
            }
            catch (NetworkInformationException)
            {
                log.Debug(LogSource, "IPv4 properties not available");
            }
        }
        catch (Exception ex)
        {
            log.Error(LogSource, $"Failed to read IP properties of '{ni.Name}'", ex);
        }
    }

    /// <summary>
    /// Navigation happens by key through the shared navigation service.
    /// </summary>
    [RelayCommand]
    private void OpenLog() => NavigationService.Shared.RequestNavigation("Log");

    [RelayCommand]
    private void ResetEulaAcceptance() => EulaService.Instance.ResetAcceptance();

    /// <summary>
    /// An empty address prints "-". Otherwise each byte becomes two uppercase hex digits joined by
    /// colons, so bytes 0x00, 0x1A, 0x2B give "00:1A:2B".
    /// </summary>
    private static string FormatMac(System.Net.NetworkInformation.PhysicalAddress address)
    {
        byte[] bytes = address.GetAddressBytes();
        return bytes.Length == 0 ? "-" : string.Join(":", Array.ConvertAll(bytes, b => b.ToString("X2")));
    }

    /// <summary>
    /// Changing the selected font re-raises only the single-font outputs. AllFontMetricsText and
    /// the per-option margins cover every font whatever the selection, so they are left alone.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedFontFamily))]
    [NotifyPropertyChangedFor(nameof(FontMetricsText))]
    [NotifyPropertyChangedFor(nameof(ComputedNudge))]
    [NotifyPropertyChangedFor(nameof(EffectiveNudge))]
    [NotifyPropertyChangedFor(nameof(NudgeMargin))]
    private FontOption selectedFont;

    /// <summary>
    /// Size, weight and style affect every font, so they also refresh the table. Their OnChanged
    /// hooks recompute the per-option margins.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FontMetricsText))]
    [NotifyPropertyChangedFor(nameof(AllFontMetricsText))]
    [NotifyPropertyChangedFor(nameof(ComputedNudge))]
    [NotifyPropertyChangedFor(nameof(EffectiveNudge))]
    [NotifyPropertyChangedFor(nameof(NudgeMargin))]
    private double fontSize;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FontMetricsText))]
    [NotifyPropertyChangedFor(nameof(AllFontMetricsText))]
    [NotifyPropertyChangedFor(nameof(ComputedNudge))]
    [NotifyPropertyChangedFor(nameof(EffectiveNudge))]
    [NotifyPropertyChangedFor(nameof(NudgeMargin))]
    private FontWeight fontWeight;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FontMetricsText))]
    [NotifyPropertyChangedFor(nameof(AllFontMetricsText))]
    [NotifyPropertyChangedFor(nameof(ComputedNudge))]
    [NotifyPropertyChangedFor(nameof(EffectiveNudge))]
    [NotifyPropertyChangedFor(nameof(NudgeMargin))]
    private FontStyle fontStyle;

    [ObservableProperty]
    private VerticalAlignment sampleVerticalAlignment;

    /// <summary>
    /// The sample text is what MeasureHeight lays out, so it changes the measured column of the
    /// table.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AllFontMetricsText))]
    private string sampleText;

    /// <summary>
    /// Row height appears only in the table's header line.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AllFontMetricsText))]
    private double rowHeight;

    [ObservableProperty]
    private bool showGuides;

    [ObservableProperty]
    private bool useExplicitLineHeight;

    /// <summary>
    /// Applies only while UseExplicitLineHeight is set; otherwise EffectiveLineHeight is NaN.
    /// </summary>
    [ObservableProperty]
    private double explicitLineHeight;

    [ObservableProperty]
    private double verticalNudge;

    [ObservableProperty]
    private bool useNoTrimming;

    [ObservableProperty]
    private bool useComputedNudge;

    /// <summary>
    /// Multiplier on the raw nudge: 1 keeps the computed value and 0 turns it off.
    /// </summary>
    [ObservableProperty]
    private double nudgeStrength;

    /// <summary>
    /// When set, CalculateNudge returns 0 for every font not marked as bundled.
    /// </summary>
    [ObservableProperty]
    private bool onlyCorrectBundledFonts;

    /// <summary>
    /// Built once; options whose bundled family could not be found are already filtered out.
    /// </summary>
    public IReadOnlyList<FontOption> FontOptions { get; } = BuildFontOptions();
    public IReadOnlyList<double> FontSizeOptions { get; } = [8, 10, 12, 14, 16, 18, 24, 32];

    public IReadOnlyList<FontWeight> FontWeightOptions { get; } =
    [
        FontWeight.Thin,
        FontWeight.Light,
        FontWeight.Normal,
        FontWeight.Medium,
        FontWeight.Bold,
        FontWeight.Black
    ];

    public IReadOnlyList<FontStyle> FontStyleOptions { get; } = [FontStyle.Normal, FontStyle.Italic];

    public IReadOnlyList<VerticalAlignment> VerticalAlignmentOptions { get; } =
    [
        VerticalAlignment.Stretch,
        VerticalAlignment.Top,
        VerticalAlignment.Center,
        VerticalAlignment.Bottom
    ];

    /// <summary>
    /// NaN is the TextLayout default and means no explicit line height, so the font's own line
    /// height is used.
    /// </summary>
    public double EffectiveLineHeight => UseExplicitLineHeight ? ExplicitLineHeight : double.NaN;
    public double ComputedNudge => CalculateNudge(SelectedFont, FontSize);
    public double EffectiveNudge => UseComputedNudge ? ComputedNudge : VerticalNudge;
    /// <summary>
    /// Adding n at the top and removing n at the bottom shifts content down by n without changing
    /// its total height. For example, n = 1.5 gives Thickness(0, 1.5, 0, -1.5).
    /// </summary>
    public Thickness NudgeMargin => new(0, EffectiveNudge, 0, -EffectiveNudge);
    public TextTrimming EffectiveTrimming => UseNoTrimming ? TextTrimming.None : TextTrimming.CharacterEllipsis;

    /// <summary>
    /// Returns 0 for a null option or for a filtered non-bundled font. Otherwise it builds a
    /// typeface from the option's family with the current style and weight, and scales the raw
    /// offset by NudgeStrength. A raw offset of 1.2 at strength 0.5 gives 0.6.
    /// </summary>
    private double CalculateNudge(FontOption option, double fontSize)
    {
        if (option is null || (OnlyCorrectBundledFonts && !option.IsBundled))
            return 0;

        var typeface = new Typeface(
            option.FontFamily ?? FontFamily.Default,
            FontStyle,
            FontWeight,
            FontStretch.Normal);

        return CalculateRawNudge(typeface, fontSize) * NudgeStrength;
    }

    /// <summary>
    /// Gives the suggested nudge value to correct the vertical alignment.
    /// Only works with variable row heights, it ignores the EffectiveLineHeight.
    /// The number depends on the font, font weight, font style and font size.
    /// </summary>
    /// <param name="typeface">The typeface to test</param>
    /// <param name="fontSize">The custom fontsize</param>
    private static double CalculateRawNudge(Typeface typeface, double fontSize)
        => FontMetricsHelper.GetRawOffset(typeface, fontSize);

    /// <summary>
    /// Returns the height of the 'H' glyph in design units. When the glyph is missing, has no
    /// height, or the probe throws, it falls back to 0.72 of the design em, so an em of 2048 gives
    /// 1474.56 units. Callers convert the result to pixels with their own scale.
    /// </summary>
    private static double GetCapHeight(GlyphTypeface glyphTypeface)
    {
        try
        {
            // Get the glyph for 'H' to find the cap height
            CharacterToGlyphMap map = glyphTypeface.CharacterToGlyphMap;
            if (map.TryGetGlyph('H', out ushort glyphIndex) && 
                glyphTypeface.TryGetGlyphMetrics(glyphIndex, out GlyphMetrics has) && has.Height > 0)
            {
                return has.Height;
            }
        }
        catch (Exception ex)
        {
            LogService.Instance.Debug(LogSource, $"Cap height probe failed: {ex.Message}");
        }
        return glyphTypeface.Metrics.DesignEmHeight * 0.72;
    }

    /// <summary>
    /// The nudge inputs carry no NotifyPropertyChangedFor attributes, so this raises every
    /// dependent property by hand and also refreshes each font option's margin.
    /// </summary>
    private void NotifyNudgeChanged()
    {
        OnPropertyChanged(nameof(ComputedNudge));
        OnPropertyChanged(nameof(EffectiveNudge));
        OnPropertyChanged(nameof(NudgeMargin));
        OnPropertyChanged(nameof(FontMetricsText));
        OnPropertyChanged(nameof(AllFontMetricsText));
        UpdateFontOptionMargins();
    }

    /// <summary>
    /// Size, weight and style change every option's computed nudge, so all per-option margins are
    /// recomputed.
    /// </summary>
    partial void OnFontSizeChanged(double value) => UpdateFontOptionMargins();
    partial void OnFontWeightChanged(FontWeight value) => UpdateFontOptionMargins();
    partial void OnFontStyleChanged(FontStyle value) => UpdateFontOptionMargins();

    /// <summary>
    /// Writes a margin into every shared FontOption. With computed nudge on, each font gets its own
    /// value; with it off, all fonts get the same manual VerticalNudge.
    /// </summary>
    private void UpdateFontOptionMargins()
    {
        foreach (FontOption option in FontOptions)
        {
            double nudge = UseComputedNudge ? CalculateNudge(option, FontSize) : VerticalNudge;
            option.NudgeMargin = new Thickness(0, nudge, 0, -nudge);
        }
    }

    /// <summary>
    /// Line height feeds MeasureHeight, so both metrics texts must be refreshed.
    /// </summary>
    partial void OnUseExplicitLineHeightChanged(bool value)
    {
        OnPropertyChanged(nameof(EffectiveLineHeight));
        OnPropertyChanged(nameof(FontMetricsText));
        OnPropertyChanged(nameof(AllFontMetricsText));
    }

    partial void OnExplicitLineHeightChanged(double value)
    {
        OnPropertyChanged(nameof(EffectiveLineHeight));
        OnPropertyChanged(nameof(FontMetricsText));
        OnPropertyChanged(nameof(AllFontMetricsText));
    }

    partial void OnVerticalNudgeChanged(double value) => NotifyNudgeChanged();
    partial void OnUseNoTrimmingChanged(bool value) => OnPropertyChanged(nameof(EffectiveTrimming));
    partial void OnUseComputedNudgeChanged(bool value) => NotifyNudgeChanged();
    partial void OnNudgeStrengthChanged(double value) => NotifyNudgeChanged();
    partial void OnOnlyCorrectBundledFontsChanged(bool value) => NotifyNudgeChanged();

    /// <summary>
    /// Falls back to the default family when nothing is selected.
    /// </summary>
    public FontFamily SelectedFontFamily => SelectedFont?.FontFamily ?? FontFamily.Default;

    /// <summary>
    /// Scales design units to pixels by FontSize / DesignEmHeight. With an em of 2048 at size 16,
    /// the scale is 0.0078125, so an ascent of -1854 units becomes about 14.48 px. Ascent is
    /// negated because the code treats it as a negative distance above the baseline. Line height is
    /// ascent plus descent plus line gap. An unresolvable typeface returns a message instead of
    /// metrics.
    /// </summary>
    public string FontMetricsText
    {
        get
        {
            var typeface = new Typeface(SelectedFontFamily, FontStyle, FontWeight, FontStretch.Normal);
            if (!FontManager.Current.TryGetGlyphTypeface(typeface, out GlyphTypeface glyphTypeface))
                return "No glyph typeface could be resolved for this combination.";

            FontMetrics metrics = glyphTypeface.Metrics;
            double designEm = metrics.DesignEmHeight;
            double scale = FontSize / designEm;
            double ascentPx = -metrics.Ascent * scale;
            double descentPx = metrics.Descent * scale;
            double lineGapPx = metrics.LineGap * scale;
            double naturalLineHeight = ascentPx + descentPx + lineGapPx;
            double measured = MeasureHeight(typeface);
            double cap = GetCapHeight(glyphTypeface);

            // The invariant culture keeps '.' as the decimal separator whatever the user's locale.
            return string.Create(CultureInfo.InvariantCulture,
                   $"Family:      {glyphTypeface.FamilyName}\r\n" +
                   $"Requested:   {SelectedFontFamily.Name} / {FontWeight} / {FontStyle}\r\n" +
                   $"Resolved:    {glyphTypeface.Weight} / {glyphTypeface.Style} / {glyphTypeface.Stretch}\r\n" +
                   $"DesignEm:    {designEm:0} units\r\n" +
                   $"Ascent:      {metrics.Ascent} units -> {ascentPx:0.##} px\r\n" +
                   $"Descent:     {metrics.Descent} units -> {descentPx:0.##} px\r\n" +
                   $"LineGap:     {metrics.LineGap} units -> {lineGapPx:0.##} px\r\n" +
                   $"LineHeight:  {naturalLineHeight:0.##} px at FontSize {FontSize:0.##}\r\n" +
                   $"Asymmetry:   {ascentPx - descentPx:0.##} px (ascent minus descent)\r\n" +
                   $"Measured:    {measured:0.##} px actual TextBlock height\r\n" +
                   $"CapHeight:   {cap:0} units -> {cap * scale:0.##} px\r\n" +
                   $"Nudge:       {ComputedNudge:0.###} px computed\r\n" +
                   $"Factor:      {ComputedNudge / FontSize:0.####} x FontSize (size independent)");
        }
    }

    /// <summary>
    /// Builds one fixed-width row per font. Names are cut to 30 characters and padded to 31, and
    /// the numbers are right-aligned in widths 8 to 10 to match the header. Fonts whose typeface
    /// cannot be resolved show "&lt;unresolved&gt;". The nudge goes through CalculateNudge, so
    /// NudgeStrength and OnlyCorrectBundledFonts apply here too.
    /// </summary>
    public string AllFontMetricsText
    {
        get
        {
            var lines = new List<string>
            {
                $"Row height is {RowHeight:0.##} px, FontSize {FontSize:0.##} px.",
                "Name                            Measured   Ascent   Descent   LineGap     Nudge   Factor",
                "------------------------------------------------------------------------------------------"
            };

            foreach (FontOption option in FontOptions)
            {
                var typeface = new Typeface(option.FontFamily ?? FontFamily.Default, FontStyle, FontWeight, FontStretch.Normal);
                if (!FontManager.Current.TryGetGlyphTypeface(typeface, out GlyphTypeface glyphTypeface))
                {
                    lines.Add($"{Truncate(option.Name),-31} <unresolved>");
                    continue;
                }

                FontMetrics metrics = glyphTypeface.Metrics;
                double scale = FontSize / metrics.DesignEmHeight;
                double nudge = CalculateNudge(option, FontSize);
                lines.Add(
                    $"{Truncate(option.Name),-31}" +
                    $"{MeasureHeight(typeface),8:0.##}" +
                    $"{-metrics.Ascent * scale,9:0.##}" +
                    $"{metrics.Descent * scale,10:0.##}" +
                    $"{metrics.LineGap * scale,10:0.##}" +
                    $"{nudge,10:0.##}" +
                    $"{nudge / FontSize,9:0.####}");
            }

            return string.Join(Environment.NewLine, lines);
        }
    }

    /// <summary>
    /// Keeps at most the first 30 characters, leaving at least one space before the next column.
    /// </summary>
    private static string Truncate(string value) => value.Length <= 30 ? value : value[..30];

    /// <summary>
    /// Lays out SampleText on one line with unbounded width and height and the current effective
    /// line height, and returns the layout height. On failure it logs and returns NaN, which the
    /// tables print as "NaN".
    /// </summary>
    private double MeasureHeight(Typeface typeface)
    {
        try
        {
            var layout = new TextLayout(
                SampleText,
                typeface,
                FontSize,
                Brushes.White,
                TextAlignment.Left,
                TextWrapping.NoWrap,
                null,
                null,
                FlowDirection.LeftToRight,
                double.PositiveInfinity,
                double.PositiveInfinity,
                EffectiveLineHeight);
            return layout.Height;
        }
        catch (Exception ex)
        {
            LogService.Instance.Error(LogSource, "Font measurement failed", ex);
            return double.NaN;
        }
    }

    /// <summary>
    /// Lists three bundled families from application resources, then four system families. Only
    /// bundled lookups can produce a null family, and those MISSING entries are dropped by the
    /// final filter.
    /// </summary>
    private static IReadOnlyList<FontOption> BuildFontOptions()
    {
        var options = new List<FontOption>
        {
            CreateBundled("Helvetica47LightCondensed"),
            CreateBundled("Helvetica57Condensed"),
            CreateBundled("Helvetica97BlackCondensed"),
            new("Avalonia default", FontFamily.Default, false),
            new("Segoe UI", new FontFamily("Segoe UI"), false),
            new("Arial", new FontFamily("Arial"), false),
            new("Consolas", new FontFamily("Consolas"), false),
        };

        return options.Where(option => option.FontFamily is not null).ToList();
    }

    private static FontOption CreateBundled(string resourceKey)
    {
        try
        {
            // The lookup uses the Dark theme variant. With no current application, the
            // null-conditional yields null, the comparison with true fails, and the font is
            // reported as MISSING.
            if (Avalonia.Application.Current?.Resources.TryGetResource(resourceKey, ThemeVariant.Dark, out object? resource) == true
                && resource is FontFamily family)
            {
                return new FontOption($"{resourceKey} (bundled)", family, true);
            }
        }
        catch (Exception ex)
        {
            LogService.Instance.Error(LogSource, $"Font resource '{resourceKey}' could not be resolved", ex);
        }

        return new FontOption($"{resourceKey} (MISSING)", null, true);
    }

    /// <summary>
    /// The generated text uses the same colon-separated hex format that TryParseMailboxPayload
    /// accepts.
    /// </summary>
    [RelayCommand]
    private void GenerateNfcMailboxPayload()
    {
        NfcMailboxPayload = GenerateRandomMailboxPayload();
    }

    [RelayCommand]
    private void NfcWriteMailbox()
    {
        StartMailboxWrite(fast: false);
    }

    [RelayCommand]
    private void NfcWriteMailboxFast()
    {
        StartMailboxWrite(fast: true);
    }

    /// <summary>
    /// Validates the payload and NFC availability before touching any session. Any earlier mailbox
    /// handler is then detached, so only one write handler is attached at a time. The parsed bytes
    /// are captured by the handler, so edits to the text box after this point do not change the
    /// pending write. If StartSession fails, StopMailboxSession detaches the handler and closes the
    /// session again.
    /// </summary>
    private void StartMailboxWrite(bool fast)
    {
        if (!TryParseMailboxPayload(NfcMailboxPayload, out byte[] payload, out string error))
        {
            NfcMailboxStatus = $"Invalid payload: {error}";
            return;
        }

        if (!NfcService.Instance.IsNfcAvailable)
        {
            NfcMailboxStatus = "NFC is not available or enabled on this device";
            return;
        }

        StopMailboxSession();
        string mode = fast ? "fast" : "normal";

        // The async lambda becomes an async void event handler; WriteMailboxAsync catches its own
        // failures, so nothing escapes it.
        nfcMailboxHandler = async (_, tag) => await WriteMailboxAsync(tag, payload, fast);

        NfcService.Instance.OnConnection += nfcMailboxHandler;
        NfcService.Instance.NFCScanMessage = "Hold your device near the fixture to write the mailbox";
        if (!NfcService.Instance.StartSession())
        {
            StopMailboxSession();
            NfcMailboxStatus = NfcService.Instance.LastError ?? "NFC is not available or enabled on this device";
            return;
        }

        NfcMailboxStatus = $"Waiting for tag ({mode} mode)...";
    }

    /// <summary>
    /// Times the write and then sends LastCommand to the tag. If LastCommand throws, the catch
    /// reports the whole write as failed. The session is closed and the status is set through the
    /// UI dispatcher, because the connection callback is not assumed to run on the UI thread.
    /// </summary>
    private async Task WriteMailboxAsync(CalraNo.zalleria.INFCService tag, byte[] payload, bool fast)
    {
        string status;
        string mode = fast ? "fast" : "normal";
        var stopwatch = Stopwatch.StartNew();

        try
        {
            byte[] response = fast
                ? await NfcService.Instance.MailboxWriteFast(tag, payload)
                : await NfcService.Instance.MailboxWrite(tag, payload);
            stopwatch.Stop();
            tag.LastCommand();

            // ToHexString produces uppercase hex without separators; an empty response is shown as
            // "(empty)".
            string hex = response.Length == 0 ? "(empty)" : Convert.ToHexString(response);
            status = $"Mailbox write ({mode}) succeeded in {stopwatch.ElapsedMilliseconds} ms. Response: {hex}";
            LogService.Instance.Info(NfcLogSource, status);
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            status = $"Mailbox write ({mode}) failed after {stopwatch.ElapsedMilliseconds} ms: {ex.Message}";
            // No exception object is passed because its message is already part of the status
            // text.
            LogService.Instance.Error(NfcLogSource, status, null);
        }

        Dispatcher.UIThread.Post(() =>
        {
            StopMailboxSession();
            NfcMailboxStatus = status;
        });
    }

    /// <summary>
    /// Does nothing when no mailbox handler is attached, so it can be called repeatedly.
    /// CloseSession runs only for a session this tool opened.
    /// </summary>
    private void StopMailboxSession()
    {
        if (nfcMailboxHandler is not null)
        {
            NfcService.Instance.OnConnection -= nfcMailboxHandler;
            nfcMailboxHandler = null;
            NfcService.Instance.CloseSession();
        }
    }

    private static string GenerateRandomMailboxPayload()
    {
        byte[] bytes = System.Security.Cryptography.RandomNumberGenerator.GetBytes(MailboxPayloadLength);
        return string.Join(":", bytes.Select(b => b.ToString("X2")));
    }

    /// <summary>
    /// Splits on colons, dropping empty parts and trimming whitespace, so "AA::BB" counts as two
    /// bytes. Exactly 32 parts are required, and null or empty text gives 0. Each part may have at
    /// most two hex digits: "F" parses as 15, while "0x1F" fails the length check. For example,
    /// "1:ab: 0F" reports "expected 32 bytes, got 3".
    /// </summary>
    private static bool TryParseMailboxPayload(string? text, out byte[] payload, out string error)
    {
        payload = [];
        string[] parts = (text ?? string.Empty).Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        if (parts.Length != MailboxPayloadLength)
        {
            error = $"expected {MailboxPayloadLength} bytes, got {parts.Length}";
            return false;
        }

        var bytes = new byte[parts.Length];
        for (int i = 0; i < parts.Length; i++)
        {
            if (parts[i].Length > 2 || !byte.TryParse(parts[i], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out bytes[i]))
            {
                error = $"'{parts[i]}' at position {i + 1} is not a hex byte";
                return false;
            }
        }

        payload = bytes;
        error = string.Empty;
        return true;
    }

    [ObservableProperty]
    private string nfcMailboxPayload;

    [ObservableProperty]
    private string nfcMailboxStatus;

    private const string NfcLogSource = "Debug.NFC";
    /// <summary>
    /// Shared by generation and parsing, so a generated payload always has the expected length.
    /// </summary>
    private const int MailboxPayloadLength = 32;

    /// <summary>
    /// Non-null while a mailbox session is waiting for a tag.
    /// </summary>
    private EventHandler<CalraNo.zalleria.INFCService> nfcMailboxHandler;

    /// <summary>
    /// Capped at NfcBenchmarkMaxLogEntries entries by AddNfcBenchmarkLog.
    /// </summary>
    public ObservableCollection<string> NfcBenchmarkLog { get; } = new();

    public int NfcBenchmarkMaximum => NfcBenchmarkMemorySize;

    /// <summary>
    /// For example, 3072 bytes read gives "3072 / 8192 bytes (37.5 %)".
    /// </summary>
    public string NfcBenchmarkProgressText => $"{NfcBenchmarkBytesRead} / {NfcBenchmarkMemorySize} bytes ({NfcBenchmarkBytesRead * 100.0 / NfcBenchmarkMemorySize:0.0} %)";

    /// <summary>
    /// The read loop covers ChunkCount chunks of ChunkSize bytes, so 64 * 128 must equal the
    /// 8192-byte buffer. The last chunk therefore starts at 8064 (0x1F80).
    /// </summary>
    private const int NfcBenchmarkMemorySize = 8192;
    private const int NfcBenchmarkChunkSize = 128;
    private const int NfcBenchmarkChunkCount = 64;
    private const int NfcBenchmarkMaxLogEntries = 1000;
    /// <summary>
    /// Keeps the final "100 %" scan message visible before LastCommand is sent.
    /// </summary>
    private const int NfcBenchmarkFinalMessageDelayMs = 800;

    /// <summary>
    /// The buffer and the per-chunk flags survive between scans, so a later scan reads only the
    /// chunks still missing.
    /// </summary>
    private readonly byte[] nfcBenchmarkBuffer = new byte[NfcBenchmarkMemorySize];
    private readonly bool[] nfcBenchmarkChunkRead = new bool[NfcBenchmarkChunkCount];

    private EventHandler<CalraNo.zalleria.INFCService> nfcBenchmarkHandler;
    private EventHandler<string> nfcBenchmarkLogHandler;
    /// <summary>
    /// Set to 1 while a read runs and swapped atomically, so overlapping connections cannot read at
    /// the same time.
    /// </summary>
    private int nfcBenchmarkReadActive;
    private int nfcBenchmarkScanCount;

    [ObservableProperty]
    private int nfcBenchmarkBytesRead;

    [ObservableProperty]
    private string nfcBenchmarkStatus;

    [ObservableProperty]
    private bool nfcBenchmarkAccumulate;

    /// <summary>
    /// Toggling this re-evaluates both commands, so only one of Start and Stop is enabled at a
    /// time.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(NfcBenchmarkStartCommand))]
    [NotifyCanExecuteChangedFor(nameof(NfcBenchmarkStopCommand))]
    private bool isNfcBenchmarkRunning;

    partial void OnNfcBenchmarkBytesReadChanged(int value) => OnPropertyChanged(nameof(NfcBenchmarkProgressText));

    /// <summary>
    /// First checks availability, then clears the data unless accumulating. In accumulate mode it
    /// refuses to start when the memory is already complete. It then closes a pending mailbox
    /// session and attaches both handlers before starting. If starting fails, both handlers are
    /// detached again and the error is shown.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanStartNfcBenchmark))]
    private void NfcBenchmarkStart()
    {
        if (!NfcService.Instance.IsNfcAvailable)
        {
            NfcBenchmarkStatus = "NFC is not available or enabled on this device";
            AddNfcBenchmarkLog(NfcBenchmarkStatus);
            return;
        }

        if (!NfcBenchmarkAccumulate)
        {
            ResetNfcBenchmarkData();
        }

        if (NfcBenchmarkBytesRead >= NfcBenchmarkMemorySize)
        {
            AddNfcBenchmarkLog("Memory already complete. Reset to start over.");
            return;
        }

        StopMailboxSession();

        // The returned task is not awaited; the read routine catches its own failures and reports
        // them through the dispatcher.
        nfcBenchmarkHandler = (_, tag) => RunNfcBenchmarkReadAsync(tag);
        NfcService.Instance.OnConnection += nfcBenchmarkHandler;
        // Platform log messages may arrive off the UI thread, so they are posted rather than added
        // directly.
        nfcBenchmarkLogHandler = (_, message) => PostNfcBenchmarkLog($"[platform] {message}");
        NfcService.Instance.OnLog += nfcBenchmarkLogHandler;
        NfcService.Instance.NFCScanMessage = "Hold your device near the fixture to read the memory";

        if (!NfcService.Instance.StartSession())
        {
            NfcService.Instance.OnConnection -= nfcBenchmarkHandler;
            nfcBenchmarkHandler = null;
            NfcService.Instance.OnLog -= nfcBenchmarkLogHandler;
            nfcBenchmarkLogHandler = null;
            NfcBenchmarkStatus = NfcService.Instance.LastError ?? "NFC is not available or enabled on this device";
            AddNfcBenchmarkLog(NfcBenchmarkStatus);
            return;
        }

        IsNfcBenchmarkRunning = true;
        NfcBenchmarkStatus = "Waiting for tag...";
        // A fresh run reports 64 missing chunks; an accumulating run reports only the chunks still
        // unread.
        AddNfcBenchmarkLog($"Session started (accumulate: {NfcBenchmarkAccumulate}, missing chunks: {nfcBenchmarkChunkRead.Count(r => !r)})");
    }

    private bool CanStartNfcBenchmark() => !IsNfcBenchmarkRunning;

    [RelayCommand(CanExecute = nameof(IsNfcBenchmarkRunning))]
    private void NfcBenchmarkStop()
    {
        StopNfcBenchmarkSession();
        NfcBenchmarkStatus = "Stopped";
        AddNfcBenchmarkLog("Session stopped by user");
    }

    /// <summary>
    /// Clears the data and log but leaves a running session open, so the next scan starts again
    /// from chunk 0.
    /// </summary>
    [RelayCommand]
    private void NfcBenchmarkReset()
    {
        ResetNfcBenchmarkData();
        NfcBenchmarkLog.Clear();
        NfcBenchmarkStatus = IsNfcBenchmarkRunning ? "Waiting for tag..." : "Idle";
    }

    /// <summary>
    /// Rejects overlapping connections through the active flag, then reads each unflagged chunk in
    /// order. Each chunk's data and flag are stored before moving on. Any exception, including a
    /// short read, ends the scan but keeps the chunks already read. Within one session, a later
    /// scan still skips flagged chunks, because the data is cleared only at start or reset.
    /// </summary>
    private async Task RunNfcBenchmarkReadAsync(CalraNo.zalleria.INFCService tag)
    {
        if (Interlocked.Exchange(ref nfcBenchmarkReadActive, 1) == 1)
        {
            PostNfcBenchmarkLog("Tag connected while a read is still running, ignored");
            return;
        }

        int scanNumber = Interlocked.Increment(ref nfcBenchmarkScanCount);
        var total = Stopwatch.StartNew();
        int bytesThisScan = 0;
        bool complete = false;

        HapticService.Instance.Tick();
        SoundService.Instance.Play(FeedbackSound.Tick);
        NfcService.Instance.NFCScanMessage = $"Reading... {NfcBenchmarkPercent()} %";

        PostNfcBenchmark(() =>
        {
            NfcBenchmarkStatus = $"Scan #{scanNumber}: reading...";
            AddNfcBenchmarkLog($"Scan #{scanNumber}: tag connected");
        });

        try
        {
            for (int chunk = 0; chunk < NfcBenchmarkChunkCount; chunk++)
            {
                if (nfcBenchmarkChunkRead[chunk])
                {
                    continue;
                }

                // The highest address is 63 * 128 = 8064, which fits in a ushort.
                var address = (ushort)(chunk * NfcBenchmarkChunkSize);
                var chunkWatch = Stopwatch.StartNew();
                byte[] data = await NfcService.Instance.Read(address, NfcBenchmarkChunkSize);
                chunkWatch.Stop();

                // A short or long reply counts as a failure, so the buffer never holds a partial
                // chunk.
                if (data.Length != NfcBenchmarkChunkSize)
                {
                    throw new InvalidOperationException($"unexpected length {data.Length} at 0x{address:X4}");
                }

                Buffer.BlockCopy(data, 0, nfcBenchmarkBuffer, address, data.Length);
                nfcBenchmarkChunkRead[chunk] = true;
                bytesThisScan += data.Length;

                // Counts every flagged chunk, including those from earlier scans, so the progress
                // bar shows the accumulated total. bytesThisScan counts only this scan.
                int collected = nfcBenchmarkChunkRead.Count(r => r) * NfcBenchmarkChunkSize;
                long elapsed = chunkWatch.ElapsedMilliseconds;
                NfcService.Instance.NFCScanMessage = $"Reading... {NfcBenchmarkPercent()} %";

                // address, collected and elapsed are declared inside the loop, so each posted
                // closure keeps its own values.
                PostNfcBenchmark(() =>
                {
                    NfcBenchmarkBytesRead = collected;
                    AddNfcBenchmarkLog($"0x{address:X4}: {NfcBenchmarkChunkSize} bytes in {elapsed} ms");
                });
            }

            complete = true;
        }
        catch (Exception ex)
        {
            HapticService.Instance.Error();
            SoundService.Instance.Play(FeedbackSound.Error);
            NfcService.Instance.NFCScanMessage = $"Reading... {NfcBenchmarkPercent()} %\nHold still";

            PostNfcBenchmarkLog($"Scan #{scanNumber}: read aborted: {ex.Message}");
            LogService.Instance.Warning(NfcLogSource, $"Benchmark scan #{scanNumber} aborted: {ex.Message}");
        }
        finally
        {
            total.Stop();
            // Cleared in finally so a later connection can read even after this scan failed.
            Interlocked.Exchange(ref nfcBenchmarkReadActive, 0);
        }

        // Elapsed time is clamped to 1 ms to avoid dividing by zero. For example, 8192 bytes in
        // 2.0 s gives 4.00 KB/s.
        double seconds = Math.Max(total.Elapsed.TotalSeconds, 0.001);
        string summary = $"Scan #{scanNumber}: {bytesThisScan} bytes in {total.ElapsedMilliseconds} ms ({bytesThisScan / seconds / 1024d:0.00} KB/s)";
        LogService.Instance.Info(NfcLogSource, summary);

        // Only a complete read plays success feedback, waits, and sends LastCommand; a LastCommand
        // failure is logged as a warning only.
        if (complete)
        {
            HapticService.Instance.Success();
            SoundService.Instance.Play(FeedbackSound.Success);
            NfcService.Instance.NFCScanMessage = "Reading... 100 %";
            await Task.Delay(NfcBenchmarkFinalMessageDelayMs);

            try
            {
                tag.LastCommand();
            }
            catch (Exception ex)
            {
                LogService.Instance.Warning(NfcLogSource, $"LastCommand failed: {ex.Message}");
            }
        }

        // A complete read closes the session. An interrupted one leaves it open for the next tag,
        // and the status tells the user to present it again in accumulate mode.
        PostNfcBenchmark(() =>
        {
            AddNfcBenchmarkLog(summary);

            if (complete)
            {
                StopNfcBenchmarkSession();
                NfcBenchmarkStatus = $"Complete after {scanNumber} scan(s)";
                AddNfcBenchmarkLog($"All {NfcBenchmarkMemorySize} bytes collected");
                return;
            }

            NfcBenchmarkStatus = NfcBenchmarkAccumulate
                ? $"Scan #{scanNumber} interrupted, hold the device near the tag again to continue"
                : $"Scan #{scanNumber} interrupted";
        });
    }

    /// <summary>
    /// Detaches both handlers. CloseSession runs only if a connection handler was attached, and the
    /// running flag is always cleared.
    /// </summary>
    private void StopNfcBenchmarkSession()
    {
        if (nfcBenchmarkHandler is not null)
        {
            NfcService.Instance.OnConnection -= nfcBenchmarkHandler;
            nfcBenchmarkHandler = null;
            NfcService.Instance.CloseSession();
        }

        if (nfcBenchmarkLogHandler is not null)
        {
            NfcService.Instance.OnLog -= nfcBenchmarkLogHandler;
            nfcBenchmarkLogHandler = null;
        }

        IsNfcBenchmarkRunning = false;
    }

    private void ResetNfcBenchmarkData()
    {
        Array.Clear(nfcBenchmarkBuffer);
        Array.Clear(nfcBenchmarkChunkRead);
        nfcBenchmarkScanCount = 0;
        NfcBenchmarkBytesRead = 0;
    }

    /// <summary>
    /// Integer division rounds down: 25 read chunks give 2500 / 64 = 39 %.
    /// </summary>
    private int NfcBenchmarkPercent() => nfcBenchmarkChunkRead.Count(r => r) * 100 / NfcBenchmarkChunkCount;

    /// <summary>
    /// Plays the sound first, then records in the benchmark log whether a sound service was
    /// available to play it.
    /// </summary>
    [RelayCommand]
    private void TestSound(FeedbackSound sound)
    {
        SoundService.Instance.Play(sound);
        AddNfcBenchmarkLog(SoundService.Instance.IsAvailable
            ? $"Sound test: {sound} triggered"
            : $"Sound test: {sound} ignored, no sound service registered");
    }

    [RelayCommand]
    private void TestHapticTick() => TestHaptic("Tick", HapticService.Instance.Tick);

    [RelayCommand]
    private void TestHapticSuccess() => TestHaptic("Success", HapticService.Instance.Success);

    [RelayCommand]
    private void TestHapticError() => TestHaptic("Error", HapticService.Instance.Error);

    /// <summary>
    /// Runs the haptic action, then logs whether a haptic service was available.
    /// </summary>
    private void TestHaptic(string name, Action action)
    {
        action();
        AddNfcBenchmarkLog(HapticService.Instance.IsAvailable
            ? $"Haptic test: {name} triggered"
            : $"Haptic test: {name} ignored, no haptic service registered");
    }

    private void PostNfcBenchmarkLog(string message) => PostNfcBenchmark(() => AddNfcBenchmarkLog(message));

    /// <summary>
    /// Background callbacks use this to reach bound properties and the log collection on the UI
    /// thread.
    /// </summary>
    private static void PostNfcBenchmark(Action action) => Dispatcher.UIThread.Post(action);

    /// <summary>
    /// Must run on the UI thread because it changes a bound collection; off-thread callers go
    /// through PostNfcBenchmarkLog. Each entry is stamped with local time to the millisecond,
    /// mirrored to the log service, and the oldest entries are removed beyond 1000.
    /// </summary>
    private void AddNfcBenchmarkLog(string message)
    {
        NfcBenchmarkLog.Add($"{DateTime.Now:HH:mm:ss.fff} {message}");
        LogService.Instance.Info(NfcLogSource, $"Benchmark: {message}");

        while (NfcBenchmarkLog.Count > NfcBenchmarkMaxLogEntries)
        {
            NfcBenchmarkLog.RemoveAt(0);
        }
    }
}
