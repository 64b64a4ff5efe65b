using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Garrarix.Pdf.Files;
using Garrarix.Pdf.Templates.Css;

namespace Garrarix.Pdf.Templates;

/// <summary>
/// Compiles XML or JSON templates, inline or by name, together with what they include
/// and extend. The engine is thread-safe; templates loaded by name are cached per engine.
/// </summary>
public sealed class TemplateEngine
{
    private readonly TemplateSources _sources;

    // Cached by name and version. Several callers fill one engine at once, so the
    // cache is concurrent: a miss may be compiled twice, and the first to be added
    // stays cached.
    private readonly ConcurrentDictionary<(string Name, string? Version), Template> _cache =
        new();

    // What each cached template was read through, so a change to it evicts it and
    // everything that includes it.
    private readonly ConcurrentDictionary<(string Name, string? Version), IReadOnlySet<string>>
        _dependencies = new();

    /// <summary>Compiles templates. The options are fixed for the engine's life.</summary>
    public TemplateEngine( TemplateOptions? options = null )
    {
        Options = options ?? new TemplateOptions();
        _sources = new TemplateSources( Options );
    }

    /// <summary>The options the engine was created with. They do not change.</summary>
    public TemplateOptions Options { get; }

    /// <summary>
    /// Compiles the text given, as a template with no name to load others by
    /// and no source to retrieve.
    /// </summary>
    /// <param name="source">The XML template.</param>
    /// <param name="name">
    ///   The name to report diagnostics by. Leave it unset and they are reported as
    ///   <c>&lt;inline&gt;</c>.
    /// </param>
    public Template Parse( string source, string? name = null )
    {
        ArgumentNullException.ThrowIfNull( source );
        var task = BuildAsync( source, name, null, null, true, CancellationToken.None );
        if ( task.IsCompleted )
        {
            return task.GetAwaiter().GetResult();
        }
        // Blocking here needs another thread to complete the task, and in the browser
        // and on WASI there is none.
        if ( OperatingSystem.IsBrowser() || OperatingSystem.IsWasi() )
        {
            throw new InvalidOperationException(
                "The resolver completes asynchronously, and waiting for it here would block "
                + "the only thread. Use ParseAsync in the browser and on WASI." );
        }
        return task.AsTask().GetAwaiter().GetResult();
    }

    /// <summary>
    /// Compiles the text given, as a template with no name to load others by
    /// and no source to retrieve.
    /// </summary>
    /// <param name="source">The XML template.</param>
    /// <param name="name">
    ///   The name to report diagnostics by. Leave it unset and they are reported as
    ///   <c>&lt;inline&gt;</c>.
    /// </param>
    /// <param name="cancellationToken">Cancels the fetching of what the template includes.</param>
    public async Task<Template> ParseAsync(
        string source, string? name = null, CancellationToken cancellationToken = default )
    {
        ArgumentNullException.ThrowIfNull( source );
        return await BuildAsync( source, name, null, null, false, cancellationToken )
            .ConfigureAwait( false );
    }

    /// <summary>
    /// Compiles a template that has already been read.
    /// </summary>
    /// <remarks>
    /// A rewrite extension hands one over after changing it, instead of the text.
    /// Intended for implementing rewrite extensions, not for application code.
    /// </remarks>
    [EditorBrowsable( EditorBrowsableState.Never )]
    public Template FromTree( TemplateTree tree )
    {
        ArgumentNullException.ThrowIfNull( tree );
        var diagnostics = new List<TemplateDiagnostic>();
        var root = tree.Consume( Options.Limits, diagnostics );
        var task = CompileAsync(
            root, tree.SourceLength, tree.Name, null, null, null, diagnostics, true,
            CancellationToken.None );
        if ( task.IsCompleted )
        {
            return task.GetAwaiter().GetResult();
        }
        // See Parse: the resolver completes asynchronously and nothing here can wait.
        if ( OperatingSystem.IsBrowser() || OperatingSystem.IsWasi() )
        {
            throw new InvalidOperationException(
                "The resolver completes asynchronously, and waiting for it here would block "
                + "the only thread. Use FromTreeAsync in the browser and on WASI." );
        }
        return task.AsTask().GetAwaiter().GetResult();
    }

