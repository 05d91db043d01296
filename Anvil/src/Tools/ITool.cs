using System.Reflection;

namespace Anvil.Tools;

/// <summary>What kind of work a tool belongs to, for the category list.</summary>
public static class Categories
{
    public const string Data = "Data";
    public const string Code = "Code";
    public const string Encode = "Encode and decode";
    public const string Security = "Security";
    public const string Generate = "Generate";
    public const string Time = "Time";
    public const string Numbers = "Numbers";
    public const string Text = "Text";
    public const string Network = "Network";
    public const string Files = "Files";

    /// <summary>
    /// This array's order is the category order in Toolbox; a category missing from it gets index
    /// -1 and sorts ahead of all the others.
    /// </summary>
    public static readonly string[] All = [Data, Code, Encode, Security, Generate, Time, Numbers, Text, Network, Files];
}

/// <summary>A tool's claim to be given some text, and how sure it is.</summary>
/// <param name="Confidence">How sure, between 0 (not this) and 1 (certainly this).</param>
/// <param name="Label">Why, in a phrase: "Looks like JSON". Shown to the person.</param>
public sealed record Recognition(double Confidence, string Label);

/// <summary>
/// A tool: something that takes text and shows something else, now or on demand. The host
/// asks every installed tool whether it recognises what has been pasted, and offers the
/// best of them, so a tool must say what makes it "quite sure" rather than bidding everywhere.
/// </summary>
public interface ITool
{
    /// <summary>The tool's id, used to find it and to order it.</summary>
    string Id { get; }

    /// <summary>The name shown in the menu.</summary>
    string Name { get; }

    /// <summary>The group the tool sits under in Anvil's menu.</summary>
    string Category { get; }

    /// <summary>A glyph from the shared icon set.</summary>
    string Glyph { get; }

    /// <summary>What the tool does, in one line.</summary>
    string Summary { get; }

    /// <summary>Words that find the tool when typed into the menu.</summary>
    string[] Keywords { get; }

    /// <summary>Creates an instance of the tool's screen.</summary>
    /// <returns>A new screen for the tool, ready to load.</returns>
    ToolView CreateView();

    /// <summary>True when the tool handles secrets and must never be handed remembered input or loaded later.</summary>
    bool Secret => false;

    /// <summary>
    /// How sure this tool is about the text, or null to say nothing. Only tools that are quite
    /// sure should answer: guessing wrong costs more trust than every tool staying silent, because
    /// the person then has to dismiss an answer they never asked for.
    /// </summary>
    public Recognition? Recognise(string sample) => null;
}

/// <summary>The base for a tool's screen. The host creates one per tool, sets <see cref="Tool"/>, and loads the saved text.</summary>
public abstract class ToolView : System.Windows.Controls.UserControl
{
    /// <summary>Which tool this screen belongs to.</summary>
    public ITool Tool { get; init; } = null!;

    /// <summary>A tool that produces something with a use beyond being read can ask the host to act on it. Null when the host does not support handing over.</summary>
    public System.Action<string, string>? SendTo;

    /// <summary>What is typed, for the host to remember between runs. Null for a tool that keeps nothing the person typed.</summary>
    public virtual string? CurrentInput => null;

    /// <summary>Shows new text. Tools decide what that means: validate, decode, recognise format, run.</summary>
    /// <param name="text">The text handed over, pasted in, or restored from before.</param>
    public abstract void Load(string text);

    /// <summary>Empties the screen back to where it started.</summary>
    public virtual void Clear() { }

    /// <summary>Re-reads whatever colours and theme resources the tool uses, after the person has changed them. Without this a tool that captured its brushes at first run stays the old colours.</summary>
    public virtual void ApplyLook() { }

    /// <summary>The form the tool ended up in, so the host can put it back when the tool is opened again.</summary>
    /// <returns>Each control's name mapped to what to set it to. Empty by default, which is what a tool with nothing the person can change wants.</returns>
    public virtual Dictionary<string, string> Snapshot() => [];

    /// <summary>Finishes whatever the person typed and has not been run yet, so a tool that runs as the text changes shows its result for it rather than for what it held before they typed. Awaiting it does nothing at all when the tool has nothing to finish, so a tool can answer it for free.</summary>
    public virtual Task WhenIdle() => Task.CompletedTask;

    /// <summary>Releases anything the tool holds while it was on screen; the host calls it when the tool is put away. Nothing needs doing unless the tool reserved a resource.</summary>
    public virtual void Closed() { }

    /// <summary>Puts the cursor in the tool's main input, when it has one. Called after the tool has been laid out, because a screen that is added to the window does not take the keyboard until then.</summary>
    public virtual void FocusInput() { }

    /// <summary>Runs one of the tool's actions from its own key, where it has one. Returns true when the action is handled here; the host then leaves the chord alone.</summary>
    /// <param name="name">The action's name.</param>
    public virtual bool Shortcut(string name) => false;

