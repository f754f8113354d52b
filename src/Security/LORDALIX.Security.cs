using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Net;
using System.DirectoryServices;

using System.Security.Cryptography;
using System.Security; // for SecureString
using LORDALIX.Logging;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using System.Security.Principal;
using System.Security.Permissions;
using System.Net.Mail;

namespace LORDALIX.Security
{
    /// <summary>
    /// Base 32 encoding and decoding
    /// https://github.com/google/google-authenticator-android/blob/master/AuthenticatorApp/src/main/java/com/google/android/apps/authenticator/Base32String.java
    /// accepted also pading characters
    /// </summary>
    public static class cBase32
    {
        /// <summary>
        /// Each group of 8 input bytes gives 5 output characters: 8 bits per byte, and 5 bits per
        /// character.
        /// </summary>
        const int IN_BYTE_SIZE = 8;
        const int OUT_BYTE_SIZE = 5;
        static char[] alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".ToCharArray();

        public static string Encode( byte [] data)
        {
            // Capacity covers the 8/5 growth plus padding room. For example, 5 bytes give
            // (5+7)*8/5 = 19.
            System.Text.StringBuilder str = new System.Text.StringBuilder((data.Length + 7) * IN_BYTE_SIZE / OUT_BYTE_SIZE);

            // Long processing.
            int i = 0; // index into data
            int currByte; // current byte 
            int nextByte; // next byte
            int dataInBuffer = 0; // number of bits in the end of currByte
            int charCode = 0; // holds the current character flagged by the first 5 bits
            // dataInBuffer is the bit offset already used within data[i]. A character either fits
            // inside the current byte or spans into the next one.
            while (i < data.Length)
            {
                // A C# byte is never negative, so this conversion keeps the value unchanged.
                currByte = (data[i] >= 0) ? data[i] : (data[i] + 256); // convert negatives.

                // Prepare the first byte
                if (dataInBuffer > (IN_BYTE_SIZE - OUT_BYTE_SIZE))
                {
                    if (i + 1 < data.Length)
                        nextByte = (data[i + 1] >= 0) ? data[i + 1] : (data[i + 1] + 256);
                    else
                        nextByte = 0; // padding

                    // Example: with offset 6, the low 2 bits of currByte are shifted left by 3,
                    // and the top 3 bits of nextByte are added.
                    charCode = (currByte & (0xff >> dataInBuffer));
                    // Move the high-order n bits of the low-order byte to the opposite end (the high side).
                    dataInBuffer = (dataInBuffer + OUT_BYTE_SIZE) % IN_BYTE_SIZE;
                    charCode <<= dataInBuffer;
                    // adds the remaining zero'ed off bits from nextByte
                    charCode |= (nextByte >> (IN_BYTE_SIZE - dataInBuffer));
                    i++;
                }
                else
                {
                    charCode = (currByte >> (IN_BYTE_SIZE - (dataInBuffer + OUT_BYTE_SIZE))) & 0x1f;
                    dataInBuffer = (dataInBuffer + OUT_BYTE_SIZE) % IN_BYTE_SIZE;
                    // Only an offset that wraps to exactly 0 means a byte ended on a character
                    // boundary; the spanning branch above always advances i.
                    if (dataInBuffer == 0)
                    // We consumed exactly one byte of data.
                        i++;
                }

                // Print the char
                str.Append(alphabet[charCode]);
            }

            // padding
            if (str.Length % ( IN_BYTE_SIZE ) != 0 )
            { 
                int NewLength = str.Length / IN_BYTE_SIZE * IN_BYTE_SIZE + IN_BYTE_SIZE;
                while ( str.Length < NewLength )
                    str.Append('=');
            }

            return str.ToString();
        }

        /// <summary>
        /// Each character must fit in a byte (Latin-1). Any character above 0xFF, a null string or
        /// an empty string returns null.
        /// </summary>
        public static string Encode(string Secret)
        {
            if (string.IsNullOrEmpty(Secret))
                return null;
            byte[] Bytes = new byte[Secret.Length];
            for ( int I=0; I< Secret.Length;I++)
            {
                char C = Secret[I];
                if (C > 0xff)
                    return null;
                Bytes[I] = (byte)C;
            }
            return Encode(Bytes);
        }