    /// <summary>
    /// Compiles a template that has already been read.
    /// </summary>
    /// <remarks>
    /// A rewrite extension hands one over after changing it, instead of the text.
    /// Intended for implementing rewrite extensions, not for application code.
    /// </remarks>
    [EditorBrowsable( EditorBrowsableState.Never )]
    public async Task<Template> FromTreeAsync(
        TemplateTree tree, CancellationToken cancellationToken = default )
    {
        ArgumentNullException.ThrowIfNull( tree );
        var diagnostics = new List<TemplateDiagnostic>();
        var root = tree.Consume( Options.Limits, diagnostics );
        return await CompileAsync(
            root, tree.SourceLength, tree.Name, null, null, null, diagnostics, false,
            cancellationToken ).ConfigureAwait( false );
    }

    /// <summary>
    /// Compiles the template with the name given, as an application fetches it.
    /// </summary>
    /// <param name="name">The template's name.</param>
    /// <param name="version">
    ///   The version, or <c>null</c> for the base version the application carries.
    /// </param>
    public async Task<Template> LoadAsync(
        string name, string? version = null, CancellationToken cancellationToken = default )
    {
        ArgumentException.ThrowIfNullOrEmpty( name );
        if ( _cache.TryGetValue( (name, version), out var cached ) )
        {
            return cached;
        }
        var source = await _sources.GetTemplateAsync( name, version, false, cancellationToken )
            .ConfigureAwait( false );
        if ( source is null )
        {
            throw new FileNotFoundException(
                Capitalized( _sources.Name ) + " has no template named '" + name + "'"
                + ( version is null ? "." : " in version '" + version + "'." ), name );
        }
        var dependencies = new HashSet<string>( StringComparer.Ordinal );
        var compiled = await BuildAsync(
            source, name, version, dependencies, false, cancellationToken ).ConfigureAwait( false );
        _dependencies[(name, version)] = dependencies;
        return _cache.GetOrAdd( (name, version), compiled );
    }

    /// <summary>
    /// Forgets the compiled template with the name given and everything that includes it,
    /// so the next <see cref="LoadAsync(string, string?, CancellationToken)"/> recompiles
    /// it from the source.
    /// </summary>
    /// <param name="name">The template's name.</param>
    /// <param name="version">The version the compiled copy answers for.</param>
    public void Invalidate( string name, string? version = null )
    {
        ArgumentNullException.ThrowIfNull( name );
        // The templates that include this one, through any chain of includes.
        var dirty = new Queue<string>();
        dirty.Enqueue( name );

        var dirtied = new HashSet<string>( StringComparer.Ordinal ) { name };
        while ( dirty.TryDequeue( out var changed ) )
        {
            _cache.TryRemove( (changed, version), out _ );
            _dependencies.TryRemove( (changed, version), out _ );

            foreach ( var ((other, defined), read) in _dependencies )
            {
                if ( defined == version && read.Contains( changed ) && dirtied.Add( other ) )
                {
                    dirty.Enqueue( other );
                }
            }
        }
    }

    private static string Capitalized( string text ) => char.ToUpperInvariant( text[0] ) + text[1..];

    private async ValueTask<Template> BuildAsync(
        string source, string? name, string? version, HashSet<string>? dependencies, bool sync,
        CancellationToken cancellationToken )
    {
        var diagnostics = new List<TemplateDiagnostic>();

        // The same template, written in JSON: read it into the element tree the rest of
        // the compiler walks. Positions map back through `map` to the JSON itself, so
        // diagnostics point at the file the author edits.
        TemplateJsonMap? map = null;
        if ( TemplateJson.LooksLikeJson( source ) )
        {
            if ( source.Length > Options.Limits.MaxTemplateCharacters )
            {
                diagnostics.Add( new( TemplateSeverity.Error, "AXT0002",
                    $"The template has {source.Length} characters, more than the limit of "
                    + $"{Options.Limits.MaxTemplateCharacters} "
                    + "(TemplateLimits.MaxTemplateCharacters).", 0, 0, name ) );
                return new( name, version, null, diagnostics, Options );
            }
            try
            {
                map = TemplateJsonMap.Read( source.AsSpan().TrimStart( '\uFEFF' ).ToString() );
                source = TemplateJson.ToAxt( source, map );
            }
            catch ( Exception ex ) when ( ex is FormatException or ArgumentException )
            {
                diagnostics.Add( new( TemplateSeverity.Error, "AXT0004", ex.Message, 0, 0, name ) );
                return new( name, version, null, diagnostics, Options );
            }
        }

        var root = XmlTree.Parse( source, name, Options.Limits, diagnostics );
        return await CompileAsync(
            root, source.Length, name, version, dependencies, map, diagnostics, sync,
            cancellationToken ).ConfigureAwait( false );
    }

