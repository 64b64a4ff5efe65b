/*
 * Keeps an ordered list of element definitions, starting from a copy of the built-in ones, and
 * sends every way of registering into Add. Add checks the name, rejects a name already used in the
 * same namespace, appends the shared custom-name attributes and stores the factory. Packages hold
 * no definitions of their own: they forward to their registry with their namespace URI and filter
 * its shared list. Annotated types are registered from a process-wide table that generated code
 * fills, or else by reflection over their widest public constructor, whose factory converts each
 * attribute to its parameter's type. Find resolves a name within a namespace by context, and
 * printer resolvers form a separate ordered chain.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using Garrarix.Pdf.Barcodes;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Layout;

namespace Garrarix.Pdf.Templates;

// An element package: elements that share a namespace, and so can duplicate each other's
// name without clashing.
public sealed class TemplateElementPackage
{
    /// <summary>
    /// The owning registry: every registration made through this package lands in the registry's
    /// shared list, tagged with NamespaceUri.
    /// </summary>
    private readonly TemplateElementRegistry _registry;

    internal TemplateElementPackage(TemplateElementRegistry registry, string namespaceUri, string prefix, string? description)
    {
        _registry = registry;
        NamespaceUri = namespaceUri;
        Prefix = prefix;
        // A null description is replaced, so Description is never null.
        Description = description ?? $"Template elements in the namespace {namespaceUri}.";
    }

    public string NamespaceUri { get; }

    public string Prefix { get; }

    public string Description { get; }

    /// <summary>
    /// Recomputed on each enumeration by ordinal namespace equality, so it also shows elements
    /// registered after the package was created.
    /// </summary>
    public IEnumerable<TemplateElementDefinition> Elements => _registry.Elements.Where(e => e.Namespace == NamespaceUri);

    // Each registration takes the shape of the same register overload on the registry.
    public TemplateElementPackage Register(
        string name,
        string description,
        IEnumerable<TemplateAttributeDefinition> attributes,
        Func<TemplateElementArgs, IElement> factory,
        bool acceptsText = false)
    {
        ArgumentNullException.ThrowIfNull(factory);
        // The lambda widens the IElement factory to the object factory Add stores; container is
        // false, so the element gets Ctx.None as its child context.
        _registry.Add(NamespaceUri, name, description, attributes, args => factory(args), acceptsText, false);
        return this;
    }

    public TemplateElementPackage RegisterBlock(
        string name,
        string description,
        IEnumerable<TemplateAttributeDefinition> attributes,
        Func<TemplateElementArgs, IBlock> factory,
        bool acceptsText = false)
    {
        ArgumentNullException.ThrowIfNull(factory);
        _registry.Add(NamespaceUri, name, description, attributes, args => factory(args), acceptsText, false);
        return this;
    }

    public TemplateElementPackage RegisterMarkup(
        string name,
        string description,
        IEnumerable<TemplateAttributeDefinition> attributes,
        Func<TemplateElementArgs, string> render,
        bool acceptsText = false)
    {
        ArgumentNullException.ThrowIfNull(render);
        // A null result from render becomes empty markup rather than being passed on as null.
        _registry.Add(NamespaceUri, name, description, attributes, args => args.Markup(render(args) ?? string.Empty), acceptsText, false);
        return this;
    }

    public TemplateElementPackage RegisterContainer(
        string name,
        string description,
        IEnumerable<TemplateAttributeDefinition> attributes,
        Func<TemplateElementArgs, IBlock> factory)
    {
        ArgumentNullException.ThrowIfNull(factory);
        // Containers are always registered as accepting text, and as containers, so Add gives them
        // Ctx.Blocks for their children.
        _registry.Add(NamespaceUri, name, description, attributes, args => factory(args), true, true);
        return this;
    }

    public TemplateElementPackage Register<[DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicConstructors)] T>()
        where T : class
    {
        // The type's own element name is used, but it is placed in this package's namespace, so it
        // only clashes with names already in the package.
        _registry.RegisterType<T>(NamespaceUri);
        return this;
    }
}

/// <summary>
/// Read by RegisterType when no generated registration exists; a missing Description falls back to
/// "The custom element {type.Name}.".
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
public sealed class TemplateElementAttribute(string name) : Attribute
{
    public string Name { get; } = name;

    public string? Description { get; init; }
}

/// <summary>
/// What generated code records for a type through AddGenerated; every reference argument is checked
/// for null. RegisterType passes IsContainer as both acceptsText and container.
/// </summary>
public sealed class TemplateElementRegistration
{
    public TemplateElementRegistration(string name, string description, IReadOnlyList<TemplateAttributeDefinition> attributes, Func<TemplateElementArgs, object> factory, bool isContainer = false)
    {
        Name = name ?? throw new ArgumentNullException(nameof(name));
        Description = description ?? throw new ArgumentNullException(nameof(description));
        Attributes = attributes ?? throw new ArgumentNullException(nameof(attributes));
        Factory = factory ?? throw new ArgumentNullException(nameof(factory));
        IsContainer = isContainer;
    }

    public string Name { get; }

    public string Description { get; }

    public IReadOnlyList<TemplateAttributeDefinition> Attributes { get; }

    public Func<TemplateElementArgs, object> Factory { get; }

    public bool IsContainer { get; }
}

// The elements a template may use: the built-in vocabulary, plus anything an application
// adds.
public sealed class TemplateElementRegistry
{
    /// <summary>
    /// Order matters: Find returns the first match, and the built-in definitions come before
    /// anything added later.
    /// </summary>
    private readonly List<TemplateElementDefinition> _definitions;
    /// <summary>
    /// Asked in insertion order by ResolvePrinter.
    /// </summary>
    private readonly List<Func<string, BarcodePrintSettings?>> _printers = [];

    private TemplateElementRegistry(List<TemplateElementDefinition> definitions)
    {
        _definitions = definitions;
    }

    public IReadOnlyList<TemplateElementDefinition> Elements => _definitions;

    public IReadOnlyList<TemplateElementPackage> Packages => _packages;
    /// <summary>
    /// Used to keep namespace URIs and prefixes unique, and by PackageOf to look a namespace up.
    /// </summary>
    private readonly List<TemplateElementPackage> _packages = [];

    // Registrations recorded by generated code, keyed by the element's type.
    private static readonly ConcurrentDictionary<Type, TemplateElementRegistration> GeneratedRegistrations = new();

    /// <summary>
    /// The built-ins are spread into a new list, so registrations in one registry do not appear in
    /// another created by CreateDefault.
    /// </summary>
    public static TemplateElementRegistry CreateDefault() => new([.. BuiltInElements.All]);

    // An application registers its own elements here.
    public TemplateElementRegistry Register(
        string name,
        string description,
        IEnumerable<TemplateAttributeDefinition> attributes,
        Func<TemplateElementArgs, IElement> factory,
        bool acceptsText = false)
    {
        ArgumentNullException.ThrowIfNull(factory);
        // The empty namespace is the unprefixed one, so Add rejects a name already defined there,
        // including a built-in one.
        return Add(string.Empty, name, description, attributes, args => factory(args), acceptsText, false);
    }

    // A custom element that yields a block.
    public TemplateElementRegistry RegisterBlock(
        string name,
        string description,
        IEnumerable<TemplateAttributeDefinition> attributes,
        Func<TemplateElementArgs, IBlock> factory,
        bool acceptsText = false)
    {
        ArgumentNullException.ThrowIfNull(factory);
        return Add(string.Empty, name, description, attributes, args => factory(args), acceptsText, false);
    }

    // A custom element made of ordinary markup: the string the render function returns is
    // read as a template.
    public TemplateElementRegistry RegisterMarkup(
        string name,
        string description,
        IEnumerable<TemplateAttributeDefinition> attributes,
        Func<TemplateElementArgs, string> render,
        bool acceptsText = false)
    {
        ArgumentNullException.ThrowIfNull(render);
        return Add(string.Empty, name, description, attributes, args => args.Markup(render(args) ?? string.Empty), acceptsText, false);
    }

    // A custom element that holds block content, for example a card that wraps its children
    // in a panel.
    public TemplateElementRegistry RegisterContainer(
        string name,
        string description,
        IEnumerable<TemplateAttributeDefinition> attributes,
        Func<TemplateElementArgs, IBlock> factory)
    {
        ArgumentNullException.ThrowIfNull(factory);
        return Add(string.Empty, name, description, attributes, args => factory(args), true, true);
    }

    // Named printers: resolvers asked in the order they were registered; each returns the
    // settings for a name, or null if the name is not one of its own.
    public TemplateElementRegistry RegisterPrinters(Func<string, BarcodePrintSettings?> resolver)
    {
        ArgumentNullException.ThrowIfNull(resolver);
        _printers.Add(resolver);
        return this;
    }

    /// <summary>
    /// The first non-null answer wins; with no resolvers, or none that know the name, the result is
    /// null. For example, if resolver A knows "label" and B knows "label" and "tag", then "label"
    /// comes from A and "tag" from B.
    /// </summary>
    internal BarcodePrintSettings? ResolvePrinter(string name)
    {
        foreach (var resolver in _printers)
        {
            var printer = resolver(name);

            if (printer is not null)
            {
                return printer;
            }
        }

        return null;
    }

    // A type with [TemplateElement("name")], registered from its generated registration or
    // with its constructor read off with reflection.
    public TemplateElementRegistry Register<[DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicConstructors)] T>()
        where T : class =>
        RegisterType<T>(string.Empty);

    // A namespace of elements of its own, with a prefix a template refers to the package by.
    // The template namespaces, the W3C namespaces and the prefixes t, xml and xmlns are
    // reserved.
    public TemplateElementPackage Package(string namespaceUri, string prefix, string? description = null)
    {
        // These checks rule out empty strings, so prefix[0] below is always in range.
        ArgumentException.ThrowIfNullOrWhiteSpace(namespaceUri);
        ArgumentException.ThrowIfNullOrWhiteSpace(prefix);

        if (namespaceUri is "urn:garrarix:pdf:template:1" or "urn:garrarix:pdf:i18n" ||
            namespaceUri.StartsWith("http://www.w3.org/", StringComparison.Ordinal))
        {
            throw new ArgumentException($"'{namespaceUri}' is reserved; an element package needs a namespace of its own, such as urn:acme:pdf.", nameof(namespaceUri));
        }

        // The prefix "acme-2" passes; "2acme" fails on its first character, "a.b" fails on '.',
        // and "t" is reserved.
        if (prefix is "t" or "xml" or "xmlns" || !char.IsAsciiLetter(prefix[0]) || prefix.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-' && c != '_'))
        {
            throw new ArgumentException($"'{prefix}' cannot be a package prefix; use letters, digits, '-' and '_', starting with a letter, and not t, xml or xmlns.", nameof(prefix));
        }

        // One lookup covers both clashes; when the namespace matches, the message names the
        // namespace rather than the prefix.
        var taken = _packages.FirstOrDefault(p => p.NamespaceUri == namespaceUri || p.Prefix == prefix);

        if (taken is not null)
        {
            throw new ArgumentException(taken.NamespaceUri == namespaceUri
                ? $"There already is a package for '{namespaceUri}'."
                : $"The prefix '{prefix}' is used by the package '{taken.NamespaceUri}'.", nameof(prefix));
        }

        var package = new TemplateElementPackage(this, namespaceUri, prefix, description);
        _packages.Add(package);
        return package;
    }

    // Called by generated code to record the registration for a type.
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static void AddGenerated<T>(TemplateElementRegistration registration)
        where T : class
    {
        ArgumentNullException.ThrowIfNull(registration);
        // The indexer overwrites, so a repeated registration for a type replaces the earlier one.
        GeneratedRegistrations[typeof(T)] = registration;
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public static TemplateAttributeDefinition DescribeParameter<TParameter>(string parameterName, bool hasDefault, object? defaultValue)
    {
        ArgumentNullException.ThrowIfNull(parameterName);
        // Gives generated code the same attribute description the reflection path builds from a
        // ParameterInfo.
        return Describe(typeof(TParameter), parameterName, hasDefault, defaultValue);
    }

    /// <summary>
    /// Only consults the table; unlike FindGenerated, it does not run the module constructor first.
    /// </summary>
    internal static bool HasGenerated(Type type) => GeneratedRegistrations.ContainsKey(type);

    // The element a type is: its generated registration if there is one; otherwise its name
    // and description, its parameters as the attributes it is written with, and a factory
    // that calls its constructor.
    internal TemplateElementRegistry RegisterType<[DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicConstructors)] T>(string ns)
        where T : class
    {
        var type = typeof(T);

        // IsContainer is passed as both acceptsText and container, matching the reflection path
        // below.
        if (FindGenerated(type) is { } generated)
        {
            return Add(ns, generated.Name, generated.Description, generated.Attributes, generated.Factory, generated.IsContainer, generated.IsContainer);
        }

        var annotation = type.GetCustomAttribute<TemplateElementAttribute>()
            ?? throw new ArgumentException($"{type.Name} has no [TemplateElement(\"name\")] attribute.", nameof(T));

        // The constructed object must be usable as an element or a block; either interface is
        // enough.
        if (!typeof(IElement).IsAssignableFrom(type) && !typeof(IBlock).IsAssignableFrom(type))
        {
            throw new ArgumentException($"{type.Name} is neither an IElement nor an IBlock.", nameof(T));
        }

        // The constructor with the most parameters is chosen; OrderByDescending is stable, so ties
        // keep GetConstructors order. With ctor() and ctor(string title, double width), the second
        // is used.
        var constructor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).FirstOrDefault()
                          ?? throw new ArgumentException($"{type.Name} has no public constructor.", nameof(T));

        var parameters = constructor.GetParameters();
        // Computed once at registration, e.g. "borderWidth" becomes "border-width"; the factory
        // looks values up by these names.
        var names = parameters.Select(p => Kebab(p.Name ?? "value")).ToArray();

        // TemplateContent parameters receive the element's children, so they are not offered as
        // attributes; having one makes the type a container.
        var attributes = parameters
            .Where(p => p.ParameterType != typeof(TemplateContent))
            .Select(p => Describe(p.ParameterType, p.Name ?? "value", p.HasDefaultValue, p.HasDefaultValue ? p.DefaultValue : null))
            .ToList();

        var container = parameters.Any(p => p.ParameterType == typeof(TemplateContent));

        return Add(ns, annotation.Name, annotation.Description ?? $"The custom element {type.Name}.", attributes, args =>
        {
            // Each call fills a fresh array, in constructor order, with a value for every
            // parameter, including TemplateContent ones, through args.ParameterValue with the
            // parameter's type and default.
            var values = new object?[parameters.Length];

            for (var i = 0; i < parameters.Length; i++)
            {
                var parameter = parameters[i];
                values[i] = args.ParameterValue(names[i], parameter.ParameterType, parameter.HasDefaultValue, parameter.HasDefaultValue ? parameter.DefaultValue : null);
            }

            // Unwrapping lets callers see the constructor's own exception with its original stack
            // trace; a wrapper without an inner exception is left to propagate as it is.
            try
            {
                return constructor.Invoke(values);
            }
            catch (TargetInvocationException ex) when (ex.InnerException is not null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(ex.InnerException);
                throw;
            }
        }, container, container);
    }

    // Finds an element by name, preferring the definition whose contexts include the one
    // being built in; otherwise the first definition with that name.
    internal TemplateElementDefinition? Find(string name, Ctx context) => Find(name, string.Empty, context);

    // A template's own elements, in the package its prefix names; the empty namespace is the
    // ones built in and not prefixed.
    internal TemplateElementDefinition? Find(string name, string ns, Ctx context)
    {
        // Two definitions named "x" in the same namespace, one whose Contexts share a bit with the
        // requested context and one whose Contexts do not: the first is returned. If neither
        // shares a bit, the earliest of them in list order is returned.
        TemplateElementDefinition? sameName = null;

        foreach (var definition in _definitions)
        {
            if (definition.Name != name || definition.Namespace != ns)
            {
                continue;
            }

            // A flags test: any shared bit counts as a match.
            if ((definition.Contexts & context) != 0)
            {
                return definition;
            }

            sameName ??= definition;
        }

        return sameName;
    }

    /// <summary>
    /// Packages cannot have an empty or whitespace URI, so the unprefixed namespace always yields
    /// null.
    /// </summary>
    internal TemplateElementPackage? PackageOf(string ns) => _packages.FirstOrDefault(p => p.NamespaceUri == ns);

    internal TemplateElementRegistry Add(
        string ns,
        string name,
        string description,
        IEnumerable<TemplateAttributeDefinition> attributes,
        Func<TemplateElementArgs, object> factory,
        bool acceptsText,
        bool container)
    {
        // CheckName runs first; '.' and '/' are rejected on top of whatever it allows.
        TemplateAttributeDefinition.CheckName(name);
        ArgumentNullException.ThrowIfNull(description);
        ArgumentNullException.ThrowIfNull(attributes);

        if (name.Contains('.') || name.Contains('/'))
        {
            throw new ArgumentException($"'{name}' is not an element name; use letters, digits, '-' and '_'.", nameof(name));
        }

        // Names and namespaces compare ordinally, so the same name in another package is allowed,
        // while "Card" and "card" count as different names.
        if (_definitions.Any(d => d.Name == name && d.Namespace == ns))
        {
            throw new ArgumentException(ns.Length == 0 ? $"There already is an element named '{name}'." : $"The package '{ns}' already has an element named '{name}'.", nameof(name));
        }

        // Materialised once, because the list is both grouped and extended below.
        var list = attributes.ToList();

        // Ordinal grouping: "width" listed twice is rejected, but "width" and "Width" are not.
        if (list.GroupBy(a => a.Name, StringComparer.Ordinal).FirstOrDefault(static g => g.Count() > 1) is { } duplicate)
        {
            throw new ArgumentException($"The attribute '{duplicate.Key}' of <{name}> is listed twice.", nameof(attributes));
        }

        // The attributes every custom element has are added to its own.
        list.AddRange(BuiltInElements.CustomNameAttributes(list));
        // Every custom element is of kind Custom and usable where blocks go; only containers also
        // allow block children.
        _definitions.Add(new TemplateElementDefinition(name, description, list, ElementKind.Custom, Ctx.Blocks, container ? Ctx.Blocks : Ctx.None, acceptsText)
        {
            Factory = factory,
            Namespace = ns,
        });

        return this;
    }

    /// <summary>
    /// The internal entry point for converting one attribute value to a parameter type.
    /// </summary>
    internal static object? ConvertValue(object? value, Type target, string attribute, TemplateElementArgs args) => Convert(value, target, attribute, args);

    // The generated registration for a type; if none is recorded yet, the constructor of the
    // type's module is run first, and the lookup is made again.
    private static TemplateElementRegistration? FindGenerated(Type type)
    {
        if (GeneratedRegistrations.TryGetValue(type, out var registration))
        {
            return registration;
        }

        // The runtime runs a module's constructor at most once, giving generated code in that
        // module a chance to call AddGenerated; if it records nothing, the result is null and the
        // reflection path is used.
        RuntimeHelpers.RunModuleConstructor(type.Module.ModuleHandle);
        return GeneratedRegistrations.GetValueOrDefault(type);
    }

    private static TemplateAttributeDefinition Describe(Type parameterType, string parameterName, bool hasDefault, object? defaultValue)
    {
        var nullable = Nullable.GetUnderlyingType(parameterType);
        var underlying = nullable ?? parameterType;
        var name = Kebab(parameterName);
        // Only non-nullable value types without a default are required: int count is required,
        // while int? count and string title are not.
        var required = !hasDefault && underlying.IsValueType && nullable is null;
        // Invariant culture keeps defaults culture-neutral, e.g. 1.5 is written as "1.5", never
        // "1,5".
        var defaultText = hasDefault && defaultValue is not null ? System.Convert.ToString(defaultValue, System.Globalization.CultureInfo.InvariantCulture) : null;

        if (underlying.IsEnum)
        {
            // The choices are the kebab-cased member names, e.g. TopLeft becomes "top-left"; the
            // parser passes text through unchanged, and Convert maps it back.
            return new TemplateAttributeDefinition(name, TemplateAttributeKind.Choice, $"{underlying.Name} value.")
            {
                Required = required,
                Values = [.. Enum.GetNames(underlying).Select(Kebab)],
                Default = defaultText is null ? null : Kebab(defaultText),
                Parser = static value => value,
            };
        }

        // Floating-point parameters are treated as lengths; any type not listed here, string
        // included, is a binding.
        var kind = underlying == typeof(double) || underlying == typeof(float) ? TemplateAttributeKind.Length
            : underlying == typeof(int) || underlying == typeof(long) ? TemplateAttributeKind.Integer
            : underlying == typeof(decimal) ? TemplateAttributeKind.Decimal
            : underlying == typeof(bool) ? TemplateAttributeKind.Boolean
            : underlying == typeof(PdfColor) ? TemplateAttributeKind.Color
            : TemplateAttributeKind.Binding;

        // Non-string bindings say which type the bound value must have.
        var description = kind == TemplateAttributeKind.Binding && underlying != typeof(string)
            ? $"A {underlying.Name}, passed as the value of a single binding."
            : $"The {parameterName} parameter.";

        return new TemplateAttributeDefinition(name, kind, description) { Required = required, Default = defaultText };
    }

    private static object? Convert(object? value, Type target, string attribute, TemplateElementArgs args)
    {
        var nullable = Nullable.GetUnderlyingType(target);
        var underlying = nullable ?? target;

        // A value that is already of the target type, such as a bound PdfColor, is passed through
        // as it is. Strings and object are excluded here: strings are always re-read through args,
        // and object is handled at the end.
        if (underlying.IsInstanceOfType(value) && underlying != typeof(object) && underlying != typeof(string))
        {
            return value;
        }

        if (underlying == typeof(string))
        {
            return args.GetString(attribute);
        }

        if (underlying == typeof(double))
        {
            return args.GetLength(attribute);
        }

        if (underlying == typeof(float))
        {
            // The nullable double from GetLength is narrowed to float, keeping null as null.
            return (float?)args.GetLength(attribute);
        }

        if (underlying == typeof(int))
        {
            return AxtValues.Integer(TemplateValues.Text(value, CultureInfo.InvariantCulture));
        }

        if (underlying == typeof(long))
        {
            // Integer style rejects forms such as "1e3" or "1.0"; parse failures and out-of-range
            // values throw.
            return long.Parse(TemplateValues.Text(value, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture);
        }

        if (underlying == typeof(decimal))
        {
            // A value TryDecimal accepts is used directly; otherwise its text is parsed with the
            // Number style, so "1,234.5" becomes 1234.5.
            return TemplateValues.TryDecimal(value, out var number) ? number : decimal.Parse(TemplateValues.Text(value, CultureInfo.InvariantCulture), NumberStyles.Number, CultureInfo.InvariantCulture);
        }

        if (underlying == typeof(bool))
        {
            return args.GetBoolean(attribute);
        }

        if (underlying == typeof(PdfColor))
        {
            return args.GetColor(attribute);
        }

        if (underlying.IsEnum)
        {
            // Removing hyphens reverses Kebab: "top-left" becomes "topleft", which the
            // case-insensitive parse matches to TopLeft. An unknown name makes Enum.Parse throw.
            var text = TemplateValues.Text(value, CultureInfo.InvariantCulture).Replace("-", string.Empty, StringComparison.Ordinal);
            return Enum.Parse(underlying, text, ignoreCase: true);
        }

        // An object parameter takes the raw bound value, null included.
        if (underlying == typeof(object))
        {
            return value;
        }

        // Any other type only works when the value already has that type, which the first check
        // handles.
        throw new FormatException($"The attribute '{attribute}' needs a {underlying.Name}, but the value is {UnaryExpr.Describe(value)}.");
    }

    /// <summary>
    /// A lower-case or digit character followed by a capital inserts a hyphen: "borderWidth"
    /// becomes "border-width". A run of capitals stays joined ("URLPath" becomes "urlpath"), and
    /// after '_' no hyphen is added ("my_Value" becomes "my_value").
    /// </summary>
    internal static string Kebab(string name)
    {
        var builder = new StringBuilder(name.Length + 4);

        for (var i = 0; i < name.Length; i++)
        {
            var character = name[i];

            if (char.IsUpper(character))
            {
                if (i > 0 && !char.IsUpper(name[i - 1]) && name[i - 1] != '_')
                {
                    builder.Append('-');
                }

                builder.Append(char.ToLowerInvariant(character));
            }
            else
            {
                builder.Append(character);
            }
        }

        return builder.ToString();
    }
}
