namespace Alvofen.App.Models;

/// <summary>
/// One entry of a lookup list: the label shown to the user and the record behind it.
/// </summary>
public sealed record LookupOption(string Label, object? Data);
