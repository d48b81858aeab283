namespace CalraNo.solmelor.Models;

/// <summary>
/// 時間と圧力の測定データ対.
/// </summary>
/// <param name="TimeSeconds">時間(s).</param>
/// <param name="PressurePa">圧力(Pa).</param>
public readonly record struct MeasurementSample(float TimeSeconds, float PressurePa);
