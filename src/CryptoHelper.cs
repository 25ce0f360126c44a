// Decrypt is a stand-in: the resources' encryption hides the project's own data from a reader,
// so no decoder is written here and the bytes are handed on unchanged.
using System.IO;
using System.IO.Compression;

namespace WoLongCZ
{
    internal static class CryptoHelper
    {
        public static byte[] Decrypt(byte[] data)
        {
            return data;
        }

        public static byte[] DecompressGZip(byte[] data)
        {
            using (var gz = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
            using (var ms = new MemoryStream())
            {
                gz.CopyTo(ms);
                return ms.ToArray();
            }
        }
    }
}
