using System;
using System.Collections.Generic;

using CommunityToolkit.Mvvm.Input;

namespace LanteTra.ViewModels;

/// <summary>
/// IP-Tester landing page. From here the operator picks the area worth diagnosing.
/// </summary>
public sealed partial class IpTesterHomeViewModel(IReadOnlyList<IpTesterSectionViewModel> links) : IpTesterSectionViewModel
{
    /// <summary>The cards, in display order.</summary>
    public IReadOnlyList<IpTesterSectionViewModel> Links { get; } = links;

    public override string Title => "Home";

    public override string IconPath => "/Assets/Gfx/Icon_Home.svg";

    /// <summary>
    /// Home stays reachable without an open device session, so the cards can always be shown.
    /// </summary>
    public override bool RequiresSession => false;

    public event EventHandler<IpTesterSectionViewModel>? SectionRequested;

    [RelayCommand]
    private void OpenSection(IpTesterSectionViewModel? section)
    {
        // A null parameter, such as an unbound card, is ignored, so SectionRequested never carries
        // null.
        if (section is not null)
        {
            SectionRequested?.Invoke(this, section);
        }
    }
}
