namespace CalraNo.telrebex.RDM;

/// <summary>Discovery response preamble byte constants.</summary>
public static class RdmDiscoveryResponse
{
    /// <summary>Repeating preamble byte in discovery response (0xFE).</summary>
    public const byte PreambleByte = 0xFE;

    /// <summary>Preamble separator octet terminating the preamble sequence (0xAA).</summary>
    public const byte PreambleSeparator = 0xAA;
}
