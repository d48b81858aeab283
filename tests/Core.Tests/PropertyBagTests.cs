using RDM;
using Xunit;

namespace Core.Tests;

public class PropertyBagTests
{
    [Fact]
    public void DynamicPropertyShadowingACompileTimeOneCanBeRemoved()
    {
        Modules.Start();
        var settings = CObject.Create<RDMSettings>();
        Assert.Same(settings.PingIntervalProperty, settings.GetProperty("PingInterval"));

        settings.AddProperty("PingInterval", 7u);
        settings.RemovePropertyByName("PingInterval");

        // The compile-time property is found by name and listed again.
        Assert.Same(settings.PingIntervalProperty, settings.GetProperty("PingInterval"));
        Assert.Contains(settings.PingIntervalProperty, settings.Properties.Items);
    }

    [Fact]
    public void CollectionChangedFiresWhenPropertiesAreAdded()
    {
        Modules.Start();
        var fixture = CObject.Create<CObject>();
        var seen = new List<IProperty>();
        fixture.CollectionChanged += (sender, _) => seen = ((IEnumerable<IProperty>)sender!).ToList();

        var universe = fixture.AddProperty("Universe", (ushort)3);

        // Subscribers are told, and the sender lists the new property.
        Assert.Contains(universe, seen);
        // An action's internal Running property stays out of its visible properties.
        Assert.DoesNotContain(new CAction().Properties.Items, p => p.Name == "Running");
    }

    [Fact]
    public async Task ActionCanExecuteAgainAfterItsDelegateThrows()
    {
        Modules.Start();
        var action = new CAction { Invoked = () => throw new InvalidOperationException("failed") };

        await Assert.ThrowsAsync<InvalidOperationException>(action.Execute);

        // A failed run does not leave the command disabled.
        Assert.True(action.CanExecute(null));
    }

    class Booking
    {
        public DateTime At;
        public decimal Price;
        public TimeSpan Length;
    }

    [Fact]
    public void DeepCloneCopiesStructMembers()
    {
        Modules.Start();
        var source = new Booking { At = new DateTime(2024, 5, 1, 20, 0, 0), Price = 12.50m, Length = TimeSpan.FromMinutes(90) };

        // Deep by default.
        var clone = Cloner.Clone(source)!;

        // DateTime, decimal and TimeSpan members are copied by value.
        Assert.NotSame(source, clone);
        Assert.Equal(source.At, clone.At);
        Assert.Equal(12.50m, clone.Price);
        Assert.Equal(TimeSpan.FromMinutes(90), clone.Length);
    }

    [Fact]
    public void KeySubscriberSeesValuesAddedAfterItsLastOneWasRemoved()
    {
        var objects = new Core.Misc.DynamicData.CMultiDictionary<string, string>();
        var seen = DynamicData.ObservableListEx.AsObservableList(objects.Connect("fixture"));

        objects.Add("fixture", "W300");
        objects.Remove("fixture", "W300");
        objects.Add("fixture", "W600");

        Assert.Equal(["W600"], seen.Items);
    }
}
