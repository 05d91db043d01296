using System.Windows.Controls;

namespace Anvil.Ui;

/// <summary>A product page — a document with a scrolling body.</summary>
public abstract class PageBase : UserControl
{
    /// <summary>
    /// Title is required of every page; Shown is optional.
    /// </summary>
    public abstract string Title { get; }
    /// <summary>Called each time the page comes to the front, so it can refresh itself.</summary>
    public virtual void Shown() { }
}
