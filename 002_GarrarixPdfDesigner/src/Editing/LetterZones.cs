using System;
using System.Collections.Generic;
using System.Linq;
using Garrarix.Pdf.Layout.Letters;
using Garrarix.Pdf.Templates.Syntax;

namespace Garrarix.Pdf.Designer.Editing;

/// <summary>
/// Places in a letter, their window on the paper, and the catalogues they read.
/// </summary>
/// <remarks>
/// This restates <see cref="LetterStandards"/> and carries no rule of its own.
/// </remarks>
public static class LetterZones
{
    /// <summary>The name of the recipient window.</summary>
    public const string AddressWindow = "address-window";

    /// <summary>One window, from its "standard:zone" name; null when it does not name one.</summary>
    public static LetterZoneBox? Find(string? key)
    {
        // A blank key names no window, so it gives null rather than throwing.
        if (string.IsNullOrWhiteSpace(key))
        {
            return null;
        }

        var colon = key.IndexOf(':', StringComparison.Ordinal);
        // A colon at the start leaves no standard, and no colon leaves no zone, so both give null;
        // " x : y " looks up standard "x" and zone "y".
        return colon <= 0 ? null : Find(key[..colon].Trim(), key[(colon + 1)..].Trim());
    }

    /// <summary>One window of a named standard; null when either is unknown.</summary>
    public static LetterZoneBox? Find(string? standard, string zone)
    {
        ArgumentNullException.ThrowIfNull(zone);
        // A blank standard skips the lookup; the name is trimmed before it is matched.
        var letter = string.IsNullOrWhiteSpace(standard) ? null : LetterStandards.Find(standard.Trim());
        var box = letter?.Zone(zone);
        return box is null || letter is null
            ? null
            : new LetterZoneBox(letter.Id, letter.Name, box.Name, box.Left, box.Top, box.Width, box.Height);
    }

    /// <summary>
    /// A window's name for people: its zone with dashes as spaces, "of" its standard's name.
    /// </summary>
    public static string Describe(LetterZoneBox zone)
    {
        ArgumentNullException.ThrowIfNull(zone);
        return zone.Zone.Replace('-', ' ') + " of " + zone.StandardName;
    }

    /// <summary>The windows carried by one paper; none for sizes no standard gives one.</summary>
    public static IReadOnlyList<LetterZoneBox> AddressWindowsFor(double pageWidth, double pageHeight) =>
        LetterStandards.All
            .Where(s => Math.Abs(s.PageSize.Width - pageWidth) < 2 &&
                        Math.Abs(s.PageSize.Height - pageHeight) < 2)
            .Select(s => Find(s.Id, AddressWindow))
            .OfType<LetterZoneBox>()
            .ToList();

    /// <summary>
    /// The standard an address window carries: its own <c>standard</c>, else the first
    /// <c>letter</c> set on a master of its document, as written.
    /// </summary>
    public static string? StandardOf(AxtElement addressWindow)
    {
        ArgumentNullException.ThrowIfNull(addressWindow);
        var own = addressWindow.GetAttribute("standard");
        if (own is { Length: > 0 })
        {
            return own.Trim();
        }

        // Masters are sought only among the direct children of the topmost element, however deep
        // the window sits.
        var root = addressWindow;
        while (root.Parent is AxtElement parent)
        {
            root = parent;
        }

        // The first master in document order with a non-blank letter wins, and later masters are
        // never read.
        return root.Elements()
            .Where(e => e.LocalName == "master")
            .Select(m => m.GetAttribute("letter"))
            .FirstOrDefault(l => !string.IsNullOrWhiteSpace(l))?.Trim();
    }

    /// <summary>
    /// The window on the paper that a definition's placed box sits in; null when the
    /// element is not placed in one.
    /// </summary>
    public static LetterZoneBox? ZoneOf(AxtElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        switch (element.LocalName)
        {
            case AddressWindow:
                // A choice names one master or another, and the box follows that field.
                var standard = StandardOf(element);
                // A window with no standard on itself or on any master has no box.
                return standard is null || standard.Contains('{', StringComparison.Ordinal)
                    ? null
                    : Find(standard, AddressWindow);
            // A placed element names its window in one "standard:zone" value.
            case "place":
                return Find(element.GetAttribute("zone"));
            default:
                return null;
        }
    }

    /// <summary>The letter standards placement names; the zones come from <see cref="Find(string?)"/>.</summary>
    public static IReadOnlyList<string> Standards { get; } =
        LetterStandards.All.Select(s => s.Id).ToList();
}
