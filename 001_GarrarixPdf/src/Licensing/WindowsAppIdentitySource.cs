using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
namespace Garrarix.Pdf.Licensing;

/// <summary>
/// Reads the identity this build is running as, from the operating system.
/// </summary>
/// <remarks>
/// This source returns nothing on Linux and macOS.
/// </remarks>
internal sealed class WindowsAppIdentitySource : IAppIdentitySource
{
	[ExcludeFromCodeCoverage(
		Justification = "Calls into the operating system and runs only on that platform; " +
			"the Linux coverage run cannot reach it.")]
	public IReadOnlyList<AppIdentity> Read()
	{
		// Off Windows the list is empty instead of an exception. The guard also lets the
		// Windows-only calls below pass the platform analyzer.
		if (!OperatingSystem.IsWindows())
		{
			return [];
		}

		var identities = new List<AppIdentity>(2);

		var family = WindowsAppIdentity.ReadPackageFamilyName();

		if (family is not null)
		{
			identities.Add(new AppIdentity("windows-package-family", family));
		}

		// Read unconditionally, not only as a fallback when no package family is found.
		var executable = Environment.ProcessPath;

		if (executable is not null)
		{
			var publisher = WindowsAppIdentity.ReadPublisher(executable);

			if (publisher is not null)
			{
				identities.Add(new AppIdentity("windows-publisher", publisher));
			}
		}

		return identities;
	}
	/// <summary>
	/// Hashes the public key, not the whole certificate, so a reissued certificate over the same
	/// key gives the same value: 64 lowercase hex characters.
	/// </summary>
	internal static string PublisherValue(X509Certificate2 certificate) =>
		Convert.ToHexStringLower(SHA256.HashData(certificate.PublicKey.ExportSubjectPublicKeyInfo()));
}

/// <summary>
/// The Win32 calls behind <see cref="WindowsAppIdentitySource"/>.
/// </summary>
[ExcludeFromCodeCoverage(Justification = "Calls into the operating system and runs only on that platform; the Linux coverage run cannot reach it.")]
[SupportedOSPlatform("windows")]
internal static class WindowsAppIdentity
{
	private const int ErrorSuccess = 0;
	private const int ErrorInsufficientBuffer = 122;

	// WTD_* and WINTRUST_*, trimmed to the values this file uses.
	private const uint UiNone = 2;
	private const uint RevokeNone = 0;
	private const uint ChoiceFile = 1;
	private const uint StateActionVerify = 1;
	private const uint StateActionClose = 2;
	private const uint RevocationCheckNone = 0x00000010;
	private const uint CacheOnlyUrlRetrieval = 0x00001000;

	private static readonly nint NoWindow = new(-1);
	private static readonly Guid GenericVerifyV2 =
		new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

