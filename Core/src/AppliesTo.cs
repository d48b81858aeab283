using System;
using System.Diagnostics.CodeAnalysis;
using Core.Ext;
using Core.Serializer;
using JetBrains.Annotations;

namespace Core;

/// <summary>
/// Can be stacked on one member. Each instance pairs a condition with the type it applies to.
/// </summary>
[PublicAPI]
[AttributeUsage( AttributeTargets.Property | AttributeTargets.Class | AttributeTargets.Field | AttributeTargets.Method |
                 AttributeTargets.Parameter, AllowMultiple = true)]
public class AppliesTo : Attribute
{
    /// <summary>
    /// Evaluated against the property being checked; it returns true when the condition holds.
    /// </summary>
    public Predicate<IProperty> When;

    public Type TargetType;
    
    /// <summary>
    /// Define a condition for when a property should be shown/available.
    /// </summary>
    /// <param name="when">Takes a IProperty as input and should return true if the condition is met.</param>
    /// <param name="targetType">The type that this is applyed on.</param>
    public AppliesTo(Predicate<IProperty> when, Type targetType)
    {
        TargetType = targetType;
        When = when;
    }
}
