using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Garrarix.Pdf.Licensing;

/// <summary>
/// Decides whether a folder that the machine-wide node will trust is one that only a
/// trusted account can write to.
/// </summary>
internal static class MachineFolderTrust
{
    /// <summary>The number of nested folder levels.</summary>
    public const int FolderLevels = 3;

    /// <summary>The local system account, <c>S-1-5-18</c>.</summary>
    public const string LocalSystemSid = "S-1-5-18";

    /// <summary>The built-in administrators, <c>S-1-5-32-544</c>.</summary>
    public const string AdministratorsSid = "S-1-5-32-544";

    /// <summary>The Windows Modules Installer service account.</summary>
    public const string TrustedInstallerSid = "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464";

    /// <summary>The creator owner, <c>S-1-3-0</c>.</summary>
    public const string CreatorOwnerSid = "S-1-3-0";

    /// <summary>The owner rights, <c>S-1-3-4</c>.</summary>
    public const string OwnerRightsSid = "S-1-3-4";

    /// <summary>
    /// The rights that let an account add, remove or replace what a directory holds, or take it over:
    /// create files and folders, delete children, delete, change permissions, take ownership, and generic
    /// write or all.
    /// </summary>
    public const int WriteRights = 0x500D0046;

    /// <summary>
    /// The group and world write bits. A single bit in either class leaves that group and every account in
    /// it able to add or remove names in the directory.
    /// </summary>
    private const UnixFileMode OpenModes = UnixFileMode.GroupWrite | UnixFileMode.OtherWrite;

    /// <summary>Whether the mode gives neither the group nor others write access.</summary>
    public static bool IsProtectedMode(UnixFileMode mode) => (mode & OpenModes) is 0;

    /// <summary>
    /// Whether <paramref name="ownerSid"/> is trusted and every rule in <paramref name="rules"/> that grants
    /// write access on the folder itself names a trusted account, the creator owner, or the owner rights.
    /// </summary>
    public static bool IsProtectedAcl(string? ownerSid, IEnumerable<FolderAccessRule> rules)
    {
        // An owner that is not trusted could rewrite the list itself.
        if (ownerSid is null || !IsTrustedAccount(ownerSid)) return false;

        // One rule that grants a write right to an untrusted account refuses the folder. Deny
        // rules are not weighed against allow rules.
        foreach (var rule in rules)
        {
            // Deny rules, inherit-only rules, and rules that grant no write right.
            if (!rule.Allow || rule.InheritOnly || (rule.Rights & WriteRights) is 0) continue;

            // The creator owner and the owner rights stand for the owner, which is already trusted.
            if (rule.Sid is CreatorOwnerSid or OwnerRightsSid || IsTrustedAccount(rule.Sid)) continue;
            return false;
        }

        // A trusted owner with no write-granting rules for other accounts counts as protected, and
        // so does one with an empty list.
        return true;
    }

    /// <summary>
    /// The accounts that may own and write the machine's licence folders: the local system, the built-in
    /// administrators, and the Windows Modules Installer.
    /// </summary>
    public static bool IsTrustedAccount(string sid) => sid is LocalSystemSid or AdministratorsSid or TrustedInstallerSid;

    /// <summary>
    /// Whether only trusted accounts can write to the folder: by its owner and access list on Windows, by
    /// its mode bits elsewhere, and always in a browser and under WASI.
    /// </summary>
    private static bool IsProtectedFolder(DirectoryInfo directory)
    {
        // On Windows only the owner and the access list decide. Mode bits are not consulted.
        if (OperatingSystem.IsWindows()) return IsProtectedOnWindows(directory);

        // In a browser and under WASI the folder always counts as protected. Elsewhere only the
        // mode bits are looked at: 0755 passes, while 0775 and 0757 fail.
        return OperatingSystem.IsBrowser()
            || OperatingSystem.IsWasi()
            || IsProtectedMode(directory.UnixFileMode);
    }

    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage(Justification = "Calls into the operating system and runs only on that platform; the Linux coverage run cannot reach it.")]
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static bool IsProtectedOnWindows(DirectoryInfo directory)
    {
        // The owner as well as the access list, because an owner that is not trusted can rewrite the list.
        var security = directory.GetAccessControl(AccessControlSections.Owner | AccessControlSections.Access);
        // When the owner cannot be read as a SID this is null, and IsProtectedAcl then refuses the
        // folder.
        var owner = security.GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
        var rules = new List<FolderAccessRule>();
        var types = typeof(SecurityIdentifier);
        // Both explicit and inherited rules are read, as SIDs, so they compare directly with the
        // SID constants.
        foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, types))
        {
            // The rights are cast whole, so generic bits stay visible to the WriteRights mask.
            // Inherit-only rules apply to children, not to this folder.
            rules.Add(new(
                rule.IdentityReference.Value,
                (int)rule.FileSystemRights,
                rule.AccessControlType is AccessControlType.Allow,
                rule.PropagationFlags.HasFlag(PropagationFlags.InheritOnly)));
        }

        return IsProtectedAcl(owner?.Value, rules);
    }
}

/// <summary>One access rule on a folder: the account, the rights, whether it allows, and whether it is inherit-only.</summary>
internal readonly record struct FolderAccessRule(string Sid, int Rights, bool Allow, bool InheritOnly);
