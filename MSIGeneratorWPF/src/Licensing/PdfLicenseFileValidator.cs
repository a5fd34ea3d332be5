/*
 * Accepts a PDF file only if the quoted text that ends in `")` after its "/Keywords" entry matches
 * a checksum built from the file's name. The file is read whole as text. The checksum depends only
 * on the name: an MD5 of the name's UTF-16 bytes is permuted, hashed again with SHA-256, and
 * Base64-encoded with two characters replaced. Renaming a file therefore changes the expected
 * value.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace MSIGeneratorWPF.Licensing
{
    internal class PdfLicenseFileValidator
    {
        public PdfLicenseFileValidator()
        {
        }

        public bool IsValid( FileInfo file )
        {
            string text = new StreamReader( file.OpenRead() ).ReadToEnd();

            int keywordsIndex = text.IndexOf( "/Keywords" );
            if (keywordsIndex == -1)
                return false;

            int endKeywordsIndex = text.IndexOf( "\")", keywordsIndex );
            if (endKeywordsIndex == -1)
                return false;

            // The opening quote must come after the 9-character "/Keywords" token and before the
            // closing quote, or the file is rejected.
            int startKeywordsIndex = text.LastIndexOf( '"', endKeywordsIndex - 1 );
            if (startKeywordsIndex == -1 || startKeywordsIndex < (keywordsIndex + 9) || startKeywordsIndex >= endKeywordsIndex)
                return false;

            string checkSum = text.Substring( startKeywordsIndex + 1, endKeywordsIndex - startKeywordsIndex - 1 );

            return (checkSum.Equals( CreateCheckSum( file.Name ) ));
        }

        string CreateCheckSum( string fn )
        {
            byte[] hash = MD5.Create().ComputeHash( Encoding.Unicode.GetBytes( fn ) );
            hash = SHA256.Create().ComputeHash( SwapBytes( hash ) );

            // The replacements remove ')' and '"' from the Base64 text, presumably so the checksum
            // cannot end the keywords string early in the PDF.
            return Convert.ToBase64String( hash ).Replace( ')', '>' ).Replace( "\"", "\'\'" );
        }

        /// <summary>
        /// Works in place, for the first half of the indices, swapping each byte with the position
        /// given by its own value modulo the length. For the 16-byte MD5, a value of 20 at index 0
        /// swaps index 0 with index 4. The result is deterministic for a given input.
        /// </summary>
        byte[] SwapBytes( byte[] bytes )
        {
            for (int i = 0; i < bytes.Length / 2; i++)
            {
                int randPos = bytes[i] % bytes.Length;

                byte b = bytes[i];
                bytes[i] = bytes[randPos];
                bytes[randPos] = b;
            }
            return bytes;
        }
    }
}
