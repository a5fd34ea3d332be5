using System;
using System.Linq;

namespace BusinessLayer.MsiParser
{
    public class MsiDirectoryName
    {
        public MsiDirectoryName(string fullMsiName)
        {
            FullMsiName = fullMsiName;
            if (FullMsiName.Contains(":"))
            {
                Target = FullMsiName.Split(':')[0];
                Source = FullMsiName.Split(':')[1];
            }
            else
            {
                Target = FullMsiName;
                Source = FullMsiName;
            }
        }

        public MsiName Target { get; private set; }
        public MsiName Source { get; private set; }

        public string FullMsiName { get; private set; }

        public static implicit operator MsiDirectoryName(string msiFullName)
        {
            return new MsiDirectoryName(msiFullName);
        }

        public static implicit operator string(MsiDirectoryName msiDirectory)
        {
            return msiDirectory.Target;
        }

        public override string ToString()
        {
            return Target.Long;
        }
    }
}
