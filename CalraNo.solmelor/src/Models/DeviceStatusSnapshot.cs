namespace CalraNo.solmelor.Models;

/// <summary>
/// 機器状態.
/// </summary>
/// <param name="Status">機器状態.</param>
/// <param name="StageExecutionTimeSeconds">段実行時間(s).</param>
/// <param name="CurrentPressurePa">現在圧力(Pa).</param>
/// <param name="SessionId">セッションID.</param>
public sealed record DeviceStatusSnapshot(
    DeviceStatus Status,
    float StageExecutionTimeSeconds,
    float CurrentPressurePa,
    ushort SessionId
)
{
}
