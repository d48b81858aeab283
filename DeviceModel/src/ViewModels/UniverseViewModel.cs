/*
 * Declares a view model for Universe through the Inject attribute, with no members of its own.
 */
using Core;
using DeviceModel.Model;

namespace DeviceModel.ViewModels
{
    [Inject(typeof(Universe))]
    public class UniverseViewModel : ViewModel
    {
    }
}
