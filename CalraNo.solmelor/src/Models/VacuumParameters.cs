namespace CalraNo.solmelor.Models;

/// <summary>
/// 真空リークモードパラメータ.
/// </summary>
/// <param name="TargetValuePa">目標値(Pa)（負の値）.</param>
/// <param name="MaxLeakagePa">最大リーク量(Pa).</param>
/// <param name="HoldTimeSeconds">保持時間(s).</param>
/// <param name="TimeoutSeconds">タイムアウト(s).</param>
public sealed record VacuumParameters(float TargetValuePa, float MaxLeakagePa, float HoldTimeSeconds, float TimeoutSeconds)
{
    public VacuumParameters() : this(0f, 0f, 0f, 0f) { }

    public static VacuumParameters Zero { get; } = new();
}
