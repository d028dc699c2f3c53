namespace Alvofen.App.Models.Export;

/// <summary>
/// The archive list's filters; a blank value filters nothing.
/// </summary>
public sealed class DocumentArchiveFilter
{
    public string DocumentNumber { get; set; } = "";
    public string DocumentName { get; set; } = "";
    public string Customer { get; set; } = "";
    public string DocumentCategory { get; set; } = "";
    public string Year { get; set; } = "";
    public string WhatsappTeam { get; set; } = "";
    public string Status { get; set; } = "";
}

/// <summary>
/// One page of archived documents; Total counts every match, not only this page.
/// </summary>
public sealed record DocumentArchivePage(
    IReadOnlyList<DocumentArchiveRecord> Records,
    int Total,
    int Page,
    int PageSize);
