using System.IO;
using System.Linq;
using System.Text;
using ZetaLongPaths;

namespace BusinessLayer.Utils
{
    /// <summary>
    /// Tells the encoding of a text file from its byte order mark or, without one, from its
    /// contents.
    /// </summary>
    public static class EncodingDetector
    {
        /// <summary>
        /// A byte order mark gives UTF-8, UTF-16 or UTF-32. Without one, a file whose bytes are
        /// all ASCII, or that is not valid UTF-8, is in the default encoding (the system ANSI code
        /// page when none is given), and a file with valid UTF-8 sequences beyond ASCII is UTF-8.
        /// A file that cannot be read is given the default encoding, so that reading it is what
        /// fails.
        /// </summary>
        public static Encoding GetFileEncoding(string filePath, Encoding defaultEncoding = null)
        {
            Encoding fallback = defaultEncoding ?? Encoding.Default;
            byte[] bytes;
            try
            {
                bytes = ZlpIOHelper.ReadAllBytes(filePath);
            }
            catch (IOException)
            {
                return fallback;
            }
            catch (System.UnauthorizedAccessException)
            {
                return fallback;
            }

            if (StartsWith(bytes, 0xEF, 0xBB, 0xBF))
            {
                return Encoding.UTF8;
            }
            if (StartsWith(bytes, 0xFF, 0xFE, 0x00, 0x00))
            {
                return Encoding.UTF32;
            }
            if (StartsWith(bytes, 0x00, 0x00, 0xFE, 0xFF))
            {
                return new UTF32Encoding(true, true);
            }
            if (StartsWith(bytes, 0xFF, 0xFE))
            {
                return Encoding.Unicode;
            }
            if (StartsWith(bytes, 0xFE, 0xFF))
            {
                return Encoding.BigEndianUnicode;
            }

            if (bytes.All(value => value < 0x80) || !IsUtf8(bytes))
            {
                return fallback;
            }
            return new UTF8Encoding(false);
        }

        private static bool StartsWith(byte[] bytes, params byte[] mark)
        {
            if (bytes.Length < mark.Length)
            {
                return false;
            }
            for (int i = 0; i < mark.Length; i++)
            {
                if (bytes[i] != mark[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// True when every byte above ASCII belongs to a well-formed UTF-8 sequence.
        /// </summary>
        private static bool IsUtf8(byte[] bytes)
        {
            int index = 0;
            while (index < bytes.Length)
            {
                byte lead = bytes[index];
                int length;
                if (lead < 0x80)
                {
                    length = 1;
                }
                else if (lead >= 0xC2 && lead <= 0xDF)
                {
                    length = 2;
                }
                else if (lead >= 0xE0 && lead <= 0xEF)
                {
                    length = 3;
                }
                else if (lead >= 0xF0 && lead <= 0xF4)
                {
                    length = 4;
                }
                else
                {
                    return false;
                }

                if (index + length > bytes.Length)
                {
                    return false;
                }
                for (int i = 1; i < length; i++)
                {
                    if ((bytes[index + i] & 0xC0) != 0x80)
                    {
                        return false;
                    }
                }
                index += length;
            }
            return true;
        }
    }
}
