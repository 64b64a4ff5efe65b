using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Garrarix.Pdf;
using Garrarix.Pdf.Designer.Rendering;
using Garrarix.Pdf.Layout;
using Garrarix.Pdf.Templates;
using Avalonia;
using Avalonia.Media;

namespace Garrarix.Pdf.Designer.Services;

/// <summary>
/// Renders a template through the same engine that produces the exported PDF.
/// </summary>
public sealed class TemplatePreview(DesignerFonts? fonts) : ITemplatePreview
{
    /// <summary>
    /// Creates a preview that adds no fonts of the designer, the faces a template names
    /// having to be mapped by the document itself.
    /// </summary>
    public TemplatePreview()
        : this(null)
    {
    }

    /// <inheritdoc />
    public async Task<PreviewResult> RenderAsync(PreviewRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        var template = await ParseAsync(request, cancellationToken).ConfigureAwait(false);
        var problems = template.Diagnostics
            .Select(d => ToProblem(d, request.Name))
            .ToList();
        if (template.HasErrors)
        {
            return new PreviewResult([], problems.ConvertAll(p => p.ToString()))
            {
                Problems = problems
            };
        }

        return await Task.Run(() =>
        {
            ComposedDocument composed;
            TemplateSourceMap? map;
            try
            {
                composed = template.Render(request.Data ?? EmptyData,
                    CultureInfo.InvariantCulture, out map);
            }
            catch (TemplateException ex)
            {
                problems.AddRange((ex.Diagnostics.Count > 0
                        ? ex.Diagnostics.Select(d => ToProblem(d, request.Name)).ToList()
                        : [new PreviewDiagnostic(PreviewSeverity.Error, string.Empty, ex.Message,
                            Math.Max(0, ex.Line), Math.Max(0, ex.Column))])
                    .Select(p => p with { Severity = PreviewSeverity.Error }));
                return new PreviewResult([], problems.ConvertAll(p => p.ToString())) { Problems = problems };
            }

            var source = Decode(request.Source);
            var pages = PageSceneBuilder.Build(composed, cancellationToken);
            IPreviewSourceMap? locations = null;
            var placed = PlacedSourceMap.MayHavePlaced(source);
            try
            {
                IPreviewSourceMap widgets = new SourceMap(map, composed.Layout());
                if (placed)
                {
                    widgets = new PlacedSourceMap(widgets, source);
                }
                locations = new TableSourceMap(widgets, source, pages);
                if (PictureSourceMap.MayHavePictures(source))
                {
                    locations = new PictureSourceMap(locations, source, pages);
                }
                if (FormFieldSourceMap.HasWidgets(pages))
                {
                    locations = new FormFieldSourceMap(locations, source, pages);
                }
            }
            catch (InvalidOperationException)
            {
                // The template cannot be located again, so that its regions keep no
                // designer overlays.
            }
            if (locations is not null && placed)
            {
                problems.AddRange(PlacedOverlaps.Find(source, locations, pages));
            }
            problems.AddRange(EmptyPageBreaks.Find(source));
            if (request.StandIns.Count > 0 || (request.ShowDesignMarks && locations is not null))
            {
                AddDesignMarks(pages, request, locations);
            }
            problems.AddRange(composed.Diagnostics.Select(
                d => new PreviewDiagnostic(PreviewSeverity.Warning, string.Empty, d.Message, 0, 0)));
            return new PreviewResult(pages, problems.ConvertAll(p => p.ToString()))
            {
                Problems = problems,
                SourceMap = locations
            };
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<byte[]> ExportPdfAsync(PreviewRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        var template = await ParseAsync(request, cancellationToken).ConfigureAwait(false);
        if (template.HasErrors)
        {
            throw new InvalidOperationException("The template has errors: "
                                                + template.Diagnostics
                                                    .First(d => d.Severity == TemplateSeverity.Error));
        }

        return await Task.Run(
                () => template.Render(request.Data ?? EmptyData, CultureInfo.InvariantCulture).ToArray(),
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Attaches the editor overlays to the pages: the frames of its containers and the
    /// marks of its stand-in fields.
    /// </summary>
    private static void AddDesignMarks(IReadOnlyList<PageScene> pages, PreviewRequest request,
        IPreviewSourceMap? sourceMap)
    {
#pragma warning disable MA0004
        var frames = request.ShowDesignMarks && sourceMap is not null
            ? DesignMarks.FindFrames(Decode(request.Source), sourceMap)
            : new Dictionary<int, List<DesignMark>>();
#pragma warning restore MA0004
        foreach (var scene in pages)
        {
            var marks = new List<DesignMark>();
            if (frames.TryGetValue(scene.Number, out var framed))
            {
                marks.AddRange(framed);
            }
            marks.AddRange(DesignMarks.FindChips(scene.Glyphs, request.StandIns)
                .Select(rect => new DesignMark(DesignMarkKind.Field, rect, string.Empty)));
            scene.Marks = marks;
        }
    }

    /// <summary>
    /// Decodes the bytes of a template source, without their byte order mark.
    /// </summary>
    public static string Decode(byte[] source)
    {
        ArgumentNullException.ThrowIfNull(source);
        using var reader = new StreamReader(new MemoryStream(source, writable: false),
            encoding: System.Text.Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// An empty data set, so that a template without bound text can be previewed.
    /// </summary>
    private static readonly JsonElement EmptyData = JsonDocument.Parse("{}").RootElement.Clone();

    /// <summary>
    /// Joins two font hooks, either one being optional.
    /// </summary>
    private static Action<IFontSet>? Combine(Action<IFontSet>? designer, Action<IFontSet>? catalog)
    {
        return designer is null
            ? catalog
            : catalog is null
                ? designer
                : set =>
                {
                    designer(set);
                    catalog(set);
                };
    }

    /// <summary>
    /// Parses the written template, whose companions and resources are made available.
    /// </summary>
    private Task<Template> ParseAsync(PreviewRequest request, CancellationToken cancellationToken)
    {
        var resolver = new InMemoryTemplateResolver();
        foreach (var (name, source) in request.Companions)
        {
            resolver.AddTemplate(name, source);
        }
        foreach (var (name, content) in request.Resources)
        {
            resolver.AddResource(name, content);
        }

        var options = new TemplateOptions
        {
            Resolver = resolver,
            Fonts = Combine(fonts is null ? null : new Action<IFontSet>(fonts.Apply), request.Fonts)
        };
        return new TemplateEngine(options).ParseAsync(Decode(request.Source), request.Name, cancellationToken);
    }

    /// <summary>
    /// Converts a template diagnostic into a preview problem.
    /// </summary>
    private static PreviewDiagnostic ToProblem(TemplateDiagnostic diagnostic, string name)
    {
        var severity = diagnostic.Severity == TemplateSeverity.Error
            ? PreviewSeverity.Error
            : PreviewSeverity.Warning;
        var code = diagnostic.Code ?? string.Empty;
        var template = diagnostic.Template;
        if (template is { Length: > 0 } && template != name && diagnostic.Line > 0)
        {
            var qualified = string.Create(CultureInfo.InvariantCulture,
                $"In {template}, line {diagnostic.Line}: ") + diagnostic.Message;
            return new PreviewDiagnostic(severity, code, qualified, 0, 0);
        }
        return new PreviewDiagnostic(severity, code, diagnostic.Message,
            Math.Max(0, diagnostic.Line), Math.Max(0, diagnostic.Column));
    }

    /// <summary>
    /// Reads the areas of the source map of a rendered template.
    /// </summary>
    private sealed class SourceMap(TemplateSourceMap map, LayoutResult layout) : IPreviewSourceMap
    {
        public IReadOnlyList<PageBox> Locate(SourcePosition position)
        {
            return position.Line <= 0 || position.Column <= 0
                ? Array.Empty<PageBox>()
                : map.Locate(layout, position.Line, position.Column)
                    .Select(f => new PageBox(f.PageNumber, f.Bounds.X, f.Bounds.Y,
                        f.Bounds.Width, f.Bounds.Height))
                    .ToList();
        }

        public SourcePosition? HitTest(int pageNumber, double x, double y)
        {
            if (pageNumber < 1 || pageNumber > layout.PageCount)
            {
                return null;
            }
            var element = map.HitTest(layout, pageNumber, x, y);
            return element is null || element.Template is not null && element.Template != map.Template
                ? null
                : new SourcePosition(element.Line, element.Column);
        }
    }
}
