/*
 * Opens inspector controls in headless windows on the UI thread of the test session and checks
 * what they show afterwards. Dispatcher.UIThread.RunJobs runs the pending layout and binding work
 * before each check.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using AvaloniaCommon.Controls;
using Core;
using Xunit;

namespace AvaloniaCommon.Tests;

/// <summary>The inspector controls as a property grid and a firmware version inspector show them.</summary>
public sealed class InspectorControlTests
{
    [Fact]
    public async Task Property_bag_in_a_grid_without_an_inspector_shows_its_properties()
    {
        // Dispatch hands the visibility back as its result, so the assertion runs outside the UI
        // dispatch.
        bool shown = await TestApp.Session.Dispatch(async () =>
        {
            await TestApp.StartModules();
            var settings = new PropertyBag();
            settings.AddProperty("Label", "Zenit");
            var grid = new ManualPropertyGrid();
            // The inner bag is added as a property typed IPropertyBag, which the grid shows as one
            // collapsible panel.
            grid.AddProperty(new PropertyBag().AddProperty<IPropertyBag>("Settings", settings));

            new Window { Content = grid }.Show();
            Dispatcher.UIThread.RunJobs();
            // Single fails the test unless exactly one panel was made.
            return grid.Children.OfType<CollapsiblePanel>().Single().IsVisible;
        }, CancellationToken.None);

        Assert.True(shown);
    }

    [Fact]
    public void Update_indicator_moved_to_another_place_still_follows_its_state() => TestApp.Session.Dispatch(() =>
    {
        var indicator = new UpdateIndicator();
        var window = new Window { Content = indicator };
        window.Show();
        indicator.IndicatorState = IndicatorEnum.UPDATE_AVAILABLE;
        Dispatcher.UIThread.RunJobs();

        // Detached and attached again, as a tab switch does.
        window.Content = null;
        window.Content = indicator;
        indicator.IndicatorState = IndicatorEnum.ERROR;
        Dispatcher.UIThread.RunJobs();

        // The carousel index is expected to equal the enum value of the last state set, so the
        // indicator still follows its state after being re-attached.
        Assert.Equal((int)IndicatorEnum.ERROR, indicator.FindControl<Carousel>("IndicatorCarousel")!.SelectedIndex);
    }, CancellationToken.None).GetAwaiter().GetResult();
}
