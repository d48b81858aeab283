/*
 * Hosts the app in a window that switches between a desktop and a mobile main view and handles
 * edge resizing itself. It restores size, position and maximized state from the settings service
 * and saves them on close. Both views are built once in the constructor, over view models that
 * share one devices page. On open and on every size change, UpdateMainView picks a layout and
 * carries the current page's navigation key across. Pointer handlers map the pointer to a border
 * zone to set the cursor and start a resize drag, only while the window is in the normal state.
 */
using System;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using LanteTra.Services;
using LanteTra.ViewModels;
using LanteTra.Views;

namespace LanteTra.UI
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Width in DIPs of the grip band along each edge; in an 800-wide window, X ≤ 8 is West and
        /// X ≥ 792 is East.
        /// </summary>
        private const double ResizeBorderThickness = 8.0;

        private readonly MainView_Desktop desktopView;
        private readonly MainView_Mobile mobileView;
        private readonly DevicesViewModel devicesViewModel;
        private readonly MainViewModelDesktop desktopViewModel;
        private readonly MainViewModelMobile mobileViewModel;
        /// <summary>
        /// Null until the first UpdateMainView, so that first call always sets the host content;
        /// true means the mobile view is showing.
        /// </summary>
        private bool? isMobileViewActive;
        /// <summary>
        /// Set when a saved position was applied. OnWindowOpened clears it if that position is on
        /// no screen, and a cleared flag enables the Windows size clamp.
        /// </summary>
        private bool layoutRestored;

        public MainWindow()
        {
            InitializeComponent();

            // Both layouts share one devices page, so discovery state survives a layout switch.
            devicesViewModel = new DevicesViewModel();
            desktopViewModel = new MainViewModelDesktop(devicesViewModel);
            mobileViewModel = new MainViewModelMobile(devicesViewModel);
            desktopView = new MainView_Desktop { DataContext = desktopViewModel };
            mobileView = new MainView_Mobile { DataContext = mobileViewModel };

            RestoreWindowLayout();

            Opened += OnWindowOpened;
            SizeChanged += OnWindowSizeChanged;
            PointerPressed += OnWindowPointerPressed;
            PointerMoved += OnWindowPointerMoved;
            PointerExited += OnWindowPointerExited;
            Closing += OnWindowClosing;
        }

        private void RestoreWindowLayout()
        {
            var s = Services.SettingsService.Instance.Settings;
            // Size is applied only when both values exist and are positive, so a missing or zero
            // saved size keeps the default.
            if (s.WindowWidth is double w && s.WindowHeight is double h && w > 0 && h > 0)
            {
                Width = w;
                Height = h;
            }

            if (s.WindowPositionX is int px && s.WindowPositionY is int py)
            {
                // Manual placement lets the saved Position stand instead of any configured startup
                // location.
                WindowStartupLocation = WindowStartupLocation.Manual;
                Position = new PixelPoint(px, py);
                layoutRestored = true;
            }

            if (s.WindowMaximized)
                WindowState = WindowState.Maximized;
        }

        private void OnWindowOpened(object? sender, EventArgs e)
        {
            // A saved position that lands on no current screen moves the window to the top-left of
            // the primary working area and counts as not restored.
            if (layoutRestored && Screens.ScreenFromWindow(this) == null)
            {
                layoutRestored = false;
                var primary = Screens.Primary;
                if (primary != null)
                    Position = primary.WorkingArea.TopLeft;
            }

            if (!layoutRestored && OperatingSystem.IsWindows())
            {
                var screen = Screens.ScreenFromVisual(this);
                if (screen != null)
                {
                    var scaling = RenderScaling;
                    var work = screen.WorkingArea;
                    var position = Position;
                    var margin = 50;
                    // WorkingArea and Position are in physical pixels while Width and Height are
                    // DIPs, hence the division by RenderScaling. With work.Right 1920, X 100 and
                    // scaling 1.5, the maximum is about 1213 DIPs, and a wider window is cut to
                    // about 1163.
                    var availableWidthPx = work.Right - position.X;
                    var availableHeightPx = work.Bottom - position.Y;
                    var maxWidthDip = availableWidthPx / scaling;
                    var maxHeightDip = availableHeightPx / scaling;

                    if (Width > maxWidthDip)
                        Width = Math.Max(0, maxWidthDip - margin);

                    if (Height > maxHeightDip)
                        Height = Math.Max(0, maxHeightDip - margin);
                }
            }

            // With no size passed, the layout choice uses the current Bounds.
            UpdateMainView();
        }

        private void OnWindowSizeChanged(object? sender, SizeChangedEventArgs e)
        {
            UpdateMainView(e.NewSize);
        }

        private void OnWindowPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Only the left button starts a resize; other buttons pass through unhandled.
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed == false)
                return;

            // Maximized, minimized or full-screen windows are not edge-resizable.
            if (WindowState != WindowState.Normal)
                return;

            var edge = GetResizeEdge(e.GetPosition(this));
            if (edge == null)
                return;

            BeginResizeDrag(edge.Value, e);
            // Marking the press handled keeps controls underneath from also reacting to it.
            e.Handled = true;
        }

        private void OnWindowPointerMoved(object? sender, PointerEventArgs e)
        {
            if (WindowState != WindowState.Normal)
            {
                Cursor = new Cursor(StandardCursorType.Arrow);
                return;
            }

            var edge = GetResizeEdge(e.GetPosition(this));
            Cursor = GetCursor(edge);
        }

        private void OnWindowPointerExited(object? sender, PointerEventArgs e)
        {
            Cursor = new Cursor(StandardCursorType.Arrow);
        }

        private void UpdateMainView(Avalonia.Size? size = null)
        {
            // Mobile layout needs both the preview setting and a mobile ratio, taken from the new
            // size or, if none was passed, from Bounds. FormFactorService is updated on every
            // call, even when the layout stays the same.
            var shouldUseMobile = (FormFactorService.IsDesktopMobilePreviewEnabled && FormFactorService.IsMobileRatio(size ?? Bounds.Size));
            FormFactorService.Update(shouldUseMobile);

            if (isMobileViewActive == shouldUseMobile)
                return;

            // On the first call, isMobileViewActive is null, so the desktop view model is treated
            // as the old one.
            MainViewModel oldViewModel = isMobileViewActive == true ? mobileViewModel : desktopViewModel;
            MainViewModel newViewModel = shouldUseMobile ? mobileViewModel : desktopViewModel;

            // Carrying the NavKey across keeps the same page after a switch; the result of
            // TryNavigateToPage is ignored.
            var current = oldViewModel.CurrentPage;
            if (current is not null)
            {
                var key = current.NavKey;
                newViewModel.TryNavigateToPage(key);
            }

            MainViewHost.Content = !shouldUseMobile ? desktopView : mobileView;
            isMobileViewActive = shouldUseMobile;
        }

        private void OnWindowClosing(object? sender, WindowClosingEventArgs e)
        {
            var s = Services.SettingsService.Instance.Settings;
            s.WindowMaximized = WindowState == WindowState.Maximized;

            // Position and size are saved only from the normal state, so maximized or minimized
            // bounds never replace the last normal ones; the maximized flag is saved every time.
            if (WindowState == WindowState.Normal)
            {
                s.WindowPositionX = Position.X;
                s.WindowPositionY = Position.Y;
                s.WindowWidth = Bounds.Width;
                s.WindowHeight = Bounds.Height;
            }

            Services.SettingsService.Instance.Save();
        }

        private WindowEdge? GetResizeEdge(Avalonia.Point position)
        {
            // In a window narrower than twice the band, both sides of an axis can be true; the
            // checks below then prefer West and North.
            var isLeft = position.X <= ResizeBorderThickness;
            var isRight = position.X >= Bounds.Width - ResizeBorderThickness;
            var isTop = position.Y <= ResizeBorderThickness;
            var isBottom = position.Y >= Bounds.Height - ResizeBorderThickness;

            // Corners are tested first, so a point inside two bands yields a diagonal edge.
            if (isLeft && isTop) return WindowEdge.NorthWest;
            if (isRight && isTop) return WindowEdge.NorthEast;
            if (isLeft && isBottom) return WindowEdge.SouthWest;
            if (isRight && isBottom) return WindowEdge.SouthEast;
            if (isLeft) return WindowEdge.West;
            if (isRight) return WindowEdge.East;
            if (isTop) return WindowEdge.North;
            if (isBottom) return WindowEdge.South;

            return null;
        }

        private static Cursor GetCursor(WindowEdge? edge)
        {
            // Opposite corners share one diagonal cursor, and null falls through to the arrow.
            var type = edge switch
            {
                WindowEdge.North or WindowEdge.South => StandardCursorType.SizeNorthSouth,
                WindowEdge.East or WindowEdge.West => StandardCursorType.SizeWestEast,
                WindowEdge.NorthWest or WindowEdge.SouthEast => StandardCursorType.TopLeftCorner,
                WindowEdge.NorthEast or WindowEdge.SouthWest => StandardCursorType.TopRightCorner,
                _ => StandardCursorType.Arrow
            };

            return new Cursor(type);
        }
    }
}
