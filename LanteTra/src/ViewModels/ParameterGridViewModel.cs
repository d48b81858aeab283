using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LanteTra.Models.DeviceConfiguration;

namespace LanteTra.ViewModels;

/// <summary>
/// The parameter editor: the rows grouped and ordered as the product defines. In the selection
/// modes (a configuration edited for an NFC write, a template) every row carries a mark that
/// decides whether it is written, and editing a value marks its row.
/// </summary>
public sealed class ParameterGridViewModel : ObservableObject
{
    /// <param name="editsInPlace">The rows are the configuration's own; an edit marks the row.</param>
    /// <param name="setNetworkValuesSnackbar">The rows belong to a template; an edit marks the row.</param>
    public ParameterGridViewModel(IEnumerable<DeviceParameter> parameters, bool editsInPlace = false, bool setNetworkValuesSnackbar = false)
    {
        Parameters = parameters.ToList();
        ShowSelectionButtons = editsInPlace || setNetworkValuesSnackbar;
        ParameterGroups = Parameters
            .GroupBy(parameter => parameter.Definition.Group)
            .Select(group => new DeviceParameterGroup(
                group.Key,
                group.OrderBy(parameter => parameter.Definition.Order).ToList(),
                group.Min(parameter => parameter.Definition.GroupOrder)))
            .OrderBy(group => group.Order)
            .ToList();

        if (ShowSelectionButtons)
        {
            foreach (var parameter in Parameters)
            {
                parameter.ValueEdited += edited => edited.IsMarkedForSync = true;
            }
        }

        SelectAllCommand = new RelayCommand(() => SetMarks(true));
        SelectNoneCommand = new RelayCommand(() => SetMarks(false));
    }

    public IReadOnlyList<DeviceParameter> Parameters { get; }

    public IReadOnlyList<DeviceParameterGroup> ParameterGroups { get; }

    /// <summary>Whether the rows show their write marks and the select all/none buttons.</summary>
    public bool ShowSelectionButtons { get; }

    public IRelayCommand SelectAllCommand { get; }

    public IRelayCommand SelectNoneCommand { get; }

    private void SetMarks(bool marked)
    {
        foreach (var parameter in Parameters.Where(parameter => parameter.IsEditable))
        {
            parameter.IsMarkedForSync = marked;
        }
    }
}
