using System;
using System.Collections.Generic;
namespace Nucleus.Bridge.Contracts;
/// <summary>Notices for the user from the launcher and the handlers.</summary>
[BridgeService("notices")]
public interface INoticesService
{
    List<AppNotice> List();

    void Dismiss(DismissNoticeRequest request);
}
/// <summary>A notice for the user.</summary>
public sealed class AppNotice
{
    public string Id { get; set; } = "";

    public NoticeLevel Level { get; set; }

    public NoticeSource Source { get; set; }

    public string Title { get; set; } = "";

    public string Message { get; set; } = "";

    /// <summary>When the notice was raised (UTC).</summary>
    public DateTime At { get; set; }
}
/// <summary>How serious a notice is.</summary>
public enum NoticeLevel
{
    Info,
    Warning,
    Error
}
/// <summary>Where a notice comes from.</summary>
public enum NoticeSource
{
    Runtime,
    Handler
}
/// <summary>A notice to dismiss.</summary>
public sealed class DismissNoticeRequest
{
    public string Id { get; set; } = "";
}
/// <summary>Raised when notices are added or dismissed.</summary>
[BridgeEvent("notices.changed", Invalidates = ["notices.list"])]
public sealed class NoticesChanged
{
    /// <summary>The number of notices now.</summary>
    public int Count { get; set; }
}
