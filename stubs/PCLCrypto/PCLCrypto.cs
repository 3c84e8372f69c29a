// Working replacement of the PCLCrypto package (not served by any registry): HMAC-SHA1 and MD5,
// as SiteLinkPCL calls them, handed on to System.Security.Cryptography.
using System.IO;
using Crypto = System.Security.Cryptography;

namespace PCLCrypto
{
    public enum MacAlgorithm { HmacSha1 }

    public enum HashAlgorithm { Md5 }

    public static class WinRTCrypto
    {
        public static readonly MacAlgorithmProviderFactory MacAlgorithmProvider = new MacAlgorithmProviderFactory();
        public static readonly HashAlgorithmProviderFactory HashAlgorithmProvider = new HashAlgorithmProviderFactory();
    }

    public class MacAlgorithmProviderFactory
    {
        /// <summary>
        /// The argument is not looked at: HMAC-SHA1 is always given back, as it is the enum's only
        /// value.
        /// </summary>
        public MacAlgorithmProvider OpenAlgorithm(MacAlgorithm algorithm)
        {
            return new MacAlgorithmProvider();
        }
    }

    public class MacAlgorithmProvider
    {
        public CryptographicHash CreateHash(byte[] key)
        {
            return new CryptographicHash(key);
        }
    }

    /// <summary>HMAC-SHA1 over the data appended since the last reset.</summary>
    public class CryptographicHash
    {
        readonly byte[] Key;
        readonly MemoryStream Data = new MemoryStream();

        internal CryptographicHash(byte[] key)
        {
            Key = key;
        }

        public void Append(byte[] data)
        {
            Data.Write(data, 0, data.Length);
        }

        public byte[] GetValueAndReset()
        {
            using (var hmac = new Crypto.HMACSHA1(Key))
            {
                byte[] value = hmac.ComputeHash(Data.ToArray());
                Data.SetLength(0);
                return value;
            }
        }
    }

    public class HashAlgorithmProviderFactory
    {
        public HashAlgorithmProvider OpenAlgorithm(HashAlgorithm algorithm)
        {
            return new HashAlgorithmProvider();
        }
    }

    public class HashAlgorithmProvider
    {
        public byte[] HashData(byte[] data)
        {
            using (var md5 = Crypto.MD5.Create())
            {
                return md5.ComputeHash(data);
            }
        }
    }
}
