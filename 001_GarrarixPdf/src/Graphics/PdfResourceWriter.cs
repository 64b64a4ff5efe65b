using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.Versioning;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Parsing;
using Garrarix.Pdf.Writing;

namespace Garrarix.Pdf.Graphics;

/// <summary>
/// Writes reusable graphics objects into indirect objects. The same value always
/// returns the same reference, so resources shared between pages are written once.
/// </summary>
public sealed class PdfResourceWriter
{
    private readonly Func<PdfObject, PdfReference> _add;
    /// <summary>
    /// Reference identity: equal but distinct values are written as separate objects.
    /// </summary>
    private readonly Dictionary<PdfGraphicsObject, PdfReference> _written
        = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Values whose CreateObject is still running. Seeing one again means it is being written from
    /// inside itself.
    /// </summary>
    private readonly HashSet<PdfGraphicsObject> _inProgress = new(ReferenceEqualityComparer.Instance);

    /// <summary>Writes objects into the given set of indirect objects.</summary>
    public PdfResourceWriter(PdfIndirectObjects objects)
    {
        ArgumentNullException.ThrowIfNull(objects);
        _add = objects.Add;
    }

    /// <summary>Writes objects through a callback, so a page can number them and
    /// collect its annotations while its resources are written.</summary>
    public PdfResourceWriter(Func<PdfObject, PdfReference> addObject)
    {
        ArgumentNullException.ThrowIfNull(addObject);
        _add = addObject;
    }

    /// <summary>Whether form, pattern and image content streams are compressed. On by default.</summary>
    public bool CompressStreams { get; init; } = true;

    /// <summary>Supplies the indirect reference to a resource instead of writing
    /// it, so resources written elsewhere are shared rather than repeated.</summary>
    internal Func<PdfGraphicsObject, PdfReference?>? Defer { get; init; }

    /// <summary>How stream contents are compressed. <see cref="CompressionLevel.Optimal"/> by default.</summary>
    public CompressionLevel CompressionLevel { get; init; } = CompressionLevel.Optimal;

    /// <summary>The number of values written so far.</summary>
    public int WrittenCount => _written.Count;

    internal bool TryGetWritten(PdfGraphicsObject value, [NotNullWhen(true)] out PdfReference? reference)
        => _written.TryGetValue(value, out reference);

    /// <summary>Drops remembered references to objects <paramref name="objects"/> no longer holds,
    /// so a removed object's number is not handed back as a resource.</summary>
    internal int ForgetRemoved(PdfIndirectObjects objects)
    {
        List<PdfGraphicsObject>? removed = null;
        foreach (var (value, reference) in _written)
        {
            // Collected first and removed afterwards, because removing from a dictionary while
            // enumerating it throws.
            if (!objects.Contains(reference.Id.Number))
            {
                (removed ??= []).Add(value);
            }
        }
        foreach (var value in removed ?? [])
        {
            _written.Remove(value);
        }
        return removed?.Count ?? 0;
    }

    /// <summary>
    /// Writes the object and returns a reference to it. Writing the same value
    /// twice returns the same reference; a reference to an object already written
    /// is returned as is.
    /// </summary>
    /// <exception cref="InvalidOperationException">The object refers, directly or not, to itself: for
    /// example a form that draws itself, or a tiling pattern whose content draws a form somewhere
    /// in it that draws the pattern.</exception>
    public PdfReference Write(PdfGraphicsObject value)
    {
        ArgumentNullException.ThrowIfNull(value);
        if (value is PdfSoftMask { IsNone: true })
        {
            throw new ArgumentException("PdfSoftMask.None is the name /None, not an object; write it inline (as PdfExtGState does).", nameof(value));
        }
        // Checked before Defer, so Defer is asked about a value at most once. Whatever it returns,
        // the reference is then cached.
        if (_written.TryGetValue(value, out var reference))
        {
            return reference;
        }
        if (Defer?.Invoke(value) is { } existing)
        {
            _written.Add(value, existing);
            return existing;
        }
        // Add fails only when this value is already being written further up the call stack.
        if (!_inProgress.Add(value))
        {
            throw new InvalidOperationException($"The {value.GetType().Name} refers to itself, for example a form that draws itself.");
        }
        try
        {
            // CreateObject may call Write for the objects it refers to. Those pass through _add
            // before this one does.
            var created = _add(value.CreateObject(this));
            // Cached only on success. If CreateObject throws, nothing is cached and a later call
            // tries again.
            _written.Add(value, created);
            return created;
        }
        finally
        {
            // Runs even on a throw, so a failed write does not make the next attempt report a
            // cycle that does not exist.
            _inProgress.Remove(value);
        }
    }

