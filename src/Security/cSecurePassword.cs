/*
 * Protects password strings with RSA, and protects the exported RSA key with TripleDES derived
 * from a passphrase. The constructor derives the TripleDES key. Next, either CreateNewKey makes a
 * fresh RSA pair or SetRsaKey imports one that GetRsaKey exported under the same passphrase. Only
 * after that step do Encode, Decode and signing work, since they use Rsa directly. Every secret is
 * first wrapped by Salt, which interleaves random bytes and records the length so UnSalt can strip
 * them, and a named key container can add RsaStore as a second RSA layer.
 */
using System;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace LORDALIX.Security
{
    public class cSecurePassword : IDisposable
    {
        public TripleDES TDESAlgorithm;

        /// <summary>
        /// The passphrase is base64-encoded R times before hashing; a one-character passphrase
        /// grows to 4, 8, 12, 16, 24, 32, 44 and then 60 characters over eight rounds. The 16-byte
        /// MD5 digest becomes the TripleDES key. A failure before Create leaves TDESAlgorithm null.
        /// </summary>
        private void Init(string Passphrase, Int32 R)
        {
            try
            {
                string sh = Passphrase;
                UTF8Encoding utf = new UTF8Encoding();
                for (int i = 0; i < R; i++)
                    sh = Convert.ToBase64String(utf.GetBytes(sh));

                MD5 sec = MD5.Create();
                try
                {
                    Byte[] Hash = sec.ComputeHash(utf.GetBytes(sh));

                    TDESAlgorithm = TripleDES.Create();
                    TDESAlgorithm.Key = Hash;
                    TDESAlgorithm.Mode = CipherMode.ECB;
                    TDESAlgorithm.Padding = PaddingMode.PKCS7;
                }
                finally
                {
                    sec.Clear();
                }
            }
            catch { }
        }

        /// <summary>
        /// Set by CreateNewKey or SetRsaKey; Encode, Decode, GetRsaKey and signing use it without a
        /// null check.
        /// </summary>
        public RSACryptoServiceProvider Rsa = null;
        public RSACryptoServiceProvider RsaStore = null;

        public cSecurePassword(string PassPhrase)
        {
            try
            {
                Init(PassPhrase, 8);
            }
            catch { }
        }

        public static cSecurePassword Instance;

        /// <summary>
        /// Each step has its own catch, so one failing clear does not stop the rest.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (RsaStore != null)
                {
                    RsaStore.Clear();
                    RsaStore.Dispose();
                    RsaStore = null;
                }
            }
            catch { }
            try
            {
                if (Rsa != null)
                {
                    Rsa.Clear();
                    Rsa.Dispose();
                    Rsa = null;
                }
            }
            catch { }

            try
            {
                TDESAlgorithm?.Clear();
            }
            catch { }
        }

        /// <summary>
        /// A 1024-bit key yields the 128-byte ciphertext blocks that RsaDecode steps through.
        /// </summary>
        public void CreateNewKey()
        {
            Rsa = new RSACryptoServiceProvider(1024);
        }



        /// <summary>
        /// Exports the key blob, with or without the private part, then salts it and encrypts it
        /// under the passphrase key. The base64 result is what SetRsaKey accepts.
        /// </summary>
        public string GetRsaKey(bool WithPrivate)
        {

            Byte[] rsa = Rsa.ExportCspBlob(WithPrivate);
            Byte[] rsasalt = Salt(rsa);

            Byte[] res;
            using (ICryptoTransform decryptor = TDESAlgorithm.CreateEncryptor())
            {
                res = decryptor.TransformFinalBlock(rsasalt, 0, rsasalt.Length);
            }
            string Hash = System.Convert.ToBase64String(res);
            return Hash;
        }


        /// <summary>
        /// Reverses GetRsaKey: base64 decode, TripleDES decrypt, UnSalt, then import. Only the
        /// passphrase used for the export recovers the blob.
        /// </summary>
        public void SetRsaKey(string KeyString, string StoreName = null, bool UseMaschineStore = false)
        {
            Byte[] hash = System.Convert.FromBase64String(KeyString);

            Byte[] rds2;
            using (ICryptoTransform decryptor = TDESAlgorithm.CreateDecryptor())
            {
                rds2 = decryptor.TransformFinalBlock(hash, 0, hash.Length);
            }

            byte[] rsa = UnSalt(rds2);
            Rsa = new RSACryptoServiceProvider();
            Rsa.ImportCspBlob(rsa);

            if (StoreName != null)
            {
                CspParameters cspP = new CspParameters
                {
                    KeyContainerName = StoreName,
                    Flags = CspProviderFlags.NoPrompt
                };
                // With a StoreName, the named key container (machine-wide when requested) becomes
                // RsaStore, the outer layer that Encode and Decode add.
                if (UseMaschineStore) cspP.Flags |= CspProviderFlags.UseMachineKeyStore;

                RsaStore = new RSACryptoServiceProvider(1024, cspP);

            }
        }

        private static void GetSalt(byte[] Salt)
        {
            RandomNumberGenerator Rand = RandomNumberGenerator.Create();
            Rand.GetBytes(Salt);
        }

        /// <summary>
        /// The output is 2 + max(2n, 32) bytes: two length bytes, each data byte at an even offset
        /// followed by a random byte, then random filler. For example, 5 input bytes give 34 bytes.
        /// Only the low two bytes of the length are stored, so inputs must stay under 65536 bytes.
        /// </summary>
        public static byte[] Salt(byte[] Data)
        {
            Int32 ld = Data.Length * 2;

            int olen = ld;
            if (olen < 32) olen = 32;


            byte[] Salt = new byte[Data.Length];
            GetSalt(Salt);


            byte[] Res = new byte[olen + 2];
            byte[] l = BitConverter.GetBytes(Data.Length);
            Res[0] = l[0];
            Res[1] = l[1];
            for (int i = 0; i < Data.Length; i++)
            {
                Res[2 * i + 2] = Data[i];
                Res[2 * i + 3] = Salt[i];
            }

            if (ld < olen)
            {
                byte[] sa = new byte[olen - ld];
                GetSalt(sa);
                for (int i = ld; i < olen; i++)
                    Res[i + 1] = sa[i - ld];
            }
            return Res;

        }

        /// <summary>
        /// Reads the length low byte first, as BitConverter writes it on little-endian machines,
        /// and returns null when the buffer is too short for that many pairs.
        /// </summary>
        public static byte[] UnSalt(byte[] Data)
        {
            Int32 l = Data[0] + 256 * Data[1];

            if (l * 2 > Data.Length) return null;

            byte[] Res = new byte[l];
            for (int i = 0; i < l; i++)
                Res[i] = Data[2 * i + 2];

            return Res;
        }


        /// <summary>
        /// Encrypts slices of at most 64 bytes with OAEP padding and concatenates the results; each
        /// block is as long as the key, 128 bytes for 1024 bits.
        /// </summary>
        private static byte[] RsaEncode(RSACryptoServiceProvider Rsa, byte[] arr)
        {
            System.Collections.Generic.List<byte[]> l = new System.Collections.Generic.List<byte[]>();

            int ln = 0;
            const int step = 64;

            for (int i = 0; i < arr.Length; i = i + step)
            {
                int lng = step;
                if (i + lng > arr.Length) lng = arr.Length - i - 1;
                byte[] arr1 = new byte[lng];
                Array.Copy(arr, i, arr1, 0, lng);
                arr1 = Rsa.Encrypt(arr1, true);
                ln += arr1.Length;
                l.Add(arr1);

            }
            byte[] res = new byte[ln];
            int i1 = 0;
            foreach (byte[] arr1 in l)
            {
                Array.Copy(arr1, 0, res, i1, arr1.Length);
                i1 += arr1.Length;
            }
            return res;
        }

        /// <summary>
        /// Walks the input in 128-byte blocks, so it matches RsaEncode output only for 1024-bit
        /// keys.
        /// </summary>
        private static byte[] RsaDecode(RSACryptoServiceProvider Rsa, byte[] arr)
        {

            System.Collections.Generic.List<byte[]> l = new System.Collections.Generic.List<byte[]>();

            int ln = 0;
            const int step = 128;
            for (int i = 0; i < arr.Length; i = i + step)
            {
                int lng = step;
                if (i + lng > arr.Length) lng = arr.Length - i - 1;
                byte[] arr1 = new byte[lng];
                Array.Copy(arr, i, arr1, 0, lng);
                arr1 = Rsa.Decrypt(arr1, true);
                ln += arr1.Length;
                l.Add(arr1);

            }
            byte[] res = new byte[ln];
            int i1 = 0;
            foreach (byte[] arr1 in l)
            {
                Array.Copy(arr1, 0, res, i1, arr1.Length);
                i1 += arr1.Length;
            }
            return res;
        }

        public string Encode(string Password)
        {
            try
            {
                UTF8Encoding utf8 = new UTF8Encoding();
                byte[] b = utf8.GetBytes(Password);
                // For example, a 3-byte password salts to 34 bytes, which gives one 128-byte RSA
                // block and 172 base64 characters. With RsaStore set, those 128 bytes become two
                // more blocks.
                byte[] Salted = Salt(b);
                
                byte[] res = RsaEncode(Rsa, Salted);
                if (RsaStore != null) res = RsaEncode(RsaStore, res);
                
                string s = Convert.ToBase64String(res);
                return s;
            }
            catch { }
            // Any failure gives an empty string here, whereas Decode gives null.
            return "";
        }

        public string Decode(string Message)
        {
            try
            {
                UTF8Encoding utf8 = new UTF8Encoding();
                byte[] b = Convert.FromBase64String(Message);
                // If the outer layer fails to decrypt, the bytes pass on unchanged, so text
                // encoded without RsaStore still decodes.
                if (RsaStore != null)
                {
                    try
                    {
                        byte[] b1 = RsaDecode(RsaStore, b);
                        b = b1;
                    }
                    catch { }
                }
                b = RsaDecode(Rsa, b);
                // A buffer too short for its recorded length gives an empty string; other failures
                // give null.
                byte[] salted = UnSalt(b);
                if (salted == null) return "";
                string s = utf8.GetString(salted);
                return s;
            }
            catch { }
            return null;
        }

        public string GetSignature(string Message)
        {
            UTF8Encoding utf8 = new UTF8Encoding();
            // Signs the UTF-8 bytes over an MD5 digest; VerifySinature must use the same hash and
            // the same key.
            byte[] b = Rsa.SignData(utf8.GetBytes(Message), MD5.Create());
            string s = Convert.ToBase64String(b);
            return s;
        }

        public bool VerifySinature(string Message, string Signature)
        {
            UTF8Encoding utf8 = new UTF8Encoding();
            bool b = Rsa.VerifyData(utf8.GetBytes(Message), MD5.Create(), Convert.FromBase64String(Signature));
            return b;
        }



        public SecureString DecodeSecure(string Message)
        {
            try
            {
                string s = Decode(Message);
                SecureString ss = new SecureString();
                // If Decode returns null, s.Length throws and the catch returns null; an empty
                // decode gives an empty SecureString.
                for (int i = 0; i < s.Length; i++) ss.AppendChar(s[i]);
                return ss;
            }
            catch { }
            return null;
        }

    }
}
