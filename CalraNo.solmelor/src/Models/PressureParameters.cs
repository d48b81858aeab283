namespace CalraNo.solmelor.Models;

/// <summary>
/// 圧力モードパラメータ.
/// </summary>
/// <param name="TargetValuePa">目標値(Pa).</param>
/// <param name="MaxLeakagePa">最大リーク量(Pa).</param>
/// <param name="HoldTimeSeconds">保持時間(s).</param>
/// <param name="TimeoutSeconds">タイムアウト(s).</param>
public sealed record PressureParameters(float TargetValuePa, float MaxLeakagePa, float HoldTimeSeconds, float TimeoutSeconds)
{
    public PressureParameters() : this(0f, 0f, 0f, 0f) { }

    public static PressureParameters Zero { get; } = new();
}