    private async ValueTask<Template> CompileAsync(
        XElement? root, long length, string? name, string? version, HashSet<string>? dependencies,
        TemplateJsonMap? jsonMap, List<TemplateDiagnostic> diagnostics, bool sync, CancellationToken cancellationToken )
    {
        // Every reference in the tree is resolved against the template's own name first.
        // Inheritance then copies resolved elements and the later stages see values that
        // are already full names. Templates fetched later are resolved against their own
        // names.
        var rewritten = new HashSet<XElement>( ReferenceEqualityComparer.Instance );
        if ( root is not null )
        {
            ResolveReferences( root, name, rewritten );
        }

        // An inheriting template becomes the chain it names, merged before anything is
        // fetched, so what the base templates provide is fetched with the rest. A chain
        // that fails is dropped: it said nothing the consumer could run, and reporting
        // both the copies and the chain that produced them buries the one that matters.
        if ( root is { Name: "document" } && root.Attribute( "extends" ) is not null )
        {
            var errors = diagnostics.Count;
            (root, var merged) = await ExtendAsync(
                root, name, version, new() { name ?? "" }, rewritten, diagnostics,
                dependencies, sync, cancellationToken ).ConfigureAwait( false );
            length += merged;
            if ( diagnostics.Skip( errors ).Any( d => d.Severity == TemplateSeverity.Error ) )
            {
                root = null;
            }
        }

        CompiledTemplate? compiled = null;
        if ( root is not null )
        {
            // Everything the template asks for is fetched before a single command is
            // compiled, so that compiling can stay synchronous. The dependencies are
            // recorded for every reference, fetched or not: one that failed is a reference
            // all the same, and a change to it must evict this template.
            var resources = new Resources { DocumentName = name, SourceName = _sources.Name };
            await FetchAsync( root, resources, version, 0, rewritten, diagnostics, sync,
                cancellationToken ).ConfigureAwait( false );
            dependencies?.UnionWith( resources.Includes.Keys );
            dependencies?.UnionWith( resources.Stylesheets.Keys );
            compiled = Compiler.Compile( root, Options, resources, diagnostics, length );
        }

        // Diagnostics carry positions in the AXT the compiler works on; report them
        // against the JSON the author sees.
        if ( jsonMap is not null )
        {
            for ( int i = 0; i < diagnostics.Count; i++ )
            {
                var d = diagnostics[i];
                if ( d is not null && d.Line > 0 && d.Template == name )
                {
                    var (line, column) = jsonMap.ToJson( d.Line, d.Column );
                    diagnostics[i] = d with { Line = line, Column = column };
                }
            }
        }

        return new Template( name, version, compiled, diagnostics, Options );
    }

