namespace Garrarix.Pdf.Designer.Services;

/// <summary>
/// A settings store that prefers a primary store (normally the OS registry) and falls back to holding
/// values in memory, per key, while the primary cannot persist them.
/// </summary>
/// <remarks>
/// On a headless Linux machine — a server, a container, a CI runner — there is often no D-Bus session
/// bus and no <c>libsecret</c> service, so a <see cref="SecretStore"/> write fails. Left unhandled
/// that exception reaches Avalonia's dispatcher and, on Linux, kills the whole application.
///
/// Holding a value only in memory merely loses it when the application exits; what we must not do is
/// throw. Any failure that is down to persistence is therefore reported as the caller simply being
/// unable to store the value, so the caller's own fallback paths take effect.
/// </remarks>
public sealed class FallbackSettingsStore : ISettingsStore
{
    private readonly ISettingsStore primary;
    private readonly Func<Exception, bool> isStorageFailure;
    private readonly Dictionary<string, string?> pending = new(StringComparer.Ordinal);
    private readonly Lock gate = new();

    /// <param name="primary">The store to use whenever it works.</param>
    /// <param name="isStorageFailure">
    /// Decides whether an exception from <paramref name="primary"/> means the value could not be
    /// persisted, rather than that there is a bug.
    /// </param>
    public FallbackSettingsStore(ISettingsStore primary, Func<Exception, bool> isStorageFailure)
    {
        ArgumentNullException.ThrowIfNull(primary);
        ArgumentNullException.ThrowIfNull(isStorageFailure);
        this.primary = primary;
        this.isStorageFailure = isStorageFailure;
    }

    /// <summary>Whether any value is held only in memory — it will be lost when the application exits.</summary>
    public bool HasUnsavedValues
    {
        get
        {
            using (gate.EnterScope())
                return pending.Count > 0;
        }
    }

    public string? GetValue(string key)
    {
        ArgumentNullException.ThrowIfNull(key);
        // A held entry wins even when its value is null, so a value whose removal failed reads as
        // missing for this session, not as the old stored value.
        using (gate.EnterScope())
            if (pending.TryGetValue(key, out string? held))
                return held;
        try
        {
            return primary.GetValue(key);
        }
        catch (Exception error) when (isStorageFailure(error))
        {
            // Only storage failures read as a missing value; any other exception from the primary
            // propagates to the caller.
            return null;
        }
    }

    public void SetValue(string key, string? value)
    {
        ArgumentNullException.ThrowIfNull(key);
        // Writing to the primary and updating pending under one gate keeps two writers to the same
        // key from leaving the primary and the in-memory copy out of step.
        using (gate.EnterScope())
        {
            try
            {
                primary.SetValue(key, value);

                // Persisted values must not be shadowed by a stale one-session copy on the next read.
                pending.Remove(key);
            }
            catch (Exception error) when (isStorageFailure(error))
            {
                // Kept even when null, so that null masks the stored value on the next read.
                pending[key] = value;

                // The old stored value would come back once the application restarts; remove it if
                // the store allows that, so the user's change is not silently undone.
                if (value is not null)
                    try
                    {
                        // Skipped for null: the failed write above was already the attempt to
                        // clear the key.
                        primary.SetValue(key, null);
                    }
                    catch (Exception secondError) when (isStorageFailure(secondError))
                    {
                        // Nothing more to do: the in-memory entry masks it for this session.
                    }
            }
        }
    }
}
