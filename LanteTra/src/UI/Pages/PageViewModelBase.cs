using System;
using System.Collections.ObjectModel;
using Avalonia.Media;
using LanteTra.Services;
using LanteTra.UI.Common.Toolbar;
using LanteTra.ViewModels;
using CommunityToolkit.Mvvm.Input;

namespace LanteTra.UI.Pages;

public abstract class PageViewModelBase : ViewModelBase
{
    public const string BackIconPath = "/Assets/Gfx/Icon_Arrow_Left.svg";
    public const string RdmThemeColorHex = "#0096FF";
    public const string NfcThemeColorHex = "#997DFF";
    /// <summary>
    /// Brushes are shared statically by all pages, so they are created once from the hex constants.
    /// </summary>
    private static readonly SolidColorBrush NfcThemeBrush = new(Color.Parse(NfcThemeColorHex));
    private static readonly SolidColorBrush RdmThemeBrush = new(Color.Parse(RdmThemeColorHex));

    private string title = string.Empty;
    public string Title
    {
        get => title;
        set => SetProperty(ref title, value);
    }

    private string navKey = string.Empty;
    public string NavKey
    {
        get => navKey;
        set => SetProperty(ref navKey, value);
    }

    /// <summary>Override to display something other than Title.</summary>
    public virtual string DisplayTitle => Title;

    /// <summary>True for the NFC pages; drives the purple theme.</summary>
    public virtual bool IsNfcPage => false;

    /// <summary>Blue for RDM pages, purple for NFC pages (driven by <see cref="IsNfcPage"/>).</summary>
    public IBrush ThemeBrush => IsNfcPage ? NfcThemeBrush : RdmThemeBrush;

    /// <summary>Color used for the page headline; defaults to <see cref="ThemeBrush"/>.</summary>
    public virtual IBrush TitleBrush => ThemeBrush;

    /// <summary>Footer action that returns to the home screen.</summary>
    protected void AddBackToHomeItem()
    {
        // Each call adds another Back item, so it should be called once per page.
        FooterToolBarItems.Add(new ToolbarItemViewModel(
            "Back",
            BackIconPath,
            new RelayCommand(() => NavigationService.Shared.RequestNavigation("Home"))));
    }

    /// <summary>
    /// Computed from DisplayTitle without change notification; bindings will not see Title changes
    /// unless the subclass raises this name.
    /// </summary>
    public string DisplayTitleUpper => DisplayTitle.ToUpperInvariant();

    /// <summary>Hint hosts that the page wants the screen to stay awake while it is active.</summary>
    public virtual bool KeepScreenOn => false;

    /// <summary>Symmetric inset around the page body content. Override on a per page basis to override that, e.g. <c>new Thickness(24)</c> for a wider inset or <c>new Thickness(0)</c> for full bleed; Bottom is of course also possible.</summary>
    public virtual Avalonia.Thickness ContentMargin => new(12);

    public virtual void OnNavigatedTo()
    {
        // Default no-op - subclasses can override.
    }

    public virtual void OnNavigatedFrom()
    {
        // Default no-op - subclasses can override.
    }

    /// <summary>
    /// The collections are get-only, so pages fill them in place and hosts keep a single binding.
    /// </summary>
    public ObservableCollection<ToolbarItemViewModel> FooterToolBarItems { get; } = [];
    public ObservableCollection<ToolbarItemViewModel> HeaderToolBarItems { get; } = [];
}
