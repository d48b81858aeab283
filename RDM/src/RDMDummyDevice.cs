/*
 * Device component that, when a property whose value type is exactly FTC_Directory is added, asks
 * for an Update property with null as its value. RdmDevice is memoized, so the base lookup is done
 * only once.
 */
using System;
using System.Reactive.Disposables.Fluent;
using Core;
using DynamicData;
using Metalama.Patterns.Memoization;


namespace RDM;

public class RDMDummyDevice : CComponent, IDisposable
{
    [Memoize]
    protected IRDMDevice RdmDevice => Base<IRDMDevice>();

    public override void Initialize()
    {
        RdmDevice.Properties.Connect().OnItemAdded(OnPropertyAdded).Subscribe().DisposeWith(Disposables);
    }

    protected void OnPropertyAdded(IProperty p)
    {
        switch (p.ValueType)
        {
            case var ftcDir when ftcDir == typeof(FTC.FTC_Directory):
                RdmDevice.GetOrCreateProperty<CAction>("Update", null);
                return;
        }
    }
}
