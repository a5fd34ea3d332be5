/*
 * Decides whether a file is text or binary from at most its first 4096 bytes. Analyze reads that
 * prefix into _fileData and closes the stream. It then checks the start of the data for Unicode
 * and UTF-8 byte order marks, and either mark ends the check as text. Otherwise every adjacent
 * byte pair goes to three layers, and their scores are combined with weights 0.3, 0.6 and 0.1; a
 * total of 0.5 or more means text.
 */
using System.IO;
using BusinessLayer.Snapshots.Snapshots.FileAnalyzer.Layers;

namespace BusinessLayer.Snapshots.Snapshots.FileAnalyzer
{
    public class Analyzer
    {
        private readonly FileStream file;

        private byte[] _fileData;

        private bool IsUnicode
        {
            get { return GetIsUnicode(); }
        }

        private bool IsUtf8
        {
            get { return GetIsUtf8(); }
        }

        private System.Collections.Generic.List<Layer> layers = new System.Collections.Generic.List<Layer>();
        /// <summary>
        /// Sample size; the constructor lowers it to the file length for shorter files, and every
        /// layer divides its count by this value.
        /// </summary>
        private int _dataLength = 4096;

        public Analyzer(FileStream fs)
        {
            this.file = fs;
            if(file.Length<_dataLength)
            {
                _dataLength = (int) file.Length;
            }
        }

        public FileInfo Analyze()
        {
            layers.Clear();
            _fileData = new byte[_dataLength];

            file.Read(_fileData, 0, _dataLength);
            // The stream is closed here, so a second Analyze call on the same instance fails on
            // the closed stream.
            file.Close();

            // IsUnicode and IsUtf8 read _fileData, so they only give meaningful answers after the
            // buffer is filled above.
            if(IsUnicode)
            {
                return new FileInfo{ FileType = FileType.Text, TextFileType = TextFileType.Unicode};
            }
            if(IsUtf8)
            {
                return new FileInfo { FileType = FileType.Text, TextFileType = TextFileType.Ansi };
            }

            layers.Add(new AlphabetLayer(_dataLength));
            layers.Add(new BinarySymbolsLayer(_dataLength));
            layers.Add(new FormattingLayer(_dataLength));

            // Each layer gets the current byte and the next one; the loop stops one short, so the
            // last byte is only seen as a second byte, and a sample of 0 or 1 byte feeds nothing.
            for (int i = 0; i < _dataLength-1; i++)
            {
                foreach (Layer layer in layers)
                {
                    layer.ProcessSymbol(_fileData[i], _fileData[i+1]);
                }
            }
            
            // Example: layer scores 1, 0.5 and 0 give 0.3 + 0.3 + 0 = 0.6, which is at least 0.5,
            // so text.
            double alphPart = layers[0].GetUpdatedHypothesy()*0.3;
            double binPart = layers[1].GetUpdatedHypothesy()*0.6;
            double formPart = layers[2].GetUpdatedHypothesy()*0.1;

            double res = alphPart + binPart + formPart;

            if(res >= 0.5)
            {
                return new FileInfo { FileType = FileType.Text, TextFileType = TextFileType.Ansi };
            }

            return new FileInfo { FileType = FileType.Binary, TextFileType = TextFileType.Ansi };
        }

        private bool GetIsUtf8()
        {
            if (_fileData.Length < 3)
            {
                return false;
            }

            /*EF BB BF*/
            if (_fileData[0] == 0xEF && _fileData[1] == 0xBB && _fileData[2] == 0xBF)
            {
                return true;
            }
            return false;
        }

        private bool GetIsUnicode()
        {
            if(_fileData.Length < 2)
            {
                return false;
            }
            /*BOM itself*/
            if (_fileData[0] == 0xFE && _fileData[1] == 0xFF)
            {
                return true;
            }
            if (_fileData[0] == 0xFF && _fileData[1] == 0xFE)
            {
                return true;
            }

            if(_fileData.Length < 4)
            {
                return false;
            }
            /*32 bit*/
            if (_fileData[0] == 0x00 && _fileData[1] == 0x00 && _fileData[2] == 0xFE && _fileData[3] == 0xFF)
            {
                return true;
            }
            if (_fileData[0] == 0xFF && _fileData[1] == 0xFE && _fileData[2] == 0x00 && _fileData[3] == 0x00)
            {
                return true;
            }
            return false;
        }
    }
}
