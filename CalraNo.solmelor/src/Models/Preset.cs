namespace CalraNo.solmelor.Models;

/// <summary>
/// プリセット名、動作モード、各パラメータの組.
/// </summary>
/// <param name="Name">プリセット名.</param>
/// <param name="Mode">動作モード.</param>
/// <param name="Pressure">圧力モードパラメータ.</param>
/// <param name="Vacuum">真空リークモードパラメータ.</param>
/// <param name="ExecutionInfo">実行情報.</param>
public sealed record Preset(
    string Name,
    TestMode Mode,
    PressureParameters Pressure,
    VacuumParameters Vacuum,
    string ExecutionInfo
)
{
}