    // Extends one template with the one it names and everything that one extends,
    // into a single element for the compiler. `chain` is the templates extended so far,
    // child first, kept to spot a circular extends and to bound its depth; `rewritten`
    // holds the elements whose references are already resolved; `diagnostics` is where
    // the chain's own problems are reported.
    private async ValueTask<(XElement? Template, long Added)> ExtendAsync(
        XElement child, string? childName, string? version, List<string> chain,
        HashSet<XElement> rewritten, List<TemplateDiagnostic> diagnostics,
        HashSet<string>? dependencies, bool sync, CancellationToken cancellationToken )
    {
        void Report( SourcePos at, string code, string message ) =>
            diagnostics.Add( new( TemplateSeverity.Error, code, message, at.Line,
                at.Column, at.Template ) );

        var extends = child.Attribute( "extends" )!;
        var written = extends.Value.Trim();
        var baseName = written.Length == 0 ? written : PdfFileReference.Resolve( written, childName );
        var position = extends.ValuePos;
        if ( baseName.Length == 0 )
        {
            Report( position, "AXT0106", "extends needs the name of a base template." );
            return (null, 0);
        }
        // The base is a dependency as well, so a change to it evicts this template's
        // merged copy.
        dependencies?.Add( baseName );

        // A template the chain has already extended.
        if ( chain.Contains( baseName ) )
        {
            Report( position, "AXT0141", $"extends=\"{baseName}\" extends itself: {string.Join( " → ", chain.Where( c => c.Length > 0 ).Append( baseName ) )}." );
            return (null, 0);
        }
        if ( chain.Count > Options.Limits.MaxIncludeDepth )
        {
            Report( position, "AXT0141", $"Templates extend each other more than {Options.Limits.MaxIncludeDepth} levels deep (TemplateLimits.MaxIncludeDepth)." );
            return (null, 0);
        }

        string? source;
        try
        {
            var task = _sources.GetTemplateAsync( baseName, version, sync, cancellationToken );
            source = await task.ConfigureAwait( false );
        }
        // A source that exists but cannot be read, as opposed to AXT0140 below, which
        // says there is no such template.
        catch ( Exception ex ) when ( ex is IOException || ex is UnauthorizedAccessException || ex is NotSupportedException )
        {
            Report( position, "AXT0124", "The base template '" + baseName + "' could not be read: " + ex.Message );
            return (null, 0);
        }
        if ( source is null )
        {
            Report( position, "AXT0140", Capitalized( _sources.Name ) + " has no template named '" + baseName + "' to extend." );
            return (null, 0);
        }
        var parsed = ParseSource( source, baseName, diagnostics );
        if ( parsed is null )
        {
            return (null, 0);
        }
        ResolveReferences( parsed, baseName, rewritten );

        // A base template must itself be a <document>.
        if ( parsed.Name != "document" || ( parsed.Namespace.Length > 0 && parsed.Namespace != "urn:garrarix:pdf:template:1" ) )
        {
            Report( parsed.Pos, "AXT0145", "A base template has <document> as its root, not <" + parsed.Name + ">." );
            return (null, 0);
        }

        // What a template inherits counts toward the expanded length, as the text it adds.
        var added = (long)source.Length;
        if ( parsed.Attribute( "extends" ) is not null )
        {
            chain.Add( baseName );
            var (inherited, alsoAdded) = await ExtendAsync(
                parsed, baseName, version, chain, rewritten, diagnostics, dependencies, sync,
                cancellationToken ).ConfigureAwait( false );
            if ( inherited is null )
            {
                return (null, 0);
            }
            parsed = inherited;
            added += alsoAdded;
        }

        var merged = TemplateInheritance.Merge( child, parsed, baseName, Options.Elements, diagnostics, out var mergedLength );
        added += mergedLength;
        if ( added > Options.Limits.MaxExpandedCharacters )
        {
            Report( position, "AXT0134", $"With its base templates and slot fills expanded, the template has more than {Options.Limits.MaxExpandedCharacters} characters (TemplateLimits.MaxExpandedCharacters); the base '{baseName}' repeats its slots too often." );
            return (null, 0);
        }
        return (merged, added);
    }

    // One template, XML or JSON, as the text an include hands out. A syntax error is
    // reported against the template it came from.
    private XElement? ParseSource( string text, string name, List<TemplateDiagnostic> diagnostics )
    {
        if ( TemplateJson.LooksLikeJson( text ) )
        {
            try
            {
                text = TemplateJson.ToAxt( text );
            }
            catch ( FormatException ex )
            {
                diagnostics.Add( new( TemplateSeverity.Error, "AXT0004", ex.Message, 0, 0, name ) );
                return null;
            }
        }
        return XmlTree.Parse( text, name, Options.Limits, diagnostics );
    }

    // Resolves each file reference against the template it is written in, writing the
    // result back into the tree, so inheritance, includes and fetching all see one spelling.
    private static void ResolveReferences( XElement element, string? documentName, HashSet<XElement> rewritten )
    {
        if ( !rewritten.Add( element ) )
        {
            return;
        }
        var attribute = element.Name switch
        {
            "include" or "image" or "inline" or "chart-theme" or "attachment" => "src",
            "link" when element.Attribute( "rel" )?.Value.Trim() is "stylesheet" => "href",
            _ => null,
        };
        if ( attribute is not null )
        {
            var index = element.Attributes.FindIndex( a => a.Namespace.Length == 0 && a.Name == attribute );
            if ( index >= 0 )
            {
                var value = element.Attributes[index].Value.Trim();
                if ( value.Length > 0 && value.AsSpan().IndexOfAny( [ '{', '}' ] ) < 0 )
                {
                    element.Attributes[index] = element.Attributes[index]
                        with { Value = PdfFileReference.Resolve( value, documentName ) };
                }
            }
        }
        foreach ( var child in element.Children.OfType<XElement>() )
        {
            ResolveReferences( child, documentName, rewritten );
        }
    }