        /// <summary>
        /// 
        /// https://github.com/google/google-authenticator-android/blob/master/AuthenticatorApp/src/main/java/com/google/android/apps/authenticator/Base32String.java
        /// </summary>
        /// <param name="EncodedString"></param>
        /// <returns></returns>
        public static byte[] Decode( string EncodedString)
        {
            if (string.IsNullOrEmpty(EncodedString))
                return null;
            // Input length must give a whole number of bytes; padded input is always a multiple of
            // 8 characters. For example, 2 characters give 10 bits and pass, and 3 characters give
            // 15 bits and are rejected.
            if (EncodedString.Length * OUT_BYTE_SIZE % IN_BYTE_SIZE != 0)
                return null;
           
            // Decoding ignores case: input and alphabet are both lowercased.
            EncodedString = EncodedString.ToLower();
            string AlphabetString = new string(alphabet).ToLower();

            byte[] bytes;
            // we accept also padding characters
            bytes = new byte[EncodedString.Length * OUT_BYTE_SIZE / IN_BYTE_SIZE];
            int currByte = 0;
            int digit;
            int dataInBuffer = IN_BYTE_SIZE; // number of bits still free in currByte
            int index = 0;
            for ( int I=0;I< EncodedString.Length;I++)
            {
                digit = AlphabetString.IndexOf(EncodedString[I]);
                if ( digit == -1)
                {
                    // Padding must run to the end of the string. The count 6, 4, 3 or 1 maps to 1,
                    // 2, 3 or 4 data bytes in the last block; other counts are rejected.
                    if ( EncodedString[I] == '=')
                    {
                        int PadChars = 0;
                        while ( I < EncodedString.Length)
                        {
                        if (EncodedString[I] != '=')
                                return null;
                            PadChars++;
                            I++;
                        }
                        int ResLength;
                        switch ( PadChars)
                        {
                            case 6: ResLength = bytes.Length - 4;break;
                            case 4: ResLength = bytes.Length - 3;break;
                            case 3: ResLength = bytes.Length - 2; break;
                            case 1: ResLength = bytes.Length - 1; break;
                            default:
                                return null;
                        }
                        byte [] ResBytes = new byte[ResLength];
                        for ( int J = 0;J< ResLength;J++)
                            ResBytes[J] = bytes[J];
                        bytes = ResBytes; break;
                    } else
                        return null;
                }
                else
                {
                    // More than 5 free bits means the whole digit fits into the current byte.
                    if (dataInBuffer > OUT_BYTE_SIZE)
                    // Current digit is not the last bit of this byte
                    {
                        int shift = dataInBuffer - OUT_BYTE_SIZE;
                        int nextByte = digit << shift;   //  Shift left to add to leftover
                        currByte |= nextByte;            //  Add next bits to leftover
                        dataInBuffer -= OUT_BYTE_SIZE;
                    }
                    else
                    // All or the last bit of the digit
                    {
                        int shift = OUT_BYTE_SIZE - dataInBuffer;
                        int nextByte = digit >> shift;  //  Shift right to get remaining bit(s)
                        currByte |= nextByte;           //  Add next bit(s) to leftover
                        bytes[index++] = (byte)currByte;       //  Write byte
                        // Bits of the digit left after completing a byte start the next byte at
                        // its top.
                        currByte = digit << (IN_BYTE_SIZE - shift);  // Shift next bits into byte
                        dataInBuffer += (IN_BYTE_SIZE - OUT_BYTE_SIZE);
                    }
                }
            }
            return bytes;
        }


