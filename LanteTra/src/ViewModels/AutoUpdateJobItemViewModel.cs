using LanteTra.Models.AutoUpdate;
using LanteTra.Services;

namespace LanteTra.ViewModels;

/// <summary>One automatic update job in the management dialog.</summary>
public sealed class AutoUpdateJobItemViewModel : ViewModelBase
{
    public AutoUpdateJobItemViewModel(AutoUpdateJob job)
    {
        Job = job;
    }

    public AutoUpdateJob Job { get; }

    public string Name => Job.DeviceName;

    /// <summary>Switching the job on or off is saved at once.</summary>
    public bool IsActive
    {
        get => Job.IsEnabled;
        set
        {
            if (Job.IsEnabled == value)
            {
                return;
            }

            Job.IsEnabled = value;
            AutoUpdateService.Instance.Save();
            OnPropertyChanged();
        }
    }

    /// <summary>The firmware the job installs and where it comes from.</summary>
    public string SourceFolder => string.IsNullOrEmpty(Job.LocalFirmwareFileName)
        ? $"{Job.FirmwareLabel} from the BELRITO Cloud"
        : $"{Job.FirmwareLabel} from {Path.Combine(AutoUpdateService.Instance.FirmwareFolder, Job.LocalFirmwareFileName)}";

    /// <summary>The follow-up actions after the update, empty when there are none.</summary>
    public string SystemsSummary
    {
        get
        {
            var steps = new List<string>();
            if (Job.FactoryReset)
            {
                steps.Add("Factory reset");
            }

            if (!string.IsNullOrEmpty(Job.TemplateId))
            {
                steps.Add($"Template '{TemplateService.Instance.FindById(Job.TemplateId)?.Name ?? "(deleted)"}'");
            }

            return string.Join(", ", steps);
        }
    }

    public bool HasSystems => SystemsSummary.Length > 0;

    /// <summary>Shows the job's values again after it was edited.</summary>
    public void Refresh() => OnPropertyChanged(string.Empty);
}
