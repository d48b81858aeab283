/*
 * Picks an icon for a model object bound in the UI. Cable strands and mixed or untyped groups get
 * fixed icons, and a uniform group borrows the image of its first item. A device gets the product
 * asset whose file name carries its RDM device type id, or the default spotlight icon if none
 * matches. Results sit in a static dictionary shared by every converter instance, so later lookups
 * of the same object reuse the stored image. Non-CObject values convert to null.
 */
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Platform;
using AvaloniaCommon.Misc;
using Core;
using DeviceModel.Model;
using RDM;
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace AvaloniaCommon.Converters;

public class CObjectToImageConverter : IValueConverter
{
    /// <summary>
    /// Captures two groups of four uppercase letters or digits, led by an underscore and joined by
    /// a hyphen; e.g. "_AB12-0F3C" gives ("AB12", "0F3C").
    /// </summary>
    private static readonly Regex AHDeviceNamePattern = new(@"_([A-Z0-9]{4})-([A-Z0-9]{4})", RegexOptions.Compiled);

    private Uri CableStrandIconUrl = new Uri("avares://LanteTra/Assets/Gfx/ProductImage_NodePort_white.svg");
    private Uri DiverseIconUrl = new Uri("avares://LanteTra/Assets/Gfx/ProductImage_Diverse.svg");
    private Uri VelvoVanDeviceIconUrl = new Uri("avares://LanteTra/Assets/Products/");
    private Uri DefaultDeviceIconUrl = new Uri("avares://LanteTra/Assets/Gfx/ProductImage_SpotLight.svg");

    private static readonly ConcurrentDictionary<CObject, IImage?> ImageCache = new();

    protected IImage? GetDeviceImage(Device d)
    {
        var productAssets = AssetLoader.GetAssets(VelvoVanDeviceIconUrl, null);
        var rdmUid = (RdmUid)d["RdmUid"];
        var devIdString = rdmUid.DeviceTypeId.ToString("X4");
        // The asset's second id must equal the device type id as four uppercase hex digits, e.g.
        // 0x1A becomes "001A"; the first matching asset is taken.
        var iconUri = productAssets.FirstOrDefault(a => ExtractIds(a.AbsolutePath).Item2 == devIdString);
        if (iconUri == null)
        {
            iconUri = this.DefaultDeviceIconUrl;
        }

        return ImageHelper.LoadFromResource(iconUri);
    }

    protected IImage? GetImageForObject(CObject c)
        => ImageCache.GetOrAdd(c, ResolveImage);

    private IImage? ResolveImage(CObject c) => c switch
    {
        CableStrand => ImageHelper.LoadFromResource(CableStrandIconUrl),
        CGroupProxy g when g.Type == null || g.HeterogenousModels => ImageHelper.LoadFromResource(DiverseIconUrl),
        CGroupProxy g => GetImageForObject(g.Items.Items.First()),
        Device d => GetDeviceImage(d),
        _ => null
    };

    protected static (string, string) ExtractIds(string filename)
    {
        var m = AHDeviceNamePattern.Match(filename);

        if (m.Success)
        {
            return (m.Groups[1].Value, m.Groups[2].Value);
        }

        return (string.Empty, string.Empty);
    }

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not CObject cobject)
        {
            return null;
        }

        return this.GetImageForObject(cobject);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
