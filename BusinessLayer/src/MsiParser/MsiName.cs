/*
 * Splits an MSI file name written as short|long into its two parts and keeps the whole text in
 * CompositeName; text without a bar is used as both parts. Instances come only from the implicit
 * conversion from string, and converting back to string gives the long name.
 */
namespace BusinessLayer.MsiParser
{
    using System;
    using System.Linq;
    using BusinessLayer.MsiParser;

    public class MsiName
    {
        private MsiName(string msiName)
        {
            this.CompositeName = msiName;
            if (msiName.Contains("|"))
            {
                // The split is at the first bar only, so "PROGRA~1|Program Files" gives Short
                // PROGRA~1 and Long Program Files.
                this.Long = this.CompositeName.Split(new char[] { '|' }, 2)[1];
                this.Short = this.CompositeName.Split(new char[] { '|' }, 2)[0];
            }
            else
            {
                this.Long = this.CompositeName;
                this.Short = this.CompositeName;
            }
        }

        public string CompositeName { get; private set; }

        public string Short { get; private set; }

        public string Long { get; private set; }

        public static implicit operator MsiName(string msiName)
        {
            return new MsiName(msiName);
        }

        public static implicit operator string(MsiName msiName)
        {
            return msiName.ToString();
        }

        public override string ToString()
        {
            return this.Long;
        }
    }
}
