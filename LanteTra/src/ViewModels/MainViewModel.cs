using System.Collections.Generic;
using System.Collections.ObjectModel;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using LanteTra.Services;
using LanteTra.UI.Pages;
using CommunityToolkit.Mvvm.Input;

namespace LanteTra.ViewModels;

public abstract class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Collects all pages of the app
    /// </summary>
    public ObservableCollection<PageViewModelBase> PageViewModels { get; }

    /// <summary>
    /// Collects all pages of the app to be displayed in the menu
    /// </summary>
    public ReadOnlyObservableCollection<PageViewModelBase> MenuPages { get; }

    /// <summary>
    /// Ordinal comparison makes nav keys case-sensitive, so "home" does not resolve the Home page.
    /// </summary>
    private readonly Dictionary<string, PageViewModelBase> pageLookup = new(System.StringComparer.Ordinal);
    private readonly ObservableCollection<PageViewModelBase> menuPages = [];
    private PageViewModelBase? currentPage;

    /// <summary>
    /// Gets or sets the current page presented by the app
    /// </summary>
    public PageViewModelBase? CurrentPage
    {
        get => currentPage;
        set
        {
            // The previous page is captured before SetProperty overwrites the field, so it can
            // still be notified and released afterward.
            var previousPage = currentPage;
            if (SetProperty(ref currentPage, value))
            {
                // Notify pages about lifetime changes through one shared navigation path.
                previousPage?.OnNavigatedFrom();
                // Release uses the same owner key as Acquire. Changing GetKeepAwakeOwner while a
                // page is active would leave its acquisition unreleased.
                if (previousPage?.KeepScreenOn == true)
                {
                    KeepAwakeService.Instance.Release(GetKeepAwakeOwner(previousPage));
                }

                currentPage?.OnNavigatedTo();
                if (currentPage?.KeepScreenOn == true)
                {
                    KeepAwakeService.Instance.Acquire(GetKeepAwakeOwner(currentPage));
                }

                OnPropertyChanged(nameof(IsHomePage));
                // The IPTester entry stays visible while its page is current, even after the
                // device disconnects, so leaving that page must re-evaluate it.
                OnPropertyChanged(nameof(HasIpTesterPage));
            }
        }
    }

    /// <summary>
    /// Gets the command that navigates to a specific page.
    /// </summary>
    public IRelayCommand<PageViewModelBase?> NavigateToPageCommand { get; }

    /// <summary>
    /// Gets the command that exits the application.
    /// </summary>
    public IRelayCommand ExitCommand { get; }

    /// <summary>
    /// Falls back to the type name when NavKey is empty, so every page still yields a non-empty
    /// owner key.
    /// </summary>
    private static string GetKeepAwakeOwner(PageViewModelBase page)
        => string.IsNullOrEmpty(page.NavKey)
            ? page.GetType().Name
            : page.NavKey;

    /// <summary>
    /// Gets the command that navigates to the Home page.
    /// </summary>
    public IRelayCommand NavigateHomeCommand { get; }

    /// <summary>
    /// Gets whether the current page is the Home page.
    /// </summary>
    public bool IsHomePage => CurrentPage is not null && CurrentPage == HomePage;

    /// <summary>
    /// Gets the Home page.
    /// </summary>
    public PageViewModelBase? HomePage => GetPage("Home");

    /// <summary>
    /// Gets the Devices page.
    /// </summary>
    public PageViewModelBase? DevicesPage => GetPage("Devices");

    /// <summary>
    /// Gets the Settings page.
    /// </summary>
    public PageViewModelBase? SettingsPage => GetPage("Settings");

    /// <summary>
    /// Gets the About page.
    /// </summary>
    public PageViewModelBase? AboutPage => GetPage("About");

    /// <summary>
    /// Gets the Log page.
    /// </summary>
    public PageViewModelBase? LogPage => GetPage("Log");

    /// <summary>
    /// Gets the Debug page.
    /// </summary>
    public PageViewModelBase? DebugPage => GetPage("Debug");

    /// <summary>
    /// The IPTester page. May be <see langword="null"/> when the app does not provide one.
    /// </summary>
    public PageViewModelBase? IpTesterPage => GetPage("IPTester");

    /// <summary>
    /// Gets whether an IPTester device is currently connected or, when the device was disconnected,
    /// the info screen of the IPTester page is still shown.
    /// </summary>
    public bool HasIpTesterPage => IpTesterPage is not null &&
        (IpTesterService.Instance.IsConnected || CurrentPage == IpTesterPage);

    /// <summary>
    /// Gets whether a log page is available.
    /// </summary>
    public bool HasLogPage => false;

    /// <summary>
    /// Gets whether a debug page is available.
    /// </summary>
    public bool HasDebugPage => false;

    /// <summary>
    /// Gets the shared overlay (modal dialogs and notifications).
    /// </summary>
    public OverlayService Overlay => OverlayService.Instance;

    /// <summary>
    /// Initializes the shared page collections and navigation commands.
    /// </summary>
    public MainViewModel()
    {
        PageViewModels = [];
        MenuPages = new ReadOnlyObservableCollection<PageViewModelBase>(menuPages);

        NavigateToPageCommand = new RelayCommand<PageViewModelBase?>(NavigateToPage);
        ExitCommand = new RelayCommand(ExitApplication);

        NavigateHomeCommand = new RelayCommand(() => TryNavigateToPage("Home"));

        // Keep named page navigation centralized so “go to page by name” works everywhere.
        NavigationService.Shared.NavigationRequested += OnNavigationRequested;

        // Update the IPTester page visibility whenever the device connection changes.
        IpTesterService.Instance.ConnectionChanged += OnIpTesterConnectionChanged;
    }

    private void OnIpTesterConnectionChanged(object? sender, IpTesterConnectionEventArgs e)
    {
        // ConnectionChanged may be raised off the UI thread, so the binding notification is
        // marshalled onto the dispatcher.
        Dispatcher.UIThread.Post(() => OnPropertyChanged(nameof(HasIpTesterPage)));
    }

    /// <summary>
    /// Registers a page in the app’s page collections and optionally exposes it to the menu.
    /// </summary>
    /// <param name="page">The page to register.</param>
    /// <param name="includeInMenu">
    /// <see langword="true"/> if the page should appear in the menu; otherwise <see langword="false"/>.
    /// </param>
    protected void RegisterPage(PageViewModelBase page, bool includeInMenu = true)
    {
        PageViewModels.Add(page);
        // The indexer overwrites on a duplicate key: a later page with the same NavKey replaces
        // the earlier one for lookup, while both stay in PageViewModels and in the menu.
        pageLookup[page.NavKey] = page;
        if (includeInMenu)
        {
            menuPages.Add(page);
        }

        // The first registered page becomes the initial route.
        CurrentPage ??= page;
    }

    /// <summary>
    /// Tries to navigate to a page with the given nav key.
    /// </summary>
    /// <param name="navKey">The nav key of the page.</param>
    /// <returns>
    /// <see langword="true"/> if the page was found and navigated to; otherwise <see langword="false"/>.
    /// </returns>
    public bool TryNavigateToPage(string navKey)
    {
        if (string.IsNullOrWhiteSpace(navKey) || !pageLookup.TryGetValue(navKey, out var page))
        {
            return false;
        }

        CurrentPage = page;
        return true;
    }

    /// <summary>
    /// Navigates to the given page if it is registered.
    /// </summary>
    /// <param name="page">The target page.</param>
    private void NavigateToPage(PageViewModelBase? page)
    {
        // Only registered pages are accepted, so an unknown page never becomes current and never
        // acquires keep-awake.
        if (page is not null && PageViewModels.Contains(page))
        {
            CurrentPage = page;
        }
    }

    /// <summary>
    /// Handles navigation requests from outside pages, cards, or services.
    /// </summary>
    /// <param name="sender">The event source.</param>
    /// <param name="navKey">The nav key of the page to open.</param>
    private void OnNavigationRequested(object? sender, string navKey)
    {
        TryNavigateToPage(navKey);
    }

    /// <summary>
    /// Returns the registered page for the given nav key.
    /// </summary>
    /// <param name="navKey">The nav key to resolve.</param>
    /// <returns>The matching page or <see langword="null"/> if no page is registered.</returns>
    private PageViewModelBase? GetPage(string navKey)
    {
        return pageLookup.TryGetValue(navKey, out var page) ? page : null;
    }

    /// <summary>
    /// Exits the application if the desktop lifetime is available.
    /// </summary>
    private static void ExitApplication()
    {
        if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.Shutdown();
        }
    }
}
