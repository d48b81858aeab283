using System;
using LanteTra.Dialogs;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace LanteTra.ViewModels;

/// <summary>
/// A switchable detail area in the IP tester page. The page model decides which section is shown.
/// </summary>
public abstract class IpTesterSectionViewModel : ViewModelBase
{
    /// <summary>Headline shown at the top of the section.</summary>
    public abstract string Title { get; }

    /// <summary>The title in upper case.</summary>
    public string Headline => Title.ToUpperInvariant();

    /// <summary>Asset path of the icon shown for the section.</summary>
    public virtual string IconPath => "/Assets/Gfx/Icon_Arrow_Right.svg";

    /// <summary>Short explanation shown below the headline; empty for none.</summary>
    public virtual string Description => string.Empty;

    /// <summary>Whether this section needs a session with a device.</summary>
    public virtual bool RequiresSession => true;

    /// <summary>Called when the section becomes the visible one.</summary>
    public virtual void OnActivated() { }

    /// <summary>Called when another section is about to replace this one.</summary>
    public virtual void OnDeactivated() { }
}
