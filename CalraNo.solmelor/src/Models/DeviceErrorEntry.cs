namespace CalraNo.solmelor.Models;

/// <summary>
/// エラーログの1件.
/// </summary>
/// <param name="Code">エラーコード.</param>
/// <param name="TimestampSeconds">ログ発生時刻(s)（0〜65535 s）.</param>
/// <param name="SessionId">セッションID.</param>
/// <param name="Description">説明.</param>
public sealed record DeviceErrorEntry(
    IpTesterErrorCode Code,
    ushort TimestampSeconds,
    ushort SessionId,
    string Description
);
