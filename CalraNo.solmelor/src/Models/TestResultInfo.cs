namespace CalraNo.solmelor.Models;

/// <summary>
/// テスト結果情報.
/// </summary>
/// <param name="Name">プリセット名.</param>
/// <param name="Result">判定結果.</param>
/// <param name="Mode">動作モード.</param>
/// <param name="TotalSampleCount">総データ数.</param>
public sealed record TestResultInfo(
    string Name,
    TestResult Result,
    TestMode Mode,
    ushort TotalSampleCount
)
{
}
