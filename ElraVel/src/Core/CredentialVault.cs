/*
 * Saves, reads and deletes generic credentials in the Windows Credential Manager through the
 * advapi32 Cred* functions, keyed by a target name. Secrets are stored as UTF-16 bytes. Get reads
 * them back the same way and returns "" for anything missing, empty or unreadable. ConfigManager
 * uses this to stage the API secret and to hold the operator token.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Serilog;

namespace ElraVel.Core
{
    /// <summary>
    /// Stores and reads secrets via the Windows Credential Manager.
    /// </summary>
    public static class CredentialVault
    {
        private const int CRED_TYPE_GENERIC = 1;
        /// <summary>
        /// Credential Manager keeps the credential for this user across logon sessions on this
        /// computer.
        /// </summary>
        private const int CRED_PERSIST_LOCAL_MACHINE = 2;

        /// <summary>
        /// Field order and types must match the native CREDENTIAL layout, because Cred* functions
        /// read and fill it directly.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct CREDENTIAL
        {
            public int Flags;
            public int Type;
            [MarshalAs(UnmanagedType.LPWStr)] public string TargetName;
            [MarshalAs(UnmanagedType.LPWStr)] public string Comment;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
            public int CredentialBlobSize;
            public IntPtr CredentialBlob;
            public int Persist;
            public int AttributeCount;
            public IntPtr Attributes;
            [MarshalAs(UnmanagedType.LPWStr)] public string TargetAlias;
            [MarshalAs(UnmanagedType.LPWStr)] public string UserName;
        }

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredWrite([In] ref CREDENTIAL userCredential, [In] uint flags);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredRead(string target, uint type, uint reservedFlag, out IntPtr credentialPtr);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredDelete(string target, uint type, uint reservedFlag);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern void CredFree([In] IntPtr credentialPtr);

        public static bool Save(string target, string secret)
        {
            IntPtr blobPtr = IntPtr.Zero;
            try
            {
                byte[] blob = Encoding.Unicode.GetBytes(secret ?? "");
                // At least one byte is allocated even for an empty secret, while
                // CredentialBlobSize stays 0. An empty secret is therefore stored with no blob and
                // reads back as "".
                blobPtr = Marshal.AllocHGlobal(Math.Max(blob.Length, 1));
                Marshal.Copy(blob, 0, blobPtr, blob.Length);

                var cred = new CREDENTIAL
                {
                    Type = CRED_TYPE_GENERIC,
                    TargetName = target,
                    UserName = Environment.UserName,
                    Persist = CRED_PERSIST_LOCAL_MACHINE,
                    CredentialBlobSize = blob.Length,
                    CredentialBlob = blobPtr,
                    AttributeCount = 0,
                    Attributes = IntPtr.Zero
                };

                if (!CredWrite(ref cred, 0))
                {
                    Log.Error("Failed to save {Target} to Credential Manager. Win32 error {Error}",
                        target, Marshal.GetLastWin32Error());
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error saving {Target} to Credential Manager", target);
                return false;
            }
            finally
            {
                // The unmanaged copy is freed on every path, including when CredWrite fails or
                // throws.
                if (blobPtr != IntPtr.Zero) Marshal.FreeHGlobal(blobPtr);
            }
        }

        public static string Get(string target)
        {
            IntPtr credPtr = IntPtr.Zero;
            try
            {
                // A false return covers "not stored yet" as well as real failures. Both give "".
                if (!CredRead(target, CRED_TYPE_GENERIC, 0, out credPtr))
                {
                    // Not an error - just means we haven't stored one yet. Don't log as error.
                    return string.Empty;
                }

                var obj = Marshal.PtrToStructure(credPtr, typeof(CREDENTIAL));
                if (!(obj is CREDENTIAL credential))
                    return string.Empty;

                // A zero-size or missing blob reads as "". An empty secret saved by Save comes
                // back the same way.
                if (credential.CredentialBlobSize <= 0 || credential.CredentialBlob == IntPtr.Zero)
                    return string.Empty;

                byte[] blob = new byte[credential.CredentialBlobSize];
                Marshal.Copy(credential.CredentialBlob, blob, 0, credential.CredentialBlobSize);
                // Decoded as UTF-16 to mirror Save. For example, a 10-byte blob gives a
                // 5-character string.
                return Encoding.Unicode.GetString(blob);
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Could not read {Target} from Credential Manager", target);
                return string.Empty;
            }
            finally
            {
                // The native buffer returned by CredRead is released with CredFree, not
                // Marshal.FreeHGlobal.
                if (credPtr != IntPtr.Zero) CredFree(credPtr);
            }
        }

        public static void Delete(string target)
        {
            // A missing credential or any failure is ignored, so this can be called whether or not
            // the target exists.
            try { CredDelete(target, CRED_TYPE_GENERIC, 0); } catch { }
        }
    }
}