	/// <summary>
	/// Loading from System32 only keeps a same-named DLL next to the app from being loaded instead.
	/// </summary>
	[DllImport("kernel32.dll", ExactSpelling = true)]
	[DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
	private static extern int GetCurrentPackageFamilyName(
		ref uint packageFamilyNameLength, [Out] ushort[]? packageFamilyName);

	[DllImport("wintrust.dll", ExactSpelling = true)]
	[DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
	private static extern int WinVerifyTrust(
		nint hwnd, ref Guid pgActionID, ref WinTrustData pWVTData);

	[DllImport("wintrust.dll", ExactSpelling = true)]
	[DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
	private static extern nint WTHelperProvDataFromStateData(nint hStateData);

	[DllImport("wintrust.dll", ExactSpelling = true)]
	[DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
	private static extern nint WTHelperGetProvSignerFromChain(
		nint pProvData, uint idxSigner, int fCounterSigner, uint idxCounterSigner);

	[DllImport("wintrust.dll", ExactSpelling = true)]
	[DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
	private static extern nint WTHelperGetProvCertFromChain(nint pSgnr, uint idxCert);

	/// <summary>
	/// The packaged build's family name, or <see langword="null"/> unpackaged.
	/// </summary>
	public static string? ReadPackageFamilyName()
	{
		var needed = 0u;

		// The first call, with no buffer, only asks for the length, NUL included. Any other
		// result, as for an unpackaged process, means no name. The 1024 cap bounds the allocation.
		if (GetCurrentPackageFamilyName(ref needed, null) != ErrorInsufficientBuffer ||
			needed == 0 ||
			needed > 1024)
		{
			return null;
		}

		var buffer = new ushort[needed];

		// The second call reports the length again, so it is checked against the buffer before
		// slicing. For example, a 20-character name gives 21.
		if (GetCurrentPackageFamilyName(ref needed, buffer) != ErrorSuccess ||
			needed == 0 ||
			needed > (uint)buffer.Length)
		{
			return null;
		}

		// `needed` counts the terminating NUL; drop it.
		var name = new string(MemoryMarshal.Cast<ushort, char>(buffer.AsSpan(0, (int)needed - 1)));
		return name.Length == 0 ? null : name;
	}
	/// <summary>
	/// The SHA-256 of the SubjectPublicKeyInfo of the signer whose authenticode
	/// signature verifies over <paramref name="path"/>, or <see langword="null"/>.
	/// </summary>
	public static string? ReadPublisher(string path)
	{
		var pathBuffer = Marshal.StringToHGlobalUni(path);
		var fileBuffer = IntPtr.Zero;

		try
		{
			var file = new WinTrustFileInfo
			{
				StructSize = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
				FilePath = pathBuffer
			};

			// WINTRUST_DATA takes the file info by pointer, so it must stay in unmanaged memory
			// through both calls.
			fileBuffer = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
			Marshal.StructureToPtr(file, fileBuffer, false);

			var data = new WinTrustData
			{
				StructSize = (uint)Marshal.SizeOf<WinTrustData>(),
				UiChoice = UiNone,
				RevocationChecks = RevokeNone,
				UnionChoice = ChoiceFile,
				File = fileBuffer,
				StateAction = StateActionVerify,

				// No revocation check and no network retrieval: a build offline must
				// still read its own publisher.
				ProviderFlags = RevocationCheckNone | CacheOnlyUrlRetrieval
			};

			var action = GenericVerifyV2;
			var verdict = WinVerifyTrust(NoWindow, ref action, ref data);

			try
			{
				// The signer is read before the close below, which releases the state data it
				// points into.
				return verdict == ErrorSuccess ? ReadSigner(data.StateData) : null;
			}
			finally
			{
				// StateAction Verify leaves a provider state that must always be closed.
				data.StateAction = StateActionClose;
				_ = WinVerifyTrust(NoWindow, ref action, ref data);
			}
		}
		finally
		{
			// Zero when an allocation threw before it was set.
			if (fileBuffer != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(fileBuffer);
			}

			Marshal.FreeHGlobal(pathBuffer);
		}
	}
	private static string? ReadSigner(nint stateData)
	{
		if (stateData == IntPtr.Zero)
		{
			return null;
		}

		var provider = WTHelperProvDataFromStateData(stateData);

		if (provider == IntPtr.Zero)
		{
			return null;
		}

		// Signer 0 and certificate 0 give the leaf certificate of the primary signer.
		var signer = WTHelperGetProvSignerFromChain(provider, 0, 0, 0);

		if (signer == IntPtr.Zero)
		{
			return null;
		}

		var certNode = WTHelperGetProvCertFromChain(signer, 0);

		if (certNode == IntPtr.Zero)
		{
			return null;
		}

		// CRYPT_PROVIDER_CERT is { cbStruct, pCert, ... }; the second field is the PCCERT_CONTEXT.
		var context = Marshal.ReadIntPtr(certNode, IntPtr.Size);

		if (context == IntPtr.Zero)
		{
			return null;
		}

		using var certificate = new X509Certificate2(context);
		return WindowsAppIdentitySource.PublisherValue(certificate);
	}

	// WINTRUST_DATA
	private struct WinTrustData
	{
		/// <summary>
		/// Field order and widths must mirror WINTRUST_DATA, because any change shifts every offset
		/// the API reads.
		/// </summary>
		public uint StructSize;
		public nint PolicyCallbackData;
		public nint SipClientData;
		public uint UiChoice;
		public uint RevocationChecks;
		public uint UnionChoice;
		public nint File;
		public uint StateAction;
		public nint StateData;
		public nint UrlReference;
		public uint ProviderFlags;
		public uint UiContext;
		public nint SignatureSettings;
	}
	// WINTRUST_FILE_INFO
	private struct WinTrustFileInfo
	{
		public uint StructSize;
		public nint FilePath;
		public nint FileHandle;
		public nint KnownSubject;
	}
}
