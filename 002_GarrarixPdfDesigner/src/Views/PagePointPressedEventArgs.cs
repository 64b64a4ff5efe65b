/*
 * Carries a press's page number, X/Y position, modifier keys and right-button flag as routed event
 * data.
 */
using Avalonia.Input;
using Avalonia.Interactivity;

namespace Garrarix.Pdf.Designer.Views;

public sealed class PagePointPressedEventArgs(RoutedEvent routedEvent, int pageNumber, double x, double y) : RoutedEventArgs(routedEvent)
{
    public int PageNumber { get; } = pageNumber;
    public double X { get; } = x;
    public double Y { get; } = y;
    /// <summary>
    /// Init-only, so the raiser sets this and IsRightButton in an object initializer; left unset
    /// they default to no modifiers and false.
    /// </summary>
    public KeyModifiers KeyModifiers { get; init; }
    
    public bool IsRightButton { get; init; }
}