        /// <summary>
        /// Tries to decode a given string to a normal .Net-String
        /// </summary>
        /// <param name="EncodedString"></param>
        /// <param name="DecodedString"></param>
        /// <returns></returns>
        public static bool TryDecode(string EncodedString, out string DecodedString )
        {
            DecodedString = null;
            byte[] Bytes = Decode(EncodedString);
            if (Bytes == null)
                return false;
            string S = ""; 
            for (int I = 0; I < Bytes.Length; I++ )
            {
                byte B = Bytes[I];
                if (B < 32)
                    return false;
                S += ((char)B).ToString();
            }
            DecodedString = S;
            return true;
        }

        /// <summary>
        /// Strips the '=' padding only; a null argument throws.
        /// </summary>
        public static string Trim( string EncodedString)
        {
            return EncodedString.TrimEnd('=');
        }

    }

    /// <summary>
    /// Stores and uses a user name and password in a safer way
    /// The password is stored inside a SecureString and a special logon function can
    /// be used to access SMB network shares
    /// </summary>
    public class cCredential : IDisposable, ICloneable
    {
        public string Domain;
        private string privUser = null;
        public SecureString Password = null;
        public bool Valid = false;
        /// <summary>
        /// Values are the native logon type codes passed to LogonUser; only Interactive is used.
        /// </summary>
        enum LogonType
        {
            Interactive = 2,
            Network = 3,
            Batch = 4,
            Service = 5,
            NetworkCleartext = 8,
            NewCredentials = 9
        }

        enum LogonProvider
        {
            Default = 0
        }

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LogonUser(
            string lpszUsername, string lpszDomain, IntPtr lpszPassword,
            LogonType dwLogonType, LogonProvider dwLogonProvider, out IntPtr phToken
            );

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hHandle);

        /// <summary>
        /// A string used for identifing this credential with a name
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Optional combination of domain and name: DOMAIN\Name
        /// </summary>
        public string User
        {
            get { return privUser; }
            set
            {
                if (value == null)
                    privUser = null;
                else if (value.Contains('\\'))
                {
                    string[] Parts = value.Split('\\');
                    Domain = Parts[0];
                    privUser = Parts[1];
                }
                else if (value.Contains('@'))
                {
                    string[] Parts = value.Split('@');
                    Domain = Parts[1];
                    privUser = Parts[0];
                }
                else
                    privUser = value;
            }
        }

        IntPtr privUserHandle = IntPtr.Zero;
        /// <summary>
        /// Returns an IntPtr userhandle that can be used in ImpersonateLoggedOnUser.<br/>
        /// The user represented by the userhandle can also be used in FileSecurity.AddAccessRule.<br/>
        /// The handle is generated on the first call<br/>
        /// Do not use the returned handle in a SafeAccessTokenHandle.FromHandle.<br/>
        /// You'll then get a SafeAccessTokenHandle that is named invalid and cannot be used to form WindowsIdentity.<br/>
        /// Use SafeAccessToken instead if you need a token/identity
        /// </summary>
        /// <returns></returns>
        public IntPtr UserHandle
        {
            // A logon is tried only while the handle is zero, so a failed logon is retried on
            // every access. A successful handle is cached until Dispose.
            get
            {
                if (privUserHandle == IntPtr.Zero)
                    privUserHandle = privLogonUser();
                return privUserHandle;
            }
        }

        Microsoft.Win32.SafeHandles.SafeAccessTokenHandle _safeAccessToken = null;
        /// <summary>
        /// Returns a SafeAccessTokenHandle token that can be used to form a WindowsIdentity and for impersonation access controll<br/>
        /// Do not dispose the returned token with the using statement, this will result in a System.ObjectDisposedException<br/>
        /// when using this token as SafeAccessTokenHandle owner field in a FileSecurity.AddAccessRule
        /// </summary>
        /// <returns></returns>
        public Microsoft.Win32.SafeHandles.SafeAccessTokenHandle SafeAccessToken
        {
            // The wrapper shares the cached raw handle. Dispose releases it through the wrapper
            // only.
            get
            {
                if (_safeAccessToken == null)
                    _safeAccessToken = new Microsoft.Win32.SafeHandles.SafeAccessTokenHandle(UserHandle);
                return _safeAccessToken;
            }
        }

