using Garrarix.Pdf.Licensing;

namespace Garrarix.Pdf.Designer.Services;

/// <summary>
/// Reports a licence status that is fixed when the app starts.
///
/// This one never loads a file, so <see cref="Load(byte[])"/> refuses.
/// </summary>
public sealed class FixedDesignerLicense : IDesignerLicense
{
    /// <param name="status">What the app is licensed as.</param>
    public FixedDesignerLicense(DesignerLicenseStatus status) => Status = status ?? throw new ArgumentNullException(nameof(status));

    /// <inheritdoc />
    public DesignerLicenseStatus Status { get; }

    /// <summary>Never raised. The status this licence reports cannot change while the app runs.</summary>
    public event EventHandler? StatusChanged { add { } remove { } }

    /// <summary>
    /// Refuses. This app never loads a licence file.
    /// </summary>
    public DesignerLicenseStatus Load(byte[] content)
    {
        // Null is rejected before the refusal. Status stays as given to the constructor, and
        // StatusChanged is not raised.
        ArgumentNullException.ThrowIfNull(content);
        // InBrowser is left false here, so this refusal is never usable, even in the browser
        // build.
        return new DesignerLicenseStatus(DesignerLicenseSource.File, false, null, "This app does not load licence files.");
    }
}

/// <summary>
/// Owns the designer's licence. It registers a loaded licence file with the library and remembers
/// the last valid one in the settings. When a later file is rejected, the last valid licence is
/// registered again.
/// </summary>
public sealed class GarrarixDesignerLicense : IDesignerLicense
{
    private readonly Func<byte[], DesignerLicenseSource, DesignerLicenseStatus> register;
    private readonly DesignerSettings settings;
    /// <summary>
    /// The last content that registered as usable, or null until one does. A rejected file is
    /// followed by registering this again.
    /// </summary>
    private byte[]? current;

    /// <summary>
    /// Reads what the settings hold and registers it. It clears the settings when that fails.
    /// </summary>
    public GarrarixDesignerLicense(DesignerSettings settings)
        : this(settings, Register)
    {
    }

    /// <summary>Takes the register step as an argument, so that it can be replaced.</summary>
    public GarrarixDesignerLicense(DesignerSettings settings, Func<byte[], DesignerLicenseSource, DesignerLicenseStatus> register)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(register);
        this.settings = settings;
        this.register = register;
        // Start runs before any handler can subscribe, so the starting status raises no
        // StatusChanged.
        Status = Start();
    }

    /// <inheritdoc />
    public DesignerLicenseStatus Status { get; private set; }

    /// <inheritdoc />
    public event EventHandler? StatusChanged;

    /// <summary>
    /// Registers the content. When it is usable, it becomes the licence the library carries. An
    /// invalid one leaves the last valid one in place and comes back as a status, so choosing the
    /// wrong file does not take the app's licence away.
    /// </summary>
    public DesignerLicenseStatus Load(byte[] content)
    {
        ArgumentNullException.ThrowIfNull(content);
        var status = register(content, DesignerLicenseSource.File);
        // In the browser, a file of any known kind counts as usable even when invalid, so it is
        // also kept and persisted.
        if (status.IsUsable)
        {
            current = content;
            settings.LicenseFile = content;
            Status = status;
        }
        else if (current is not null)
        {
            // Registering the last valid licence again; it is not what failed.
            Status = register(current, Status.Source);
        }

        // This is raised on every load, a rejected one included, even when Status ends up
        // unchanged. The returned status describes the new file, so after a rejection it differs
        // from Status.
        StatusChanged?.Invoke(this, EventArgs.Empty);
        return status;
    }

    private DesignerLicenseStatus Start()
    {
        var content = settings.LicenseFile;
        // An empty remembered array is treated as no licence. It is neither registered nor
        // cleared.
        if (content is not null && content.Length > 0)
        {
            var status = register(content, DesignerLicenseSource.File);
            if (status.IsUsable)
            {
                current = content;
                return status;
            }

            // The remembered licence is no longer usable, so it is forgotten.
            settings.LicenseFile = null;
        }

        // No usable licence: the app starts unlicensed.
        return DesignerLicenseStatus.None with { InBrowser = OperatingSystem.IsBrowser() };
    }

    private static DesignerLicenseStatus Register(byte[] content, DesignerLicenseSource source)
    {
        var info = GarrarixLicense.Register(content);
        return StatusOf(info.Kind, info.IsValid, info.Licensee, info.Problem, source, OperatingSystem.IsBrowser(), [.. info.Features]);
    }

    internal static DesignerLicenseStatus StatusOf(
        LicenseKind kind,
        bool isValid,
        string? licensee,
        string? problem,
        DesignerLicenseSource source,
        bool inBrowser,
        IReadOnlyList<LicensedFeature>? features = null)
    {
        // Kind None forces the None source, so such a status is never usable, even in the browser.
        // The problem text is dropped when the licence is valid, or in the browser when its kind
        // is known. For example, inBrowser true, isValid false and a known kind give Problem null
        // and IsUsable true.
        var status = new DesignerLicenseStatus(
            kind == LicenseKind.None ? DesignerLicenseSource.None : source,
            isValid,
            licensee,
            isValid || inBrowser && kind != LicenseKind.None ? null : problem)
        { InBrowser = inBrowser };

        // Only a licence that registered earns this list, and only on the desktop. In the browser the
        // licence may be valid while nothing it enables can run.
        return status with
        {
            Features = isValid && !inBrowser && features is { Count: > 0 }
                ? Distinct(features).Order().ToArray()
                : Array.Empty<LicensedFeature>(),
        };

        // Duplicates are removed and the rest sorted by enum value. Two statuses with the same
        // features then compare equal in Equals, whatever order the library listed them in.
        static List<LicensedFeature> Distinct(IEnumerable<LicensedFeature> features)
        {
            var kept = new List<LicensedFeature>();
            kept.AddRange(features.Distinct());
            return kept;
        }
    }
}
