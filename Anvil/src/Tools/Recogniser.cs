using Anvil.Core.Detect;
using Anvil.Sys;

namespace Anvil.Tools;

/// <summary>
/// One tool that recognises the pasted text, with its label and how sure it is.
/// </summary>
public sealed record Guess(ITool Tool, string Label, double Confidence);

/// <summary>
/// Asks the tools themselves, and the core detector as well, and keeps what fits.
///
/// A single piece of text can be perfectly well a regular expression and a JWT at the same time, so
/// every tool that recognises it is reported.
/// </summary>
public static class Recogniser
{
    /// <summary>
    /// What the pasted text looks like, best first. The bool says whether more than one thing fits
    /// well enough that neither can be trusted on its own.
    /// </summary>
    public static (List<Guess> Guesses, bool Ambiguous, string DetectorLabel) Detect(string text)
    {
        var guesses = new List<Guess>();
        string? detectorLabel = null;

        // Blank text returns no guesses and a null detector label, without asking any tool.
        if (string.IsNullOrWhiteSpace(text)) return (guesses, false, null);

        try
        {
            // The core detector knows the big ecosystems by name.
            foreach (var c in SmartPaste.Detect(text).Candidates)
            {
                // A candidate with no tool id only names the text. The first such label is kept
                // for display and no guess is made from it.
                if (c.ToolId.Length == 0)
                {
                    detectorLabel ??= c.Label;
                    continue;
                }
                // Unknown tool ids are skipped, and each tool appears at most once, with its first
                // confidence.
                if (Toolbox.Get(c.ToolId) is { } tool && guesses.All(g => g.Tool != tool))
                    guesses.Add(new Guess(tool, c.Label, c.Confidence));
            }

            // And so does every tool itself, with the understanding it alone has. One that does not
            // answer is simply left out: an exception from a tool never summons the crash recorder.
            var check = text.Length > 4096 ? text[..4096] : text;
            foreach (var tool in Toolbox.All)
            {
                // A tool the detector already suggested is not asked again, so the detector's
                // label and confidence are the ones kept.
                if (guesses.Any(g => g.Tool == tool)) continue;
                Recognition? r;
                try { r = tool.Recognise(check); }
                catch (Exception) { r = null; }
                if (r != null) guesses.Add(new Guess(tool, r.Label, r.Confidence));
            }

            // Ordering happens inside the try. If the detector throws, the guesses gathered so far
            // are returned unsorted.
            guesses = guesses.OrderByDescending(g => g.Confidence).ToList();
        }
        catch (Exception ex) { Log.Problem("Recognise", ex); }

        // Two guesses within reach of each other: the text genuinely fits both, and the window says so.
        var ambiguous = guesses.Count > 1 && (guesses[0].Confidence < 0.8 || guesses[1].Confidence >= 0.6 * guesses[0].Confidence);
        return (guesses, ambiguous, detectorLabel);
    }

    /// <summary>
    /// Everything the clipboard's text could be sent to, as a lens-picker menu: every tool a known
    /// format points at first (with how sure), then the rest by category.
    /// </summary>
    public static IEnumerable<(string id, string label)> SendChoices(string text)
    {
        var guesses = Detect(text).Guesses;
        if (guesses.Count > 0)
        {
            // An empty id marks a heading row, not something to choose.
            yield return ("", "Looks like");
            // Only the four most confident guesses are offered as suggestions. Every tool is still
            // listed again under its category.
            foreach (var g in guesses.Take(4))
                yield return (g.Tool.Id, g.Tool.Name + "   (" + g.Label + ")");
        }

        foreach (var cat in Categories.All)
        {
            var tools = Toolbox.All.Where(t => t.Category == cat).ToList();
            // Categories with no tools get no heading.
            if (tools.Count == 0) continue;
            yield return ("", cat);
            foreach (var t in tools) yield return (t.Id, t.Name);
        }
    }
}
