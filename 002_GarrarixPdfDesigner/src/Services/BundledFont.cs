using System;
using System.IO;

namespace Garrarix.Pdf.Designer.Services;

/// <summary>A face shipped with the Designer.</summary>
/// <param name="Open">Opens the face's bytes; a stream the caller disposes.</param>
public sealed record BundledFont(string Family, string FileName, Func<Stream> Open);
