namespace LanteTra.ViewModels;

/// <summary>A message an IP-Tester section asks its view to show as a notification.</summary>
public sealed record IpTesterNotification(string Title, string Message, IpTesterNotificationKind Kind);
