using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace ValbeLor;

// Authenticity check for an installer before the agent runs it:
//   1. WinVerifyTrust with revocation checks skipped - is the file signed and
//      untampered. Offline, so a machine without network is not refused.
//   2. The signer is extracted from the file.
//   3. The signer must be a trusted publisher, or the same publisher as the
//      running agent itself.
public static class InstallerSignature
{
	/// <summary>Returns <c>null</c> when the installer is authentic and trusted, otherwise a human-readable refusal reason.</summary>
	public static string? Verify(string installerPath)
	{
		if (!OperatingSystem.IsWindows())
			return "not a Windows host";
		try
		{
			var status = WinVerifyTrustFile(installerPath);
			// Any nonzero status refuses. X8 prints a negative HRESULT as its eight-digit unsigned
			// form.
			if (status != 0)
				return $"WinVerifyTrust 0x{status:X8}";
			// Only reached once WinVerifyTrust has accepted the file.
			var (name, thumb) = SignerOf(installerPath);
			if (name is null)
				return "installer is not signed";
			if (AclPolicy.IsTrustedPublisher(name, thumb))
				return null;
			// Otherwise the installer must share the running agent's publisher.
			var own = Environment.ProcessPath is { } agentPath ? SignerOf(agentPath).Signer : null;
			if (own is null)
				return "this agent is not signed and the installer publisher is not on the built-in list: update manually with a signed setup";
			return AclPolicy.SamePublisher(name, own) ? null : $"publisher mismatch: installer '{name}', agent '{own}'";
		}
		catch (Exception ex)
		{
			// Every failure becomes a refusal reason, so Verify never throws and never returns
			// null from here.
			return "signature check failed: " + ex.Message;
		}
	}

	// The signer's subject and thumbprint, or nulls when unsigned.
	private static (string? Signer, string? Thumbprint) SignerOf(string path)
	{
		try
		{
			// Any load failure, including a file with no signature, reads as unsigned.
			using var signed = X509CertificateLoader.LoadCertificate(
				X509Certificate.CreateFromSignedFile(path).Export(X509ContentType.Cert));
			return (signed.Subject, signed.Thumbprint);
		}
		catch
		{
			return (null, null);
		}
	}

	// ---- WinVerifyTrust -----------------------------------------------------

	private static readonly Guid WintrustActionGenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
	/// <summary>
	/// These values must match the Win32 WinTrust constants.
	/// </summary>
	private const uint WTD_UI_NONE = 2;
	private const uint WTD_REVOKE_NONE = 0;
	private const uint WTD_CHOICE_FILE = 1;
	private const uint WTD_STATEACTION_VERIFY = 1;
	private const uint WTD_STATEACTION_CLOSE = 2;

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	private struct WintrustFileInfo
	{
		public uint cbStruct;
		public nint pcwszFilePath;
		public nint hFile;
		public nint pgKnownSubject;
	}

	/// <summary>
	/// Field order and sizes must match the native structure; fields not set stay zero.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	private struct WintrustData
	{
		public uint cbStruct;
		public nint pPolicyCallbackData;
		public nint pSIPClientData;
		public uint dwUIChoice;
		public uint fdwRevocationChecks;
		public uint dwUnionChoice;
		public nint pFile;
		public uint dwStateAction;
		public nint hWVTStateData;
		public nint pwszURLReference;
		public uint dwProvFlags;
		public uint dwUIContext;
		public nint pSignatureSettings;
	}

	[DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
	private static extern int WinVerifyTrust(nint hwnd, ref Guid action, ref WintrustData data);

	internal static int WinVerifyTrustFile(string path)
	{
		// Both unmanaged buffers must stay alive until the close call returns; they are freed in
		// finally.
		var pathPtr = Marshal.StringToHGlobalUni(path);
		var fileInfoPtr = nint.Zero;
		try
		{
			var fileInfo = new WintrustFileInfo
			{
				cbStruct = (uint)Marshal.SizeOf<WintrustFileInfo>(),
				pcwszFilePath = pathPtr,
			};
			fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WintrustFileInfo>());
			Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);

			var data = new WintrustData
			{
				cbStruct = (uint)Marshal.SizeOf<WintrustData>(),
				dwUIChoice = WTD_UI_NONE,
				fdwRevocationChecks = WTD_REVOKE_NONE,
				dwUnionChoice = WTD_CHOICE_FILE,
				pFile = fileInfoPtr,
				dwStateAction = WTD_STATEACTION_VERIFY,
			};
			var action = WintrustActionGenericVerifyV2;
			// A window handle of -1 tells WinVerifyTrust there is no interactive user to prompt.
			var result = WinVerifyTrust(new IntPtr(-1), ref action, ref data);

			// Release the provider state the verify call allocated.
			data.dwStateAction = WTD_STATEACTION_CLOSE;
			// The close call's result is ignored; only the verify result is returned.
			WinVerifyTrust(new IntPtr(-1), ref action, ref data);
			return result;
		}
		finally
		{
			if (fileInfoPtr != nint.Zero)
				Marshal.FreeHGlobal(fileInfoPtr);
			Marshal.FreeHGlobal(pathPtr);
		}
	}
}
