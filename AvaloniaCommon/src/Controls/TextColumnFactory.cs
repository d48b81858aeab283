/*
 * Builds TreeDataGrid template columns whose cells are centered TextBlocks showing one named
 * property of a CObject in upper case. Each cell subscribes to that property's Changed stream on
 * the main-thread scheduler. It drops the subscription when the TextBlock leaves the visual tree
 * and subscribes again when the block returns.
 */
using System;
using System.Reactive.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Models.TreeDataGrid;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Core;
using ReactiveUI;
namespace AvaloniaCommon.Controls;

public class TextColumnFactory : IColumnFactory<CObject>
{
    public TemplateColumn<CObject> CreateColumn(
        string propertyName,
        string displayName,
        GridLength? width = null,
        TemplateColumnOptions<CObject> options = null)
    {
        return new TemplateColumn<CObject>(
            displayName,
            new FuncDataTemplate<CObject>((o, _) =>
            {
                var tb = new TextBlock
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };

                // A null row leaves property null, so Connect subscribes nothing and the cell
                // stays empty.
                var property = ((PropertyBag)o)?.GetProperty(propertyName);
                IDisposable subscription = null;
                void Connect() => subscription = property?.Changed.ObserveOn(RxApp.MainThreadScheduler).Subscribe(p => tb.Text = p.ToString()?.ToUpper());
                Connect();
                tb.AttachedToVisualTree += (_, _) =>
                {
                    // The null check stops a second subscription when the block is attached right
                    // after the first Connect.
                    if (subscription == null)
                        Connect();
                };
                tb.DetachedFromVisualTree += (_, _) =>
                {
                    subscription?.Dispose();
                    subscription = null;
                };
                return tb;
            }),
            cellEditingTemplate: null,
            width: width,
            options: options
        );
    }
}
