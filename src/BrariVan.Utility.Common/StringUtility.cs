using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace BrariVan.Utility.Common
{
    /// <summary>
    /// Operations on strings.
    /// </summary>
    public static class StringUtility
    {
        /// <summary>
        /// Compresses a text into a text: the GZip of its UTF-8 bytes, in Base64.
        /// </summary>
        /// <param name="text">The text to compress.</param>
        /// <returns>The compressed text.</returns>
        public static string CompressText(string text)
        {
            using (MemoryStream compressed = new MemoryStream())
            {
                using (GZipStream zip = new GZipStream(compressed, CompressionMode.Compress))
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(text);
                    zip.Write(bytes, 0, bytes.Length);
                }

                return Convert.ToBase64String(compressed.ToArray());
            }
        }

        /// <summary>
        /// Decompresses a text made by <see cref="CompressText"/>.
        /// </summary>
        /// <param name="compressedText">The compressed text.</param>
        /// <returns>The text.</returns>
        public static string DecompressText(string compressedText)
        {
            using (GZipStream zip = new GZipStream(new MemoryStream(Convert.FromBase64String(compressedText)), CompressionMode.Decompress))
            using (StreamReader reader = new StreamReader(zip, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
