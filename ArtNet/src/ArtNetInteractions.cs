/*
 * Shares one ReactiveUI interaction that takes the interface settings list and answers bool.
 */
using Core.Misc.DynamicData;
using ReactiveUI;

namespace ArtNet;

public static class ArtNetInteractions
{
    public static Interaction<CSourceList<InterfaceSetting>, bool> NetworkSelectDialogInteraction = new();
}
