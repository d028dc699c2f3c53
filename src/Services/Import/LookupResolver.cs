/*
 * Matches typed text to one option, ignoring case and surrounding spaces.
 */
using Alvofen.App.Models;

namespace Alvofen.App.Services.Import;

public static class LookupResolver
{
    public static LookupOption? Resolve(string typed, IReadOnlyList<LookupOption> options)
    {
        var text = typed.Trim();
        if (text.Length == 0) return null;
        var textLower = text.ToLowerInvariant();

        var exact = options.FirstOrDefault(o => o.Label.Trim().ToLowerInvariant() == textLower);
        if (exact is not null) return exact;

        // Only a single substring hit counts. For example, "inv" matches both "Invoice" and
        // "Invoice copy", so null is returned.
        var matches = options.Where(o => o.Label.Trim().ToLowerInvariant().Contains(textLower)).ToList();
        return matches.Count == 1 ? matches[0] : null;
    }
}
