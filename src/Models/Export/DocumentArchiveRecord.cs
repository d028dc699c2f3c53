using System.Text.Json;
using Alvofen.App.Services.Api;

namespace Alvofen.App.Models.Export;

/// <summary>
/// An archived document as the server lists it.
/// </summary>
public sealed class DocumentArchiveRecord
{
    public string Name { get; init; } = "";
    public string DocumentNumber { get; init; } = "";
    public string Udin { get; init; } = "";
    public string DocumentName { get; init; } = "";
    public string DocumentCategory { get; init; } = "";
    public string Customer { get; init; } = "";
    public string Year { get; init; } = "";
    public string WhatsappTeam { get; init; } = "";
    public string Status { get; init; } = "";
    /// <summary>
    /// The file's address on the server, a path or an absolute URL; "" when no file is attached.
    /// </summary>
    public string FileAttachment { get; init; } = "";

    public bool HasFile => FileAttachment.Trim().Length > 0;

    /// <summary>
    /// The document number falls back to the record's name when the server sends none.
    /// </summary>
    public static DocumentArchiveRecord FromJson(JsonElement json)
    {
        var name = json.GetStringOrEmpty("name");
        var number = json.GetStringOrEmpty("document_number");
        return new DocumentArchiveRecord
        {
            Name = name,
            DocumentNumber = number.Length > 0 ? number : name,
            Udin = json.GetStringOrEmpty("udin"),
            DocumentName = json.GetStringOrEmpty("document_name"),
            DocumentCategory = json.GetStringOrEmpty("document_category"),
            Customer = json.GetStringOrEmpty("customer"),
            Year = json.GetStringOrEmpty("year"),
            WhatsappTeam = json.GetStringOrEmpty("whatsapp_team"),
            Status = json.GetStringOrEmpty("status"),
            FileAttachment = json.GetStringOrEmpty("file_attachment"),
        };
    }
}
