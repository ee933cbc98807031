using System.Windows;
using System.Windows.Controls;

namespace Valet.Ui;

/// <summary>
/// One page of the main window. The window lists pages by their title, calls Shown each time one
/// comes into view, and Update on its timer while it is in view.
/// </summary>
/// <remarks>
/// A Decorator rather than a ContentControl: a Control's Template property would stand in the way of
/// Valet.Core's Template inside every page.
/// </remarks>
public abstract class PageBase : Decorator
{
    public abstract string Title { get; }

    /// <summary>What the page shows.</summary>
    public UIElement Content { get => Child; set => Child = value; }

    // A page that shows nothing live, like Help, has nothing to do on either.
    public virtual void Shown() { }

    public virtual void Update(LiveData data) { }
}

/// <summary>What the window's timer hands the page in view: a version that goes up whenever the data changes,
/// so that a page repaints only then.</summary>
public sealed class LiveData
{
    public long Version { get; init; }
}