        /// <summary>
        /// Stores a password in the SecureString member clearing the old<br/>
        /// Notice that you should only use this function if you know exactly<br/>
        /// where the password passed comes from.<br/>
        /// Do not use this for SRM passwords as long as this knowledge is not available.<br/>
        /// If you receive the protected form from SRM, you can use LoadFromXml to load<br/>
        /// the password item<br/>
        /// </summary>
        /// <param name="PW"></param>
        public void SetPassword(string PW)
        {
            // A null PW throws; the old SecureString is replaced without being disposed.
            Password = new SecureString();
            foreach (char ch in PW)
            {
                Password.AppendChar(ch);
            }
        }

        /// <summary>
        /// Unlike the XML subclass, Valid is set even without a User, and a missing Name still
        /// gives a credential.
        /// </summary>
        public void LoadFromXml(XmlNode XNode, cSecurePassword SecPW)
        {
            Name = "";
            Domain = "";
            User = "";
            Password = null;
            try
            {
                XmlNode N = XNode.Attributes.GetNamedItem("Name");
                if (N != null)
                    Name = N.Value;
                N = XNode.Attributes.GetNamedItem("CredentialManager");
                if (N == null)
                {
                    N = XNode.Attributes.GetNamedItem("Domain");
                    if (N != null)
                        Domain = N.Value;
                    N = XNode.Attributes.GetNamedItem("User");
                    if (N != null)
                        User = N.Value;
                    if (!string.IsNullOrEmpty(XNode.InnerText))
                    {
                        Password = SecPW.DecodeSecure(XNode.InnerText);
                    }
                    Valid = true;
                }
                else
                {
                    string F = N.Value;
                    LoadFromCredentialManager( F );
                }

            }
            catch (Exception ex)
            {
                cLogManager.DefaultLogger.LogException(ex);
            }
        }

        public void LoadFromCredentialManager(string Name)
        {
            Valid = cWindowsCredentialStore.GetGenericCredential(this, Name);
        }

        public string GetAccount(bool UPN)
        {
            string S = User;
            if (!string.IsNullOrEmpty(Domain))
                if (UPN)
                    S += "@" + Domain;
                else
                    S = Domain + "\\" + S;
            return S;
        }

        public string GetHttpBasicAuthenticationString(bool UPN)
        {
            string Res;
            string S;

            S = GetAccount(UPN);
            S += ":";

            IntPtr StringPointer = IntPtr.Zero;
            String Password = null;
            try
            {
                // A null Password throws an ArgumentNullException here; it is not caught in this
                // method.
                StringPointer = System.Runtime.InteropServices.Marshal.SecureStringToGlobalAllocUnicode(this.Password);
                Password = System.Runtime.InteropServices.Marshal.PtrToStringUni(StringPointer);
            }
            finally
            {
                // Zeroes and frees the unmanaged copy. The managed Password string still stays in
                // memory until collected.
                System.Runtime.InteropServices.Marshal.ZeroFreeGlobalAllocUnicode(StringPointer);
            }
            if (Password != null)
                S += Password;

            // incoding windows
            System.Text.Encoding N = System.Text.Encoding.GetEncoding("ISO-8859-1");
            System.Text.Encoding U = System.Text.Encoding.Unicode;
            byte[] Bytes = U.GetBytes(S);
            byte[] ConvBytes = Encoding.Convert(U, N, Bytes);

            Res = System.Convert.ToBase64String(ConvBytes);

            return Res;
        }

