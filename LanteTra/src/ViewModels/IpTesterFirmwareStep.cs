using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;

namespace LanteTra.ViewModels;

/// <summary>
/// Une étape du stepper : l'étape est préfixée d'un chiffre,
/// le spinner et la coche prennent sa place une fois l'étape lancée/terminée.
/// </summary>
public sealed partial class IpTesterFirmwareStep : ObservableObject
{
    /// <summary>
    /// Every derived flag and ShowProgress read State, so each must be listed here or the view
    /// keeps a stale marker after a state change.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPending), nameof(IsActive), nameof(IsDone), nameof(IsFailed), nameof(ShowNumber), nameof(ShowProgress))]
    private IpTesterFirmwareStepState state;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowProgress))]
    private double progress;

    /// <summary>
    /// A step without HasProgress never shows the bar, even while active; Progress alone does not
    /// turn it on.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowProgress))]
    private bool hasProgress;

    /// <summary>Texte affiché sous l'étape (état courant de l'étape).</summary>
    [ObservableProperty]
    private string detail;

    private readonly string idleDetail;

    public IpTesterFirmwareStep(int number, string title, string idleDetail)
    {
        // Kept as text because the view only displays it, not computes with it.
        Number = number.ToString();
        Title = title;
        // Defaults to true; only an initializer setting HasNext = false marks the last step.
        HasNext = true;
        detail = idleDetail;
        // Stored apart from detail so Reset can restore the waiting text after the step changed
        // it.
        this.idleDetail = idleDetail;
    }

    public string Number { get; }

    public string Title { get; }

    /// <summary>
    /// true pour toutes les étapes sauf la dernière (sert à dessiner la ligne verticale entre
    /// le marqueur d'une étape et celui de la suivante).
    /// </summary>
    public bool HasNext { get; init; }

    public bool IsPending => State == IpTesterFirmwareStepState.Pending;

    public bool IsActive => State == IpTesterFirmwareStepState.Active;

    public bool IsDone => State == IpTesterFirmwareStepState.Done;

    public bool IsFailed => State == IpTesterFirmwareStepState.Failed;

    /// <summary>Le chiffre s'efface une fois l'étape terminée OU en échec.</summary>
    public bool ShowNumber => !IsDone && !IsFailed;

    /// <summary>Barre de progression déterminée affichée sous le titre tant que l'étape est en cours.</summary>
    public bool ShowProgress => HasProgress && IsActive;

    /// <summary>
    /// Brings the step back to its waiting look with progress cleared, so a wizard can be run
    /// again.
    /// </summary>
    public void Reset()
    {
        State = IpTesterFirmwareStepState.Pending;
        Detail = idleDetail;
        Progress = 0;
        HasProgress = false;
    }
}
