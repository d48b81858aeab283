/*
 * Each device added to the strand's universe pushes a Unit on ExpansionRequested for subscribers
 * to react to. The subscription is disposed with the view model's Disposables.
 */
using DeviceModel.Model;
using DynamicData;
using System;
using System.Reactive;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace DeviceModel.ViewModels
{
    public class CableStrandViewModel : Core.ViewModel
    {
        public override void Initialize()
        {
            this.Base<CableStrand>()
                .Universe
                .Devices
                .Connect()
                .OnItemAdded(d =>
                {
                    this.ExpansionRequested.OnNext(System.Reactive.Unit.Default);
                }).Subscribe().DisposeWith(this.Disposables);
        }

        public Subject<Unit> ExpansionRequested = new Subject<Unit>();
    }
}
