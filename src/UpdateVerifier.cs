/*
 * Accepts a file only if WinVerifyTrust reports a valid Authenticode signature and the signing
 * certificate's common name equals a fixed name. The trust check runs first, and the certificate
 * is read only after it passes. The result is a tuple: ok, the signer subject once the certificate
 * has been read, and an error message on every failure path.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

internal static class UpdateVerifier
{
    /// <summary>
    /// Compared against the certificate's CN, ignoring case; the whole CN must match.
    /// </summary>
    private const string RequiredSignerCN = "MELDADOR-HOLDING LTD";

    /// <summary>
    /// ExactSpelling binds the export by its exact name, with no A/W suffix lookup.
    /// </summary>
    [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, ref WINTRUST_DATA pWVTData);

    /// <summary>
    /// Not readonly because WinVerifyTrust takes it by ref, which a readonly field cannot be
    /// outside a constructor.
    /// </summary>
    private static Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO
    {
        /// <summary>
        /// Set to the marshaled struct size, which the native API reads to recognize the layout.
        /// </summary>
        public uint cbStruct;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    /// <summary>
    /// Structs are sequential by default, so the field order must match the native WINTRUST_DATA.
    /// </summary>
    private struct WINTRUST_DATA
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    private const uint WTD_UI_NONE = 2;
    private const uint WTD_REVOKE_WHOLECHAIN = 1;
    private const uint WTD_CHOICE_FILE = 1;
    private const uint WTD_STATEACTION_VERIFY = 1;
    private const uint WTD_STATEACTION_CLOSE = 2;
    private const uint WTD_REVOCATION_CHECK_CHAIN = 128;

    public static (bool ok, string signerSubject, string error) Verify(string filePath)
    {
        // A missing file returns at once, before any unmanaged memory is allocated.
        if (!File.Exists(filePath))
            return (false, "", $"File not found: {filePath}");

        var fileInfo = new WINTRUST_FILE_INFO
        {
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
            pcwszFilePath = filePath,
            hFile = IntPtr.Zero,
            pgKnownSubject = IntPtr.Zero
        };

        // pFile must point to a native copy of the file-info struct, so it is marshaled into
        // CoTaskMem, which the finally block frees.
        IntPtr pFileInfo = Marshal.AllocCoTaskMem(Marshal.SizeOf<WINTRUST_FILE_INFO>());
        try
        {
            // fDeleteOld is false because the block is fresh and holds no previous structure to
            // free.
            Marshal.StructureToPtr(fileInfo, pFileInfo, false);

            var data = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                pPolicyCallbackData = IntPtr.Zero,
                pSIPClientData = IntPtr.Zero,
                dwUIChoice = WTD_UI_NONE,
                fdwRevocationChecks = WTD_REVOKE_WHOLECHAIN,
                dwUnionChoice = WTD_CHOICE_FILE,
                pFile = pFileInfo,
                dwStateAction = WTD_STATEACTION_VERIFY,
                hWVTStateData = IntPtr.Zero,
                pwszURLReference = IntPtr.Zero,
                dwProvFlags = WTD_REVOCATION_CHECK_CHAIN,
                dwUIContext = 0,
                pSignatureSettings = IntPtr.Zero
            };

            // Zero means the signature and chain were trusted; any other value is an error code
            // reported below.
            int hr = WinVerifyTrust(IntPtr.Zero, ref WINTRUST_ACTION_GENERIC_VERIFY_V2, ref data);

            // The close call releases the state the verify call left in hWVTStateData. It runs
            // before the hr check, so the state is released on failure too; its own result is
            // ignored.
            data.dwStateAction = WTD_STATEACTION_CLOSE;
            WinVerifyTrust(IntPtr.Zero, ref WINTRUST_ACTION_GENERIC_VERIFY_V2, ref data);

            if (hr != 0)
            {
                return (false, "", $"WinVerifyTrust failed (0x{hr:X8}). The file is not properly signed or the certificate chain is invalid.");
            }
        }
        finally
        {
            // The path string that StructureToPtr allocated goes with the block.
            Marshal.DestroyStructure<WINTRUST_FILE_INFO>(pFileInfo);
            Marshal.FreeCoTaskMem(pFileInfo);
        }

        // Extract signer subject using X509Certificate
        try
        {
            // Reads the signer certificate embedded in the file, then wraps it in X509Certificate2
            // to get GetNameInfo; both are disposed on leaving the scope.
            using var signed = X509Certificate.CreateFromSignedFile(filePath);
            using var cert = new X509Certificate2(signed);
            // The full subject is kept for the return value and for the mismatch message.
            var subject = cert.Subject ?? "";
            
            // The whole CN must equal the required name (case ignored); a longer CN does not match.
            if (!string.Equals(cert.GetNameInfo(X509NameType.SimpleName, false),
                               RequiredSignerCN, StringComparison.OrdinalIgnoreCase))
            {
                return (false, subject, $"Signer certificate does not match. Expected CN={RequiredSignerCN}, got: {subject}");
            }
            
            return (true, subject, "");
        }
        catch (Exception ex)
        {
            // Any exception while reading the certificate becomes a failed result instead of
            // propagating.
            return (false, "", "Failed to extract signer certificate: " + ex.Message);
        }
    }
}