    /// <summary>
    /// Writes the resources dictionary: one subdictionary per resource kind,
    /// each mapping the name a resource was given to the object it refers to.
    /// </summary>
    public PdfDictionary WriteResources(PdfResources resources)
    {
        ArgumentNullException.ThrowIfNull(resources);
        PdfDictionary resourcesDictionary = [];
        MergeResources(resourcesDictionary, resources);
        return resourcesDictionary;
    }

    /// <summary>Writes a canvas's content as a stream, compressed unless <see cref="CompressStreams"/> is off.</summary>
    public PdfReference WriteContent(PdfCanvas canvas)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        canvas.EnsureComplete();
        return _add(CreateStream([], canvas.Content.Span));
    }

    /// <summary>Creates a stream with <paramref name="dictionary"/> as its entries, compressing the data
    /// with Flate and stating it, unless the dictionary already says how the data must be encoded.</summary>
    public PdfStream CreateStream(PdfDictionary dictionary, ReadOnlySpan<byte> data)
    {
        ArgumentNullException.ThrowIfNull(dictionary);
        // A stream whose dictionary already names a filter is stored as given. Empty data gets no
        // /Filter entry.
        if (!CompressStreams || dictionary.ContainsKey(PdfName.Filter) || data.Length == 0)
        {
            return new PdfStream(dictionary, data.ToArray());
        }
        byte[] compressed = RatioCappedDeflate.Compress(data, CompressionLevel, PdfLimits.Default);
        // This changes the caller's dictionary: it gains /Filter.
        dictionary[PdfName.Filter] = PdfName.FlateDecode;
        return new PdfStream(dictionary, compressed);
    }

    /// <summary>Names a colour space the way a colour operator addresses it: a space with a direct
    /// name by that name, anything else by a reference to the written colour space.</summary>
    public PdfObject WriteColorSpace(PdfColorSpace colorSpace)
    {
        ArgumentNullException.ThrowIfNull(colorSpace);
        // A space with a direct name is never written as an indirect object.
        PdfObject? name = colorSpace.DirectName;
        return name ?? Write(colorSpace);
    }

    /// <summary>Refuses a merge that would map a name that is already taken to a different resource,
    /// writing nothing.</summary>
    internal void CheckMerge(PdfDictionary target, PdfResources resources)
    {
        // Every entry is checked before anything is written. A taken name is accepted only if this
        // writer already wrote the same resource to the very reference found there.
        foreach (var (resource, name) in resources.Entries)
        {
            var category = PdfResource.CategoryName(resource.Kind);
            if (target.GetDictionary(category)?[name] is { } existing
                && (existing is not PdfReference reference
                    || !_written.TryGetValue(resource, out var written)
                    || !written.Equals(reference)))
            {
                throw new InvalidOperationException($"The resource name /{name} is already used under /{category}. Create the canvas with the existing resources as reserved names.");
            }
        }
    }

    /// <summary>Writes a set's resources and returns each one's category, name and reference, in the
    /// order it was added.</summary>
    internal List<(PdfName Category, PdfName Name, PdfReference Reference)> WriteAll(PdfResources resources)
    {
        List<(PdfName, PdfName, PdfReference)> written = new(resources.Count);
        foreach (var (resource, name) in resources.Entries)
        {
            // A resource already written returns its cached reference, so a repeat adds no new
            // object.
            written.Add((PdfResource.CategoryName(resource.Kind), name, Write(resource)));
        }
        return written;
    }

    /// <summary>
    /// Adds a canvas's resources to a page's <c>/Resources</c>. A name that is
    /// already used for a different resource is refused, because silently
    /// replacing it would repaint every page that used the old font or image.
    /// </summary>
    internal void MergeResources(PdfDictionary target, PdfResources resources)
    {
        // Each resource is written before its name is checked. Entries earlier in the list are
        // already in target when a clash throws. CheckMerge refuses a clash without writing.
        foreach (var (resource, name) in resources.Entries)
        {
            var category = PdfResource.CategoryName(resource.Kind);
            var subdictionary = target.GetDictionary(category);
            if (subdictionary == null)
            {
                // Created only when needed, so only categories in use appear.
                subdictionary = [];
                target[category] = subdictionary;
            }
            var reference = Write(resource);
            // The same name already mapped to the same reference is accepted, so merging a set a
            // second time changes nothing.
            if (subdictionary[name] is { } existing
                && (existing is not PdfReference existingReference || !existingReference.Equals(reference)))
            {
                throw new InvalidOperationException($"The resource name /{name} is already used under /{category}. Create the canvas with the existing resources as reserved names.");
            }
            subdictionary[name] = reference;
        }
    }
}
