namespace CalraNo.solmelor.Models;

/// <summary>
/// 画面イメージ情報.
/// </summary>
/// <param name="Status">受信ステータス.</param>
/// <param name="Width">画像幅(px).</param>
/// <param name="Height">画像高さ(px).</param>
/// <param name="EncodedLength">符号化データ長.</param>
public sealed record ScreenshotInfo(
    ReceiveStatus Status,
    ushort Width,
    ushort Height,
    uint EncodedLength
);
