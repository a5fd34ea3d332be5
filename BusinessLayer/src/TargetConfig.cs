/*
 * Keeps the machine configuration read from a diff file in one static field shared by the whole
 * process. Load must run before MachineConfig is read, or the getter throws
 * DiffFileNotLoadedException; IsLoaded lets callers check first.
 */
using System;
using BusinessLayer.Tables.Exceptions;
using BusinessLayer.Utils;
using BusinessLayer.Utils.MachineConfiguration;
using System.Linq;
using System.Xml.Linq;
using BusinessLayer.Common.Messaging;

namespace BusinessLayer
{
    public static class TargetConfig
    {
        #region Properties
        private static MachineConfiguration machineConfig;

        public static MachineConfiguration MachineConfig
		{
			get
			{
				if (machineConfig == null)
					throw new DiffFileNotLoadedException();
                else
                    return machineConfig;
			}
		}

		public static bool IsLoaded
		{
			get
			{
				return (machineConfig != null);
			}
		}

		#endregion

        #region Methods

        public static void Load(String diffFilePath)
        {
            if (String.IsNullOrEmpty(diffFilePath))
            {
                throw new ArgumentException("Can't be null or empty.", "diffFilePath");
            }

            try
            {
                XDocument doc = doc = FileSystemHelper.LoadXDocumentFromExistingFile(diffFilePath);
                TSerializer<MachineConfiguration> serializer = new TSerializer<MachineConfiguration>();
                // Only the first targetconfig element found anywhere in the document is
                // deserialized. If there is none, First throws InvalidOperationException.
                machineConfig = serializer.GetObjModel(doc.Descendants("targetconfig").First());
            }
            catch (InvalidOperationException e)
            {
                // Only InvalidOperationException is wrapped with the localized message, and other
                // exceptions pass through. On any failure machineConfig keeps its earlier value.
                throw new Exception(Messages.GetText("ERR_DIFF_TARGETCONFIG"), e);
            }
        }
        #endregion
    }
}
