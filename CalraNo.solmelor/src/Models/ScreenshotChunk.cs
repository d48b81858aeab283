namespace CalraNo.solmelor.Models;

/// <summary>
/// 画面イメージ受信の1チャンク.
/// </summary>
/// <param name="Status">ステータス.</param>
/// <param name="Data">受信データ列.</param>
public sealed record ScreenshotChunk(ReceiveStatus Status, byte[] Data)
{
    /// <summary>
    /// 受信バイト数.
    /// </summary>
    public int ByteCount => this.Data.Length;
}
