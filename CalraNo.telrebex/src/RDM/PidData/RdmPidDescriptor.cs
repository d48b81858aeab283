using System;
using System.Collections.Generic;

namespace CalraNo.telrebex.RDM.PidData;

/// <summary>
/// Creates the elements of one direction of a PID's parameter data.
/// </summary>
public delegate IReadOnlyList<PidDataElement> PidSchemaFactory();

/// <summary>
/// Describes the parameter data structure for a single RDM PID.
///
/// GET support is determined by the presence of GetRequestElements or GetResponseElements,
/// SET support by the presence of SetRequestElements.
///
/// Element factories are Func delegates so each call returns fresh independent instances,
/// preventing shared mutable state between concurrent controller/device operations.
/// </summary>
public record RdmPidDescriptor(
    /// <summary>Gets the PID identifier that uniquely identifies this parameter.</summary>
    RdmParameterId ParameterId,

    /// <summary>Gets the human-readable name of this parameter.</summary>
    string Name,

    /// <summary>
    /// Gets the factory method that creates the PidDataElement structure for GET responses.
    /// </summary>
    Func<IReadOnlyList<PidDataElement>> GetResponseElements,

    /// <summary>
    /// Gets the factory method that creates the element structure required for SET request payloads.
    /// </summary>
    Func<IReadOnlyList<PidDataElement>> SetRequestElements,

    /// <summary>
    /// Gets the factory method that creates elements for SET response payloads.
    /// </summary>
    Func<IReadOnlyList<PidDataElement>>? SetResponseElements = null,

    /// <summary>
    /// Gets the factory method that creates the element structure required for GET request payloads.
    /// </summary>
    Func<IReadOnlyList<PidDataElement>>? GetRequestElements = null)
{
    /// <summary>
    /// Takes the element factories by name, so a descriptor lists only the directions it has.
    /// </summary>
    public RdmPidDescriptor(
        RdmParameterId parameterId,
        string name,
        PidSchemaFactory? getReqSchema = null,
        PidSchemaFactory? getRespSchema = null,
        PidSchemaFactory? setReqSchema = null,
        PidSchemaFactory? setRespSchema = null)
        : this(parameterId, name, AsFunc(getRespSchema)!, AsFunc(setReqSchema)!, AsFunc(setRespSchema), AsFunc(getReqSchema))
    {
    }

    private static Func<IReadOnlyList<PidDataElement>>? AsFunc(PidSchemaFactory? factory) => factory is null ? null : factory.Invoke;

    /// <summary>
    /// Gets a value indicating whether this parameter supports Get operations.
    /// Derived from the presence of <see cref="GetRequestElements"/> or <see cref="GetResponseElements"/>.
    /// </summary>
    public bool SupportsGet => this.GetRequestElements is not null || this.GetResponseElements is not null;

    /// <summary>
    /// Gets a value indicating whether this parameter supports Set operations.
    /// Derived from the presence of <see cref="SetRequestElements"/>.
    /// </summary>
    public bool SupportsSet => this.SetRequestElements is not null;
}