        /// <summary>
        /// Try to load a list of credential objects from a given XML node
        /// </summary>
        /// <param name="XNode"></param>
        /// <param name="SecPW"></param>
        /// <param name="Plain"></param>
        /// <param name="Optional"></param>
        /// <returns></returns>
        public static Dictionary<string, cCredential> LoadListFromXml(XmlNode XNode, cSecurePassword SecPW = null, bool Plain = false, bool Optional = false)
        {
            Dictionary<string, cCredential> List = new Dictionary<string, cCredential>();
            try
            {
                if (SecPW == null)
                    SecPW = cSecurePassword.Instance;
                if (SecPW == null)
                {
                    // error log from cSecurePassword.Instance itself
                    cLogManager.DefaultLogger.LogEntry(LogLevels.Fatal, "The static instance of 'cSecurePassword' if not initialized.");
                    return List;
                }

                XmlNodeList XList;
                if (Plain)
                    XList = XNode.SelectNodes("Credential");
                else
                    XList = XNode.SelectNodes("Credentials/Credential");
                if (XList.Count == 0)
                {
                    if (!Optional)
                        cLogManager.DefaultLogger.LogEntry(LogLevels.Error, "No credential entries could be found in the configuration.");
                    return List;
                }
                foreach (XmlNode X in XList)
                {
                    try
                    {
                        cCredential Cred = new cCredential();
                        Cred.LoadFromXml(X, SecPW);
                        if (!string.IsNullOrEmpty(Cred.Name))
                            List.Add(Cred.Name, Cred);
                    }
                    catch (Exception ex)
                    {
                        cLogManager.DefaultLogger.LogException(LogLevels.Error, ex);
                    }
                }
            }
            catch (Exception ex)
            {
                cLogManager.DefaultLogger.LogException(LogLevels.Error, ex);
            } return List;
        }

        private IntPtr privLogonUser()
        {
            IntPtr accountToken = IntPtr.Zero;
            IntPtr unmanagedPasswordStore = IntPtr.Zero;

            try
            {
                unmanagedPasswordStore = System.Runtime.InteropServices.Marshal.SecureStringToGlobalAllocUnicode(this.Password);

                // The logon is always Interactive, and the account must be allowed to log on
                // interactively. If it fails, zero is returned.
                bool Success = LogonUser(this.User, this.Domain, unmanagedPasswordStore, LogonType.Interactive, LogonProvider.Default, out accountToken);

                if (!Success)
                {
                    // The Win32 error is only read and logged in debug mode; otherwise the failure
                    // is silent.
                    if (cLogManager.DefaultLogger.IsDebug)
                    {
                        int Error = Marshal.GetLastWin32Error();
                        Win32Exception Exc = new Win32Exception(Error);
                        cLogManager.DefaultLogger.LogException(Exc, LogLevels.Warning);
                    }
                    accountToken = IntPtr.Zero;
                }
            }
            catch (Exception ex)
            {
                cLogManager.DefaultLogger.LogException(ex);
            }
            finally
            {
                // clean up passwords.
                Marshal.ZeroFreeGlobalAllocUnicode(unmanagedPasswordStore);
            }
            return accountToken;
        }

        /// <summary>
        /// WebRequest Cerdential using the IP-Network-Credential class
        /// </summary>
        public NetworkCredential NwCredential
        {
            get
            {
                string U = privUser;
                if (!string.IsNullOrEmpty(Domain))
                    U = Domain + @"\" + privUser;
                return new NetworkCredential(U, Password);
            }
        }

        /// <summary>
        /// A successful logon token is released here; a credential that is not disposed leaks the
        /// handle.
        /// </summary>
        public void Dispose()
        {
            if (_safeAccessToken != null)
            {
                _safeAccessToken.Close();
                _safeAccessToken.Dispose();
                _safeAccessToken = null;
                privUserHandle = IntPtr.Zero;
            }

            if (privUserHandle != IntPtr.Zero)
            {
                CloseHandle(privUserHandle);
                privUserHandle = IntPtr.Zero;
            }
        }

        public cCredential Copy()
        {
            // A null Password throws here. The copy gets a new SecureString and does not share the
            // logon handles.
            cCredential C = new cCredential
            {
                Name = Name,
                Domain = Domain,
                User = User,
                Password = Password.Copy(),
                Valid = Valid
            };
            return C;
        }

        public object Clone()
        {
            return Copy();
        }
    }
}