    /// <summary>Puts a value back on one of the tool's controls, under a name from <see cref="Snapshot"/>.</summary>
    /// <param name="name">The control's name, which is the name the tool gives it.</param>
    /// <param name="value">What to set it to.</param>
    public virtual void Set(string name, string value) { }
}

/// <summary>The tools Anvil shows, gathered from the running program rather than a list kept by hand.</summary>
public static class Toolbox
{
    /// <summary>The order the tools are first shown in within their category.</summary>
    private static readonly List<string> Order =
    [
        "json", "convert", "xml", "diff", "sql", "web", "regex", "markdown",
        "base64", "url", "html-entities", "hex", "unicode", "quoted", "compress",
        "jwt", "cert", "hash",
        "uuid", "random", "lorem", "qr", "time", "cron",
        "numbers", "bytes", "case", "lines", "count", "replace", "eol", "encoding",
        "subnet", "http", "hexview",
    ];

    /// <summary>
    /// Lazy means the assembly scan and tool creation happen once, on first use, and every caller
    /// then shares the same instances.
    /// </summary>
    private static readonly Lazy<List<ITool>> Found = new(() =>
    {
        var tools = new List<ITool>();
        // Only concrete types with a public parameterless constructor are created; a tool needing
        // arguments is silently left out rather than failing the scan.
        foreach (var type in Assembly.GetExecutingAssembly().GetTypes())
            if (!type.IsAbstract && typeof(ITool).IsAssignableFrom(type) && type.GetConstructor(System.Type.EmptyTypes) is not null)
                tools.Add((ITool)System.Activator.CreateInstance(type)!);

        // Ordered by category, then by place in Order, with ids not listed there put after all
        // listed ones at 999, then by name.
        return tools
            .OrderBy(t => System.Array.IndexOf(Categories.All, t.Category))
            .ThenBy(t => { var i = Order.IndexOf(t.Id); return i < 0 ? 999 : i; })
            .ThenBy(t => t.Name)
            .ToList();
    });

    /// <summary>Every tool, in a sensible order.</summary>
    public static IReadOnlyList<ITool> All => Found.Value;

    /// <summary>Finds a tool by its id, or null when there is none under that name.</summary>
    /// <param name="id">The tool's id.</param>
    public static ITool? Get(string id) => All.FirstOrDefault(t => t.Id == id);

    /// <summary>
    /// Filters and ranks tools by what is typed: exact name first, then name prefix,
    /// then keyword, then anywhere.
    /// </summary>
    /// <param name="typed">What has been typed into the menu.</param>
    public static List<ITool> Search(string typed)
    {
        // The query is lowercased once; ids are compared as they are, so an id with capitals never
        // matches exactly or by prefix.
        var q = typed.Trim().ToLowerInvariant();
        // An empty query returns a copy of every tool, so callers can change the list without
        // touching All.
        if (q.Length == 0) return [.. All];

        var scored = new List<(int Score, ITool Tool)>();
        foreach (var tool in All)
        {
            var name = tool.Name.ToLowerInvariant();
            int score;
            // Tiers are tried strongest first and a tool keeps only its first hit, so each tool
            // appears once at its best score.
            if (name == q || tool.Id == q) score = 100;
            else if (name.StartsWith(q) || tool.Id.StartsWith(q)) score = 90;
            else if (tool.Keywords.Any(k => k.Equals(q, System.StringComparison.OrdinalIgnoreCase))) score = 85;
            else if (name.Split(' ', '/', '-').Any(w => w.StartsWith(q))) score = 80;
            else if (tool.Keywords.Any(k => k.StartsWith(q, System.StringComparison.OrdinalIgnoreCase))) score = 70;
            else if (name.Contains(q)) score = 60;
            else if (tool.Keywords.Any(k => k.Contains(q, System.StringComparison.OrdinalIgnoreCase))) score = 50;
            else if (tool.Summary.Contains(q, System.StringComparison.OrdinalIgnoreCase)) score = 30;

            // Initials: "jqm" for "JSON query mode". Weak, because it matches so much.
            else
            {
                // Initials are only tried when every other tier has missed, and one-word names are
                // skipped because a single letter would match almost any query starting with it.
                var initials = Initials(name);
                score = initials is { Length: > 1 } && initials.StartsWith(q) ? 40 : 0;
            }

            if (score > 0) scored.Add((score, tool));
        }
        // OrderByDescending is stable, so tools with equal scores keep their order from All.
        return [.. scored.OrderByDescending(s => s.Score).Select(s => s.Tool)];
    }

    /// <summary>A name's initials, for the weakest tier of matching: "JSON query mode" gives "jqm".</summary>
    private static string Initials(string name) =>
        string.Concat(name.Split(' ', System.StringSplitOptions.RemoveEmptyEntries).Select(w => w[0]));
}
