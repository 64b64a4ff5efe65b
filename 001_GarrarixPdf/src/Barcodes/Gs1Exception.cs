namespace Garrarix.Pdf.Barcodes;

using System;

/// <summary>
/// A GS1 Application Identifier or an element string is wrong. Thrown when composing, and
/// carries the Application Identifier it is wrong about, when there is one.
/// </summary>
public sealed class Gs1Exception : ArgumentException
{
    /// <summary>Initializes a new instance of the <see cref="Gs1Exception" /> class.</summary>
    public Gs1Exception()
    {
    }

    /// <summary>Initializes a new instance of the <see cref="Gs1Exception" /> class.</summary>
    /// <param name="message"><para>The message.</para><para>Example '<c>A batch or lot needs a primary key.</c>'.</para></param>
    public Gs1Exception(string message) : base(message)
    {
    }

    /// <summary>Initializes a new instance of the <see cref="Gs1Exception" /> class.</summary>
    /// <param name="message"><para>The message.</para><para>Example '<c>A batch or lot needs a primary key.</c>'.</para></param>
    /// <param name="innerException"><para>The inner exception.</para><para>Example '<c>new FormatException()</c>'.</para></param>
    public Gs1Exception(string message, Exception innerException) : base(message, innerException)
    {
    }

    /// <summary>Initializes a new instance of the <see cref="Gs1Exception" /> class.</summary>
    /// <param name="ai"><para>The Application Identifier.</para><para>Example '<c>10</c>'.</para></param>
    /// <param name="message"><para>The message.</para><para>Example '<c>A batch or lot needs a primary key.</c>'.</para></param>
    public Gs1Exception(string? ai, string message) : base(message) => this.Ai = ai;

    /// <summary>Gets the Application Identifier the exception is about, or null when it is the whole element string.</summary>
    /// <example><c>10</c> for '<c>A batch or lot needs a primary key.</c>', and <c>null</c> for '<c>A GS1 element string needs at least one element.</c>'</example>
    public string? Ai { get; }
}