    // Everything the template asks for that needs reading before it compiles: the
    // templates its includes name, images and other asset references wherever they
    // appear in the tree, the external stylesheets its links and inline style blocks
    // import, and the fonts and pictures those stylesheets name. Includes are followed
    // recursively, bounded by the depth limit and by the depth each was first met at.
    private async ValueTask FetchAsync(
        XElement element, Resources resources, string? version, int depth, HashSet<XElement> rewritten,
        List<TemplateDiagnostic> diagnostics, bool sync, CancellationToken cancellationToken )
    {
        foreach ( var child in element.Children.OfType<XElement>() )
        {
            var src = child.Attribute( "src" )?.Value.Trim();

            if ( child.Name == "include" && src is { Length: > 0 } && depth < Options.Limits.MaxIncludeDepth )
            {
                if ( !resources.IncludeDepths.TryGetValue( src, out var shallowest ) || depth < shallowest )
                {
                    resources.IncludeDepths[src] = depth;
                    if ( !resources.Includes.TryGetValue( src, out var fetchedTemplate ) )
                    {
                        string? text = null;
                        try
                        {
                            var task = _sources.GetTemplateAsync( src, version, sync, cancellationToken );
                            var newlyFetched = await task.ConfigureAwait( false );
                            text = newlyFetched;
                        }
                        // A source the engine cannot read: the reference is recorded with the
                        // reason, and the include is left without a template, as if the file
                        // did not exist.
                        catch ( Exception ex ) when ( ex is IOException || ex is UnauthorizedAccessException || ex is NotSupportedException )
                        {
                            resources.Failed[src] = ex.Message;
                        }
                        fetchedTemplate = text is null ? null : ParseSource( text, src, diagnostics );
                        if ( fetchedTemplate is not null )
                        {
                            ResolveReferences( fetchedTemplate, src, rewritten );
                        }
                        resources.Includes[src] = fetchedTemplate;
                        // The source's length is kept for the compiler to count toward the
                        // expanded total.
                        resources.IncludeLengths[src] = text?.Length ?? 0;
                        text = null;
                    }
                    if ( fetchedTemplate is not null )
                    {
                        await FetchAsync( fetchedTemplate, resources, version, depth + 1, rewritten,
                            diagnostics, sync, cancellationToken ).ConfigureAwait( false );
                    }
                }
            }

            if ( child.Name is "image" or "svg" or "background" or "inline" or "chart-theme" or "attachment" && src is { Length: > 0 } &&
                 src.AsSpan().IndexOfAny( [ '{', '}' ] ) < 0 && !resources.Images.ContainsKey( src ) &&
                 !resources.Refused.ContainsKey( src ) && !resources.Failed.ContainsKey( src ) )
            {
                var fetched = await _sources.GetResourceAsync( src, sync, cancellationToken ).ConfigureAwait( false );
                Record( resources, src, fetched );
                if ( fetched.Refused is null && fetched.Failed is null )
                {
                    resources.Images[src] = fetched.Data;
                }
            }

            if ( child.Name == "link" && child.Attribute( "rel" )?.Value.Trim() == "stylesheet" &&
                 child.Attribute( "href" )?.Value.Trim() is { Length: > 0 } href )
            {
                await FetchStylesheetAsync( href, resources, 0, sync, cancellationToken ).ConfigureAwait( false );
            }

            if ( child.Name == "style" )
            {
                var text = string.Concat( child.Children.OfType<XText>().Select( t => t.Text ) );
                foreach ( var import in CssCompiler.Imports( text ) )
                {
                    await FetchStylesheetAsync( PdfFileReference.Resolve( import, child.Pos.Template ?? resources.DocumentName ),
                        resources, 0, sync, cancellationToken ).ConfigureAwait( false );
                }
                // Fonts and pictures an inline style block names resolve against the
                // template it is written in.
                var documentStyle = child.Pos.Template ?? resources.DocumentName;
                await FetchFontsAsync( text, documentStyle, resources, sync, cancellationToken ).ConfigureAwait( false );
                await FetchPicturesAsync( CssCompiler.PictureSources( text, false ), documentStyle, resources,
                    sync, cancellationToken ).ConfigureAwait( false );
            }

            // Pictures a style attribute names, resolved against the template it is
            // written in.
            if ( child.Attribute( "style" )?.Value is { Length: > 0 } inlineStyle &&
                 inlineStyle.Length <= Options.Limits.MaxTemplateCharacters )
            {
                await FetchPicturesAsync( CssCompiler.PictureSources( inlineStyle, true ),
                    child.Pos.Template ?? resources.DocumentName, resources, sync,
                    cancellationToken ).ConfigureAwait( false );
            }

            await FetchAsync( child, resources, version, depth, rewritten, diagnostics, sync,
                cancellationToken ).ConfigureAwait( false );
        }
    }

