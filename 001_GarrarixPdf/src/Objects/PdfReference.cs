namespace Garrarix.Pdf.Objects;

/// <summary>
/// A reference to an indirect object (<c>n g R</c>). It resolves through the resolver it was
/// parsed or made with; without one it resolves to null.
/// </summary>
public sealed class PdfReference : PdfObject, IEquatable<PdfReference>
{
    /// <summary>Creates a reference to <paramref name="id"/>, followed through <paramref name="resolver"/>.</summary>
    public PdfReference(PdfObjectId id, IPdfObjectResolver? resolver = null)
    {
        Id = id;
        Resolver = resolver;
    }

    /// <summary>The object this reference names.</summary>
    public PdfObjectId Id { get; }

    /// <summary>What the reference is followed through, if anything.</summary>
    public IPdfObjectResolver? Resolver { get; }

    /// <inheritdoc />
    public override PdfObjectKind Kind => PdfObjectKind.Reference;

    /// <summary>The object named, followed through chains of references; null when it cannot be found.</summary>
    public override PdfObject Resolve()
    {
        PdfObject value = this;
        // A reference to a reference is followed a bounded number of times, so a loop of them ends.
        for (var hops = 0; value is PdfReference reference && hops < 32; hops++)
            value = reference.Resolver?.Resolve(reference.Id) ?? PdfNull.Instance;
        return value is PdfReference ? PdfNull.Instance : value;
    }

    /// <inheritdoc />
    public bool Equals(PdfReference? other) => other is not null && other.Id == Id;

    /// <inheritdoc />
    public override bool Equals(object? obj) => obj is PdfReference other && Equals(other);

    /// <inheritdoc />
    public override int GetHashCode() => Id.GetHashCode();

    /// <inheritdoc />
    public override string ToString() => $"{Id.Number} {Id.Generation} R";
}
