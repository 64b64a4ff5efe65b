/*
 * Event-argument types for page interactions: one carries a page number with an X/Y point, the
 * other a page index, a navigation flag and an optional page box.
 */
using System.Numerics;
using Avalonia;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Garrarix.Pdf.Designer.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Garrarix.Pdf.Designer.ViewModels;
public sealed class PagePointEventArgs(int pageNumber, double x, double y) : EventArgs
{
    public int PageNumber { get; } = pageNumber;
    public double X { get; } = x;
    public double Y { get; } = y;
}
public sealed class PageIndexEventArgs(int index, bool isNavigation = false) : EventArgs
{
    public int Index { get; } = index;
    public bool IsNavigation { get; } = isNavigation;
    /// <summary>
    /// Set only through an object initializer, so it stays null unless the sender supplies a box.
    /// </summary>
    public PageBox? Box { get; init; }
}
