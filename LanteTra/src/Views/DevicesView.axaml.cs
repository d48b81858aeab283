/*
 * Scrolls the view's scroll viewer vertically by dragging the pointer or turning the wheel. A
 * press turns tracking on and records the pointer position in content-canvas coordinates; each
 * move then shifts the vertical offset by how far the pointer moved since the last event. A
 * release or lost capture turns tracking off.
 */
using System.Buffers.Binary;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using LanteTra.Services;
using LanteTra.UserControls;
using LanteTra.UserControls.Popup;
using LanteTra.ViewModels;
using DialogHostAvalonia;

namespace LanteTra.Views;

public partial class DevicesView : ViewBase<DevicesViewModel>
{
    private void OnPointerMoved(object? sender, PointerEventArgs e)
    {
        if (_touchActive == false)
            return;

        // If the points cannot be translated, the position falls back to (0,0).
        Point currentPosition = _rootPanel.TranslatePoint(e.GetPosition(this), _contentCanvas) ?? default;
        if (_lastPosition != null)
        {
            // Offset moves against the pointer, so content follows it: last Y 100, current 130,
            // delta 30, offset 200 becomes 170.
            double delta = (currentPosition.Y - _lastPosition.Value.Y);
            if (delta > 0)
            {
                double value = _scrollViewer.Offset.Y - delta;
                _scrollViewer.Offset = new Vector(0, value);
            }
            else
            {
                double value = _scrollViewer.Offset.Y - delta;
                _scrollViewer.Offset = new Vector(0, value);
            }
        }
        _lastPosition = currentPosition;
    }

    private void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        Point currentPosition = _rootPanel.TranslatePoint(e.GetPosition(this), _contentCanvas) ?? default;

        _lastPosition = currentPosition;
        _touchActive = false;
    }

    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        _touchActive = true;
        // This flag is cleared on every new press.
        _handleNodeDetailsOnTapCompleted = false;
        Point currentPosition = _rootPanel.TranslatePoint(e.GetPosition(this), _contentCanvas) ?? default;

        _lastPosition = currentPosition;
    }

    private void OnPointerWheelChanged(object? sender, PointerWheelEventArgs e)
    {
        // Each wheel unit moves 16 pixels; Delta.Y 1 at offset 200 gives 184.
        double value = _scrollViewer.Offset.Y - 16 * e.Delta.Y;
        _scrollViewer.Offset = new Vector(0, value);
    }

    private void OnPointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        _touchActive = false;
    }
}
