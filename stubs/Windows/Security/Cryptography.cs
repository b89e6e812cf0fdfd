// Stand-in for Windows.Security.Cryptography: hex encoding and hashing over System.Security.Cryptography.
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using Windows.Storage.Streams;

namespace Windows.Security.Cryptography
{
    public static class CryptographicBuffer
    {
        /// <summary>Lower-case hex, no separators.</summary>
        public static string EncodeToHexString(IBuffer buffer)
        {
            return Convert.ToHexStringLower(buffer.ToArray());
        }
    }
}

namespace Windows.Security.Cryptography.Core
{
    public static class HashAlgorithmNames
    {
        public static string Md5 { get { return "MD5"; } }
    }

    public sealed class HashAlgorithmProvider
    {
        private readonly HashAlgorithmName m_name;

        private HashAlgorithmProvider(HashAlgorithmName name)
        {
            m_name = name;
        }

        /// <summary>Any hash that System.Security.Cryptography knows by this name (MD5, SHA1, SHA256, ...).</summary>
        public static HashAlgorithmProvider OpenAlgorithm(string algorithm)
        {
            var name = new HashAlgorithmName(algorithm.ToUpperInvariant());
            CryptographicOperations.HashData(name, Array.Empty<byte>());
            return new HashAlgorithmProvider(name);
        }

        public IBuffer HashData(IBuffer data)
        {
            return CryptographicOperations.HashData(m_name, data.ToArray()).AsBuffer();
        }
    }
}
