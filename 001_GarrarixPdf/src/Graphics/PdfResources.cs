using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Writing;
using System.Runtime.Versioning;
using System.Diagnostics.CodeAnalysis;

namespace Garrarix.Pdf.Graphics;

/// <summary>
/// The resources an instance of <see cref="PdfCanvas"/> paints with — the
/// fonts, images, colour spaces, shadings and patterns it uses — and the
/// name each one was given in the page or form's <c>/Resources</c>.
/// </summary>
/// <remarks>
/// <para>A page's <c>/Resources</c> dictionary has five subdictionaries —
/// <c>/Font</c>, <c>/XObject</c>, <c>/ColorSpace</c>, <c>/Shading</c> and
/// <c>/Pattern</c> — keyed by the short names the content references.</para>
///
/// <para>Each value goes under a name chosen once, when it is added, and the
/// same name is returned however many times. Two resources are never given the
/// same one.</para>
/// </remarks>
public sealed class PdfResources
{
    /// <summary>
    /// Shared empty list returned by Entries until the first resource is added, so an unused set
    /// allocates no list of its own.
    /// </summary>
    private static readonly List<(PdfResource, PdfName)> NoEntries = [];
    /// <summary>The name given to a resource, by reference identity: two resources
    /// that are equal but not the same object still each get their own entry.</summary>
    private Dictionary<PdfResource, PdfName>? _names;

    /// <summary>Every resource and the name it was given, in the order added.</summary>
    private List<(PdfResource Resource, PdfName Name)>? _entries;

    /// <summary>How many names of each prefix have been given out, so that
    /// finding a free <c>/F3</c> is a lookup rather than a count from the start.</summary>
    private Dictionary<string, int>? _counters;

    /// <summary>
    /// Only read, never changed here: the names in each of its subdictionaries are skipped when a
    /// new name is handed out.
    /// </summary>
    private readonly PdfDictionary? _reserved;

    /// <summary>Names adopted from an existing dictionary: kept out of any name
    /// handed out afterwards.</summary>
    private HashSet<PdfName>? _adopted;

    /// <summary>
    /// Creates an empty set of resources. Names are handed out in the order
    /// resources are added, skipping any that the resources the new ones are
    /// meant to be merged with already use.
    /// </summary>
    /// <param name="reserved">Resources this set is to be merged with: a new
    /// resource is given a name none of them use, and two resources that differ
    /// are never given the same name.</param>
    public PdfResources(PdfDictionary? reserved = null) => _reserved = reserved;

    /// <summary>How many distinct resources have been added.</summary>
    public int Count => _entries?.Count ?? 0;

    /// <summary>Every resource and its name, in the order added. The order is
    /// stable, which matters because it fixes the names: a set's
    /// <c>/Resources</c> dictionary serialises identically every time.</summary>
    public IReadOnlyList<(PdfResource Resource, PdfName Name)> Entries => _entries ?? NoEntries;

    /// <summary>
    /// Returns the name a resource is drawn with, adding it first if it has not been.
    /// </summary>
    /// <remarks>
    /// The same resource always gets the same name, and resources are equal by
    /// reference, so handing out the same font or image object twice never adds
    /// it twice: two instances that draw the same image as both the left page
    /// and the right page share one XObject, not two.
    /// </remarks>
    /// <exception cref="ArgumentNullException"><paramref name="resource"/> is null.</exception>
    public PdfName GetName(PdfResource resource)
    {
        ArgumentNullException.ThrowIfNull(resource);
        // Recorded before the lookup, so a resource asked for again is seen again, not only the
        // first time.
        Recorder?.Add(resource);
        // Reference comparison: two distinct resources that compare equal still get separate
        // names.
        _names ??= new Dictionary<PdfResource, PdfName>(ReferenceEqualityComparer.Instance);
        if (_names.TryGetValue(resource, out var existing))
        {
            return existing;
        }

        // The name is chosen before anything is stored, so if choosing it throws, the resource is
        // not recorded.
        var name = NextName(resource);
        _names.Add(resource, name);
        (_entries ??= []).Add((resource, name));
        return name;
    }

    /// <summary>Whether a resource has been added, under the name <see cref="GetName"/> gave it.</summary>
    public bool Contains(PdfResource resource) => resource is not null && (_names?.ContainsKey(resource) ?? false);

    /// <summary>Sees each resource handed to <see cref="GetName"/>, even one already named.</summary>
    internal List<PdfResource>? Recorder { get; set; }

    /// <summary>
    /// Names a resource that is already named in an existing form's dictionary, so
    /// that the name continues to refer to that resource instead of being reused
    /// for a different one.
    /// </summary>
    /// <remarks>
    /// The name must be free in the whole dictionary: naming two different resources
    /// the same would make one of them unreachable, and this class has no way of
    /// retracting a name.
    /// </remarks>
    internal void Adopt(PdfResource resource, PdfName name)
    {
        _names ??= new Dictionary<PdfResource, PdfName>(ReferenceEqualityComparer.Instance);
        // A resource already named keeps its first name. The name passed here is then neither used
        // nor added to _adopted.
        if (_names.ContainsKey(resource))
        {
            return;
        }

        _names.Add(resource, name);
        (_entries ??= []).Add((resource, name));
        (_adopted ??= []).Add(name);
    }

    /// <summary>The next index not yet used with this prefix: <c>F1</c>, <c>F2</c>, …</summary>
    private PdfName NextName(PdfResource resource)
    {
        string prefix = resource.NamePrefix;
        // Reserved names are looked up in the subdictionary for the resource's kind, but the
        // counters are kept per prefix.
        var reserved = _reserved?.GetDictionary(PdfResource.CategoryName(resource.Kind));
        _counters ??= new Dictionary<string, int>(StringComparer.Ordinal);
        // An unseen prefix leaves counter at 0, so its first name ends in 1.
        _counters.TryGetValue(prefix, out var counter);
        while (true)
        {
            // Example: the counter for "F" is 2 and the reserved /Font has F3. F3 is skipped, F4
            // is returned and 4 is stored.
            counter++;
            // Invariant culture keeps the digits ASCII whatever the current culture is.
            var name = PdfName.Of(prefix + counter.ToString(System.Globalization.CultureInfo.InvariantCulture));
            if (reserved != null && reserved.ContainsKey(name))
            {
                continue;
            }
            if (_adopted?.Contains(name) == true)
            {
                continue;
            }
            // Stored only for the name returned. Skipped indices stay below the counter and are
            // never tried again.
            _counters[prefix] = counter;
            return name;
        }
    }
}