    // Notes why a fetch was refused or failed, and the media type it was served as.
    private static void Record( Resources resources, string reference, FetchedResource fetched )
    {
        if ( fetched.Refused is { } refused )
        {
            resources.Refused[reference] = refused;
        }
        if ( fetched.Failed is { } failed )
        {
            resources.Failed[reference] = failed;
        }
        if ( fetched.MediaType is { } mediaType )
        {
            resources.MediaTypes[reference] = mediaType;
        }
    }

    private async ValueTask FetchStylesheetAsync(
        string href, Resources resources, int depth, bool sync, CancellationToken cancellationToken )
    {
        if ( resources.Stylesheets.ContainsKey( href ) || depth > Options.Limits.MaxIncludeDepth )
        {
            return;
        }
        var fetched = await _sources.GetResourceAsync( href, sync, cancellationToken ).ConfigureAwait( false );
        Record( resources, href, fetched );
        var stylesheet = fetched.Data is { } bytes ? TemplateSources.Text( bytes ) : null;
        resources.Stylesheets[href] = stylesheet;
        if ( stylesheet is null || stylesheet.Length > Options.Limits.MaxTemplateCharacters )
        {
            return;
        }
        foreach ( var import in CssCompiler.Imports( stylesheet ) )
        {
            await FetchStylesheetAsync( PdfFileReference.Resolve( import, href ), resources, depth + 1,
                sync, cancellationToken ).ConfigureAwait( false );
        }
        await FetchFontsAsync( stylesheet, href, resources, sync, cancellationToken ).ConfigureAwait( false );
        await FetchPicturesAsync( CssCompiler.PictureSources( stylesheet, false ), href, resources, sync,
            cancellationToken ).ConfigureAwait( false );
    }

    private async ValueTask FetchPicturesAsync(
        List<string> sources, string? baseName, Resources resources, bool sync,
        CancellationToken cancellationToken )
    {
        foreach ( var source in sources )
        {
            var src = PdfFileReference.Resolve( source, baseName );
            if ( resources.Images.ContainsKey( src ) || resources.Refused.ContainsKey( src ) || resources.Failed.ContainsKey( src ) )
            {
                continue;
            }
            var fetched = await _sources.GetResourceAsync( src, sync, cancellationToken ).ConfigureAwait( false );
            Record( resources, src, fetched );
            if ( fetched.Refused is null && fetched.Failed is null )
            {
                resources.Images[src] = fetched.Data;
            }
        }
    }

    // Each @font-face rule's sources are fetched in order until one looks like a font.
    private async ValueTask FetchFontsAsync(
        string css, string? baseName, Resources resources, bool sync, CancellationToken cancellationToken )
    {
        if ( css.Length > Options.Limits.MaxTemplateCharacters || !css.Contains( "@font-face", StringComparison.OrdinalIgnoreCase ) )
        {
            return;
        }
        foreach ( var urls in CssCompiler.FontSources( css ) )
        {
            foreach ( var source in urls )
            {
                var src = PdfFileReference.Resolve( source, baseName );
                if ( resources.Refused.ContainsKey( src ) || resources.Failed.ContainsKey( src ) )
                {
                    continue;
                }
                if ( !resources.FontFiles.TryGetValue( src, out var data ) )
                {
                    var fetched = await _sources.GetResourceAsync( src, sync, cancellationToken ).ConfigureAwait( false );
                    Record( resources, src, fetched );
                    if ( fetched.Refused is not null || fetched.Failed is not null )
                    {
                        continue;
                    }
                    resources.FontFiles[src] = data = fetched.Data;
                }
                if ( data is { } bytes && LooksLikeFont( bytes.Span ) )
                {
                    break;
                }
            }
        }
    }

    // Whether the data starts like an OpenType, TrueType, collection or WOFF font.
    private static bool LooksLikeFont( ReadOnlySpan<byte> data ) =>
        data.Length >= 4 && BinaryPrimitives.ReadUInt32BigEndian( data )
            is 0x00010000 or /* 'OTTO' */ 0x4F54544F
            or /* 'true' */ 0x74727565 or /* 'ttcf' */ 0x74746366 or /* 'wOFF' */ 0x774F4646 or /* 'wOF2' */ 0x774F4632;
}
