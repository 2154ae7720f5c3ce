/*
 * Verifies a file's Authenticode signatures through wintrust.dll and lists each signer's leaf
 * certificate with its signing timestamp. LoadCertificates marshals the file info, action GUID,
 * trust data and, on newer systems, signature settings into unmanaged memory. It then calls
 * WinVerifyTrust once to check the whole file and learn how many secondary signatures it carries.
 * Next it verifies each signature by index with state kept, walks the provider data for signers
 * and certificates, and closes that state after every pass. VerifyEmbeddedSignature and
 * WinCrypt.GetTimestamp build on that list, and nested finally blocks free each unmanaged buffer
 * in reverse order of allocation.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using Common.ExtensionMethods;
using NLog;

namespace Common.Utilities.FileValidation
{
    public static class WinTrust
    {
        #region Constants

        /// <summary>
        /// Flag values written into WINTRUST_DATA and WINTRUST_SIGNATURE_SETTINGS. They go to
        /// WinVerifyTrust unchanged, so they must match the native wintrust definitions.
        /// </summary>
        private const int SGNR_TYPE_TIMESTAMP = 16;
        private const int WTD_UI_NONE = 2;
        private const int WTD_CHOICE_FILE = 1;
        private const int WTD_REVOKE_NONE = 0;
        private const int WTD_REVOKE_WHOLECHAIN = 1;
        private const int WTD_STATEACTION_IGNORE = 0;
        private const int WTD_STATEACTION_VERIFY = 1;
        private const int WTD_STATEACTION_CLOSE = 2;
        private const int WTD_REVOCATION_CHECK_NONE = 16;
        private const int WTD_REVOCATION_CHECK_CHAIN = 64;
        private const int WTD_UICONTEXT_EXECUTE = 0;
        private const int WSS_VERIFY_SPECIFIC = 1;
        private const int WSS_GET_SECONDARY_SIG_COUNT = 2;

        #endregion

        #region External Funcitons

        /// <summary>
        /// Returns 0 when verification succeeds and a nonzero status otherwise. PreserveSig keeps
        /// that status as a plain int instead of turning it into an exception.
        /// </summary>
        [DllImport("wintrust.dll", EntryPoint = "WinVerifyTrust", CharSet = CharSet.Unicode, PreserveSig = true, SetLastError = false)]
        static extern int WinVerifyTrust(IntPtr hWind, IntPtr pgActionID, IntPtr pWVTData);

        /// <summary>
        /// Turns the hWVTStateData handle left by a VERIFY call into a pointer to
        /// CRYPT_PROVIDER_DATA. That data, and everything reached through it, belongs to the state
        /// and is read only before the matching CLOSE call.
        /// </summary>
        [DllImport("wintrust.dll", EntryPoint = "WTHelperProvDataFromStateData", CharSet = CharSet.Unicode, PreserveSig = true, SetLastError = false)]
        static extern IntPtr WTHelperProvDataFromStateData(IntPtr hStateData);

        /// <summary>
        /// Returns the signer record at idxSigner in the provider data. LoadCertificates asks only
        /// for primary signers, never countersigners.
        /// </summary>
        [DllImport("wintrust.dll", EntryPoint = "WTHelperGetProvSignerFromChain", CharSet = CharSet.Unicode, PreserveSig = true, SetLastError = false)]
        static extern IntPtr WTHelperGetProvSignerFromChain(IntPtr pProvData, int idxSigner, bool fCounterSigner, int idxCounterSigner);

        /// <summary>
        /// Returns a pointer to the certificate at idxCert in the given signer's chain.
        /// </summary>
        [DllImport("wintrust.dll", EntryPoint = "WTHelperGetProvCertFromChain", CharSet = CharSet.Unicode, PreserveSig = true, SetLastError = false)]
        static extern IntPtr WTHelperGetProvCertFromChain(IntPtr pSgnr, int idxCert);

        #endregion

        #region Load Certificate & Cert Verification API

        /// <summary>
        /// Returns one entry per signer certificate found, paired with its signing timestamp, or
        /// with DateTime.MinValue when it has none. An unsigned file, or a file whose first
        /// whole-file verification fails, yields an empty list. A failing status does not raise an
        /// exception.
        /// </summary>
        public static List<KeyValuePair<X509Certificate2, DateTime>> LoadCertificates(string fileName)
        {
            var certificates = new List<KeyValuePair<X509Certificate2, DateTime>>();

            // Copies the path into unmanaged memory as the wide string pcwszFilePath expects on
            // Windows. It is freed in the outermost finally.
            var wszFilePathPointer = Marshal.StringToHGlobalAuto(fileName);
            // No owner window is passed, which fits the WTD_UI_NONE choice below.
            var hWndPointer = IntPtr.Zero;

            // This GUID is handed to WinVerifyTrust as the action identifier; it is copied into
            // unmanaged memory once, before the calls.
            var wgaGenericAction = new Guid("{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}");
            var wgaGenericActionBytes = wgaGenericAction.ToByteArray();

            try
            {
                // cbStruct tells the native API the size of the structure it receives.
                // pcwszFilePath points at the unmanaged path copy, and no file handle is supplied.
                var wfiFileInfoData = new WINTRUST_FILE_INFO
                {
                    cbStruct = Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)),
                    pcwszFilePath = wszFilePathPointer,
                    hFile = IntPtr.Zero,
                    pgKnownSubject = IntPtr.Zero
                };

                // Declared before the try because the finally below frees it.
                var wfiFileInfoDataPointer = IntPtr.Zero;

                try
                {

                    wfiFileInfoDataPointer = Marshal.AllocHGlobal(wfiFileInfoData.cbStruct);

                    // Write File Info Data to pointer                
                    Marshal.StructureToPtr(wfiFileInfoData, wfiFileInfoDataPointer, false);

                    // The trust request asks for no UI, checks revocation across the whole chain
                    // and uses the file info as subject. STATEACTION_IGNORE means this first call
                    // leaves no state that would need closing.
                    var wvtFileData = new WINTRUST_DATA
                    {
                        cbStruct = Marshal.SizeOf(typeof(WINTRUST_DATA)),
                        pPolicyCallbackData = IntPtr.Zero,
                        pSIPClientData = IntPtr.Zero,
                        dwUIChoice = WTD_UI_NONE,
                        fdwRevocationChecks = WTD_REVOKE_WHOLECHAIN,
                        dwUnionChoice = WTD_CHOICE_FILE,
                        pFile = wfiFileInfoDataPointer,
                        dwStateAction = WTD_STATEACTION_IGNORE,
                        hWVTStateData = IntPtr.Zero,
                        pwszURLReference = IntPtr.Zero,
                        dwProvFlags = WTD_REVOCATION_CHECK_CHAIN,
                        dwUIContext = WTD_UICONTEXT_EXECUTE,
                        pSignatureSettings = IntPtr.Zero
                    };
                    var signatureSettings = new WINTRUST_SIGNATURE_SETTINGS();
                    var isWin8OrLater = Environment.OSVersion.Version > new Version(6, 2, 0, 0);
                    var signatureSettingsPointer = IntPtr.Zero;
                    if (isWin8OrLater)
                    {
                        // WSS_GET_SECONDARY_SIG_COUNT makes the first WinVerifyTrust call fill
                        // cSecondarySigs with the number of signatures beyond the primary one.
                        signatureSettings = new WINTRUST_SIGNATURE_SETTINGS
                        {
                            cbStruct = Marshal.SizeOf(typeof(WINTRUST_SIGNATURE_SETTINGS)),
                            dwIndex = 0,
                            dwFlags = WSS_GET_SECONDARY_SIG_COUNT,
                            cSecondarySigs = 0,
                            dwVerifiedSigIndex = 0,
                            pCryptoPolicy = IntPtr.Zero
                        };
                        signatureSettingsPointer = Marshal.AllocHGlobal(signatureSettings.cbStruct);
                        Marshal.StructureToPtr(signatureSettings, signatureSettingsPointer, false);
                        // The trust data holds only the pointer. Later changes to the managed
                        // signatureSettings take effect only after they are marshaled back into
                        // this buffer.
                        wvtFileData.pSignatureSettings = signatureSettingsPointer;
                    }

                    try
                    {

                        // The action GUID is passed to WinVerifyTrust by pointer, so its 16 bytes
                        // are copied into their own unmanaged block.
                        var wgaGenericActionPointerUnmanaged = Marshal.AllocHGlobal(wgaGenericActionBytes.Length);
                        try
                        {
                            Marshal.Copy(wgaGenericActionBytes, 0, wgaGenericActionPointerUnmanaged, wgaGenericActionBytes.Length);

                            // One unmanaged copy of the trust data is reused by every call below.
                            // Managed changes to wvtFileData reach the API only after
                            // StructureToPtr rewrites this buffer.
                            var wvtFileDataUnmanaged = Marshal.AllocHGlobal(wvtFileData.cbStruct);
                            try
                            {
                                Marshal.StructureToPtr(wvtFileData, wvtFileDataUnmanaged, false);
                                // The first call verifies the whole file with state ignored. On
                                // newer systems it also writes the secondary signature count into
                                // the settings buffer.
                                var result = WinVerifyTrust(hWndPointer, wgaGenericActionPointerUnmanaged, wvtFileDataUnmanaged);
                                // TRUST_E_NOSIGNATURE
                                if (result == unchecked((int)0x800B0100))
                                {
                                    // Returning from inside the try still runs every enclosing
                                    // finally, so all buffers are freed before the empty list goes
                                    // back.
                                    return certificates;
                                }
                                // Any other nonzero status also ends with an empty list, so no
                                // certificates are read from a file that failed the whole-file
                                // check.
                                if (result != 0)
                                {
                                    return certificates;
                                }

                                if (isWin8OrLater)
                                {
                                    // Reads the settings back because the native call wrote
                                    // cSecondarySigs into unmanaged memory, not into the managed
                                    // struct.
                                    signatureSettings = (WINTRUST_SIGNATURE_SETTINGS)Marshal.PtrToStructure(signatureSettingsPointer, typeof(WINTRUST_SIGNATURE_SETTINGS));
                                }

                                // Counts the primary signature plus the secondary ones. A file
                                // with cSecondarySigs of 2 gives signerCount 3 and passes with
                                // dwIndex 0, 1 and 2. Systems on the older path always get 1.
                                var signerCount = isWin8OrLater ? 1 + signatureSettings.cSecondarySigs : 1;
                                for (var signerIndex = 0; signerIndex < signerCount; signerIndex++)
                                {
                                    // With settings attached, each pass picks one signature by
                                    // index through WSS_VERIFY_SPECIFIC. The change is written
                                    // into the buffer the trust data points at.
                                    if (signatureSettingsPointer != IntPtr.Zero)
                                    {
                                        signatureSettings.dwIndex = signerIndex;
                                        signatureSettings.dwFlags = WSS_VERIFY_SPECIFIC;
                                        Marshal.StructureToPtr(signatureSettings, signatureSettingsPointer, false);
                                    }
                                    // VERIFY keeps state after the call so provider data can be
                                    // read. hWVTStateData is cleared so each pass opens its own
                                    // state instead of handing back the previous handle.
                                    wvtFileData.dwStateAction = WTD_STATEACTION_VERIFY;
                                    wvtFileData.hWVTStateData = IntPtr.Zero;
                                    Marshal.StructureToPtr(wvtFileData, wvtFileDataUnmanaged, false);
                                    // This status applies only to the signature selected for this
                                    // pass.
                                    result = WinVerifyTrust(hWndPointer, wgaGenericActionPointerUnmanaged, wvtFileDataUnmanaged);
                                    try
                                    {
                                        // Read back to pick up the hWVTStateData that the VERIFY
                                        // call stored in the unmanaged copy, even when it failed.
                                        wvtFileData = (WINTRUST_DATA)Marshal.PtrToStructure(wvtFileDataUnmanaged, typeof(WINTRUST_DATA));
                                        // A signature that fails verification adds nothing. The
                                        // continue still passes through the finally, so its state
                                        // is closed.
                                        if (result != 0)
                                        {
                                            continue;
                                        }

                                        var providerData = WTHelperProvDataFromStateData(wvtFileData.hWVTStateData);
                                        // Copies the native provider data into a managed struct to
                                        // read csSigners and sftSystemTime. The raw pointer is
                                        // still what the helper calls receive.
                                        var cryptProviderData = (CRYPT_PROVIDER_DATA)Marshal.PtrToStructure(providerData, typeof(CRYPT_PROVIDER_DATA));
                                        // Walks each signer the state reports; a csSigners of 0
                                        // makes the pass add nothing.
                                        for (var index = 0; index < cryptProviderData.csSigners; index++)
                                        {
                                            // fCounterSigner false with counter index 0 selects
                                            // the primary signer record at this index, not a
                                            // countersignature.
                                            var cryptProviderSignerPointer = WTHelperGetProvSignerFromChain(providerData, index, false, 0);
                                            var cryptProviderSigner = (CRYPT_PROVIDER_SGNR)Marshal.PtrToStructure(cryptProviderSignerPointer, typeof(CRYPT_PROVIDER_SGNR));
                                            // Chain element 0 is the signer's own (leaf) certificate,
                                            // whatever the signer index.
                                            var cryptProviderCertificate = (CRYPT_PROVIDER_CERT)Marshal.PtrToStructure(WTHelperGetProvCertFromChain(cryptProviderSignerPointer, 0), typeof(CRYPT_PROVIDER_CERT));
                                            X509Certificate2 x509Certificate2 = null;
                                            // A zero cbStruct is treated as no certificate
                                            // present, and that signer is then skipped below.
                                            if (cryptProviderCertificate.cbStruct > 0)
                                            {
                                                // pCert is a native certificate context pointer,
                                                // which this constructor wraps as a managed
                                                // certificate.
                                                x509Certificate2 = new X509Certificate2(cryptProviderCertificate.pCert);
                                            }

                                            // MinValue stays as the no-timestamp marker, and
                                            // VerifyEmbeddedSignature treats it as a failure.
                                            var timestamp = DateTime.MinValue;
                                            // A time equal to the current system time means no
                                            // timestamp; either half of the FILETIME differing
                                            // makes it count.
                                            if (cryptProviderSigner.sftVerifyAsOf.dwHighDateTime != cryptProviderData.sftSystemTime.dwHighDateTime || cryptProviderSigner.sftVerifyAsOf.dwLowDateTime != cryptProviderData.sftSystemTime.dwLowDateTime)
                                            {
                                                // Joins the two FILETIME halves into one 64-bit
                                                // count. The (uint) cast stops a low half with its
                                                // top bit set from sign-extending: a low of -1
                                                // becomes 0xFFFFFFFF instead of filling the upper 32
                                                // bits with ones and wiping out the high half.
                                                timestamp = DateTime.FromFileTimeUtc(((long)cryptProviderSigner.sftVerifyAsOf.dwHighDateTime << 32) | (uint)cryptProviderSigner.sftVerifyAsOf.dwLowDateTime);
                                            }    

                                            // An entry is added only when there is a certificate,
                                            // but a certificate without a timestamp is still kept,
                                            // paired with MinValue.
                                            if(x509Certificate2 != null)
                                            {
                                                certificates.Add(new KeyValuePair<X509Certificate2, DateTime>(x509Certificate2, timestamp));
                                            }
                                        }
                                    }
                                    finally
                                    {
                                        // Every VERIFY, failed or not, is closed with STATEACTION_CLOSE
                                        // so the state data it allocated is released, even if
                                        // reading signers throws.
                                        wvtFileData.dwStateAction = WTD_STATEACTION_CLOSE;
                                        // Marshaled again so the CLOSE action reaches the API,
                                        // along with the state handle that was read back after
                                        // VERIFY.
                                        Marshal.StructureToPtr(wvtFileData, wvtFileDataUnmanaged, false);
                                        WinVerifyTrust(hWndPointer, wgaGenericActionPointerUnmanaged, wvtFileDataUnmanaged);
                                    }
                                }
                            }
                            finally
                            {
                                // Freed only after the last CLOSE call, which still needs this
                                // buffer.
                                Marshal.FreeHGlobal(wvtFileDataUnmanaged);
                            }
                        }
                        finally
                        {
                            // The GUID buffer must outlive every WinVerifyTrust call, including
                            // each CLOSE.
                            Marshal.FreeHGlobal(wgaGenericActionPointerUnmanaged);
                        }
                    }
                    finally
                    {
                        // This buffer is allocated only on the newer-system path, so a zero
                        // pointer means there is nothing to free.
                        if (signatureSettingsPointer != IntPtr.Zero)
                        {
                            Marshal.FreeHGlobal(signatureSettingsPointer);
                        }
                    }
                }
                finally
                {
                    // The file info buffer is freed after the trust data that points at it is
                    // gone.
                    Marshal.FreeHGlobal(wfiFileInfoDataPointer);
                }
            }
            finally
            {
                // Freed last because the file info structure points at this path for the whole
                // method.
                Marshal.FreeHGlobal(wszFilePathPointer);
            }
            // Reached after every pass has run. Entries come in pass order and, within a pass, in
            // signer order.
            return certificates;
        }

        #endregion

        #region Native Structs

        struct CMSG_SIGNER_INFO
        {
            internal int dwVersion;
            internal CRYPT_INTEGER_BLOB Issuer;
            internal CRYPT_INTEGER_BLOB SerialNumber;
            internal CRYPT_ALGORITHM_IDENTIFIER HashAlgorithm;
            internal CRYPT_ALGORITHM_IDENTIFIER HashEncryptionAlgorithm;
            internal CRYPT_INTEGER_BLOB EncryptedHash;
            internal CRYPT_ATTRIBUTES AuthAttrs;
            internal CRYPT_ATTRIBUTES UnauthAttrs;
        }

        struct CRYPT_ALGORITHM_IDENTIFIER
        {
            internal IntPtr pszObjId;
            internal CRYPT_INTEGER_BLOB Parameters;
        }

        struct CRYPT_ATTRIBUTES
        {
            internal int cAttr;
            internal IntPtr rgAttr;
        }

        struct CRYPT_INTEGER_BLOB
        {
            internal int cbData;
            internal IntPtr pbData;
        }

        /// <summary>
        /// Read from the pointer WTHelperGetProvCertFromChain returns. Only cbStruct and pCert are
        /// used, but every field keeps its native order and width so the offsets line up, with each
        /// bool marshaled as a 4-byte BOOL.
        /// </summary>
        struct CRYPT_PROVIDER_CERT
        {
            internal int cbStruct;
            internal IntPtr pCert;
            internal bool fCommercial;
            internal bool fTrustedRoot;
            internal bool fSelfSigned;
            internal bool fTestCert;
            internal int dwRevokedReason;
            internal int dwConfidence;
            internal int dwError;
            internal IntPtr pTrustListContext;
            internal bool fTrustListSignerCert;
            internal IntPtr pCtlContext;
            internal int dwCtlError;
            internal bool fIsCyclic;
            internal IntPtr pChainElement;
        }

        /// <summary>
        /// Managed view of the native provider data. csSigners and sftSystemTime are read, so every
        /// earlier field must keep its native order and size for those offsets to be right.
        /// </summary>
        struct CRYPT_PROVIDER_DATA
        {
            internal int cbStruct;
            internal IntPtr pWintrustData;
            internal bool fOpenedFile;
            internal IntPtr hWndParent;
            internal IntPtr pgActionID;
            internal IntPtr hProv;
            internal int dwError;
            internal int dwRegSecuritySettings;
            internal int dwRegPolicySettings;
            internal IntPtr psPfns;
            internal int cdwTrustStepErrors;
            internal IntPtr padwTrustStepErrors;
            internal int chStores;
            internal IntPtr pahStores;
            internal int dwEncoding;
            internal IntPtr hMsg;
            internal int csSigners;
            internal IntPtr pasSigners;
            internal int csProvPrivData;
            internal IntPtr pasProvPrivData;
            internal int dwSubjectChoice;
            internal IntPtr pPDSip;
            internal IntPtr pszUsageOID;
            internal bool fRecallWithState;
            /// <summary>
            /// Copied from the provider data and compared with each signer's verify time.
            /// </summary>
            internal System.Runtime.InteropServices.ComTypes.FILETIME sftSystemTime;
            internal IntPtr pszCTLSignerUsageOID;
            internal int dwProvFlags;
            internal int dwFinalError;
            internal IntPtr pRequestUsage;
            internal int dwTrustPubSettings;
            internal int dwUIStateFlags;
        }

        /// <summary>
        /// Managed view of one native signer record; sftVerifyAsOf supplies the timestamp.
        /// </summary>
        struct CRYPT_PROVIDER_SGNR
        {
            internal int cbStruct;
            internal System.Runtime.InteropServices.ComTypes.FILETIME sftVerifyAsOf;
            internal int csCertChain;
            internal IntPtr pasCertChain;
            internal int dwSignerType;
            internal IntPtr psSigner;
            internal int dwError;
            internal int csCounterSigners;
            internal IntPtr pasCounterSigners;
            internal IntPtr pChainContext;
        }

        /// <summary>
        /// Layout of the structure WinVerifyTrust receives. cbStruct comes from Marshal.SizeOf of
        /// this struct, so adding or reordering fields changes what the API sees.
        /// </summary>
        struct WINTRUST_DATA
        {
            internal int cbStruct;
            internal IntPtr pPolicyCallbackData;
            internal IntPtr pSIPClientData;
            internal int dwUIChoice;
            internal int fdwRevocationChecks;
            internal int dwUnionChoice;
            internal IntPtr pFile;
            internal int dwStateAction;
            /// <summary>
            /// Filled by a VERIFY call and handed back with CLOSE; the first call, with state
            /// ignored, leaves it zero.
            /// </summary>
            internal IntPtr hWVTStateData;
            internal IntPtr pwszURLReference;
            internal int dwProvFlags;
            internal int dwUIContext;
            /// <summary>
            /// Set only when signature settings are in use; zero otherwise.
            /// </summary>
            internal IntPtr pSignatureSettings;
        }

        struct WINTRUST_FILE_INFO
        {
            internal int cbStruct;
            internal IntPtr pcwszFilePath;
            internal IntPtr hFile;
            internal IntPtr pgKnownSubject;
        }

        /// <summary>
        /// Passed to the native call in both directions: dwIndex and dwFlags go in, and
        /// cSecondarySigs comes back after a count request.
        /// </summary>
        struct WINTRUST_SIGNATURE_SETTINGS
        {
            internal int cbStruct;
            internal int dwIndex;
            internal int dwFlags;
            internal int cSecondarySigs;
            internal int dwVerifiedSigIndex;
            internal IntPtr pCryptoPolicy;
        }

        #endregion

        /// <summary>
        /// True only when LoadCertificates returns at least one entry and every entry has both a
        /// certificate and a timestamp. One untimestamped signer makes the whole file fail, and any
        /// exception also gives false.
        /// </summary>
        public static bool VerifyEmbeddedSignature(string filename)
        {
            try
            {
                var certificates = WinTrust.LoadCertificates(filename);
                if (certificates == null || certificates.Count < 1)
                {
                    return false;
                }

                foreach (var cert in certificates)
                {
                    // For example, a file whose single signer has no timestamp carries MinValue
                    // here, so the method returns false even though the signature verified.
                    if (cert.Key == null || cert.Value == DateTime.MinValue)
                    {
                        return false;
                    }
                }

                return true;

            }
            catch (Exception)
            {
                // hide errors
            }
            return false;
        }
    }




}
