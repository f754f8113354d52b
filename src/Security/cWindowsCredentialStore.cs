/*
 * Reads a generic credential from the Windows Credential Manager through CredReadW and copies its
 * user name and password into a cCredential. A custom marshaler turns the native buffer that
 * CredRead returns into a managed Credential copy. The runtime then frees that buffer with
 * CredFree through CleanUpNativeData. Only the native-to-managed direction is supported; the
 * managed-to-native methods throw.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace LORDALIX.Security
{
    public static class cWindowsCredentialStore
    {
        // definitions from wincred.h
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct CREDENTIAL_ATTRIBUTE
        {
            private readonly string Keyword;
            private readonly uint Flags;
            private readonly uint ValueSize;
            private readonly IntPtr Value;
        }

        private class CredentialInMarshaler : ICustomMarshaler
        {
            /// <summary>
            /// Field order and types must match the native credential record exactly, because
            /// PtrToStructure reads the fields in sequence and marshals the strings as UTF-16
            /// pointers.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            private class NATIVECREDENTIAL
            {
                public uint Flags;
                public cWindowsCredentialStore.CRED_TYPE Type;
                public string TargetName;
                public string Comment;
                public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
                public uint CredentialBlobSize;
                public IntPtr CredentialBlob;
                public cWindowsCredentialStore.CRED_PERSIST Persist;
                public uint AttributeCount;
                public IntPtr Attributes;
                public string TargetAlias;
                public string UserName;
            }

            public void CleanUpManagedData(Object ManagedObj)
            {
                return;
            }

            /// <summary>
            /// The runtime calls this after MarshalNativeToManaged, so the buffer from CredRead is
            /// released once its contents have been copied.
            /// </summary>
            public void CleanUpNativeData(IntPtr pNativeData)
            {
                if (pNativeData == IntPtr.Zero)
                    return;

                cWindowsCredentialStore.CredFree(pNativeData);
            }

            public int GetNativeDataSize()
            {
                throw new NotImplementedException();
            }

            public IntPtr MarshalManagedToNative(Object obj)
            {
                throw new NotImplementedException();
            }

            public Object MarshalNativeToManaged(IntPtr pNativeData)
            {
                if (pNativeData == IntPtr.Zero)
                    return null;

                // Every field is copied into managed memory, including CredentialBlobSize bytes of
                // the blob, so nothing refers to the native buffer after it is freed.
                NATIVECREDENTIAL nCred = (NATIVECREDENTIAL)Marshal.PtrToStructure(pNativeData, typeof(NATIVECREDENTIAL));

                cWindowsCredentialStore.Credential cred = new cWindowsCredentialStore.Credential
                {
                    UserName = nCred.UserName,
                    TargetName = nCred.TargetName,
                    TargetAlias = nCred.TargetAlias,
                    Type = nCred.Type,
                    Flags = nCred.Flags,
                    Persist = nCred.Persist,
                    LastWritten = nCred.LastWritten,
                    Comment = nCred.Comment,
                    CredentialBlob = new byte[nCred.CredentialBlobSize],
                    Attributes = new cWindowsCredentialStore.CREDENTIAL_ATTRIBUTE[nCred.AttributeCount]
                };
                Marshal.Copy(nCred.CredentialBlob, cred.CredentialBlob, 0, (int)nCred.CredentialBlobSize);
                return cred;
            }

            /// <summary>
            /// The runtime calls this static factory on the type named in MarshalType.
            /// </summary>
            public static ICustomMarshaler GetInstance(String cookie)
            {
                return new CredentialInMarshaler();
            }
        }

        /// <summary>
        /// Values follow the native credential type constants; only GENERIC is passed here.
        /// </summary>
        private enum CRED_TYPE : uint
        {
            GENERIC = 0x00000001,
            DOMAIN_PASSWORD = 0x00000002,
            DOMAIN_CERTIFICATE = 0x00000003,
            DOMAIN_VISIBLE_PASSWORD = 0x00000004,
            GENERIC_CERTIFICATE = 0x00000005,
            DOMAIN_EXTENDED = 0x00000006,
            MAXIMUM = 0x00000007,      // Maximum supported cred type
            MAXIMUM_EX = (MAXIMUM + 1000),  // Allow new applications to run on old OSes
        }

        private enum CRED_PERSIST : uint
        {
            SESSION = 0x00000001,
            LOCAL_MACHINE = 0x00000002,
            ENTERPRISE = 0x00000003,
        }

        [DllImport("advapi32.dll", EntryPoint = "CredFree", SetLastError = true)]
        private static extern bool CredFree([In] IntPtr buffer);

        /// <summary>
        /// The MarshalType string names the nested marshaler with a plus sign, so renaming or
        /// moving that class breaks this call at run time rather than at compile time.
        /// </summary>
        [DllImport("Advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredRead(String target, CRED_TYPE type, int reservedFlag, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "LORDALIX.Security.cWindowsCredentialStore+CredentialInMarshaler")] out Credential credential);

        private class Credential
        {
            public uint Flags;
            public CRED_TYPE Type;
            public string TargetName;
            public string Comment;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
            public byte[] CredentialBlob;
            public CRED_PERSIST Persist;
            public CREDENTIAL_ATTRIBUTE[] Attributes;
            public string TargetAlias;
            public String UserName;
        }


        /// <summary>
        /// Returns true after filling Cred. A missing entry logs a warning and returns false, and
        /// any exception also returns false but without a log entry.
        /// </summary>
        public static bool GetGenericCredential(LORDALIX.Security.cCredential Cred, string TargetName )
        {
            try
            {
                Credential crd;

                if (CredRead(TargetName, CRED_TYPE.GENERIC, 0, out crd))
                {
                    Cred.User = crd.UserName;
                    // The blob is read as UTF-16, so a 10-byte blob gives a 5-character password.
                    string pass = System.Text.Encoding.Unicode.GetString(crd.CredentialBlob);
                    Cred.SetPassword(pass);
                    crd = null;
                    return true;
                }
                LORDALIX.Logging.cLogManager.DefaultLogger.LogEntry(LORDALIX.Logging.LogLevels.Warning, $"The generic entry '{TargetName}' could not be found in the local password store for user '{System.Environment.UserName}");
            }
            catch
            {
            }
            return false;
        }

    }
}
