/*
 * Two modes for the license agreement window: one to accept the terms and one only to read them.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;

namespace LanteTra.Dialogs;

public enum EULAWindowMode
{
    Agreement,
    ViewOnly
}
