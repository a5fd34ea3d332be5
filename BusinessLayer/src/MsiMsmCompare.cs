using System;
using System.Collections.Generic;
using System.Linq;
using BusinessLayer.Utils;
using BusinessLayer.Utils.MachineConfiguration;
using System.Linq.Expressions;
using System.Xml.Linq;
using System.Xml.XPath;
using ZetaLongPaths;
using BusinessLayer.Configurations;
using log4net;
using System.Reflection;
using BusinessLayer.MsiParser;
using BusinessLayer.MsiParser.Interfaces;
using BusinessLayer.MsmPool.Interfaces;
using BusinessLayer.MsmPool;
using MSILayer;
using System.IO;
using System.Xml;

namespace BusinessLayer
{
    public class MsiMsmCompare
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private MachineConfiguration defaultDirList;

        public List<KeyValuePair<IFileItem, IMsiFileItem>> CoincidencedFileListFromParsedMsi(MsmPoolCollection msmPool, IMsiParsed parsedMsi)
        {
            List<KeyValuePair<IFileItem, IMsiFileItem>> resultList = new List<KeyValuePair<IFileItem, IMsiFileItem>>();
            foreach (IMsiFileItem msiFileItem in parsedMsi.Files)
            {
                List<IFileItem> msmFiles = msmPool.FindFiles(
                           item => (item.Name.ToLower() == msiFileItem.Name.Long.ToLower()
                               && item.Version >= msiFileItem.Version && item.Language == msiFileItem.Language)
                       );
                if (msmFiles != null)
                {
                    foreach (IFileItem msmFile in msmFiles)
                    {
                        resultList.Add(new KeyValuePair<IFileItem, IMsiFileItem>(msmFile, msiFileItem));
                    }
                }
            }

            return resultList;
        }

        public List<KeyValuePair<IFileItem, IMsiFileItem>> CoincidencedFileListFromDiffFile(MsmPoolCollection msmPool, XContainer diff)
        {
            try
            {
                TSerializer<MachineConfiguration> serializer = new TSerializer<MachineConfiguration>();
                defaultDirList = serializer.GetObjModel(diff.Descendants("targetconfig").First());
            }
            catch (InvalidOperationException)
            {
                //There is no target configuration in DiffUnit
            }//using defaults

            List<KeyValuePair<IFileItem, IMsiFileItem>> resultList = new List<KeyValuePair<IFileItem, IMsiFileItem>>();
            IEnumerable<XElement> fileNodes = diff.Descendants("file");
            IEnumerable<XElement> uniqueIncludedFiles = fileNodes.Where(el => el.Attribute("incl").Value == "1");

            foreach (XElement file in uniqueIncludedFiles)
            {
                List<IFileItem> msmFiles = msmPool.FindFiles(item => (item.Name.ToLower()  == file.Attribute("name").Value.ToLower()));


                if (msmFiles != null)
                {
                    foreach (IFileItem msmFile in msmFiles)
                    {
                        string path = string.Empty;
                        XAttribute cpAttribute = file.Attribute("cp");
                        if (cpAttribute != null) { path = cpAttribute.Value; }
                        if (path.StartsWith("."))
                        {
                            string dif_dir = ZlpPathHelper.GetDirectoryPathNameFromFilePath(GeneralConfiguration.DiffFileLocation);
                            path = dif_dir + path.Substring(1);
                        }
                        ZlpFileInfo fi = new ZlpFileInfo(path);
                        string strfv = FileInfoWinAPI.GetFileVersion(fi.FullName);
                        MSILayer.ColumnDataTypes.Version fv = new MSILayer.ColumnDataTypes.Version(strfv);
                        string fl = FileInfoWinAPI.GetFileLanguageLCIDString(fi.FullName);
                        string resfl = fl ?? string.Empty;
                        if (msmFile.Version >= new BusinessLayer.MsiParser.MsiFileVersion(fv.ToString())
                            && msmFile.Language == resfl)
                        {
                            resultList.Add(new KeyValuePair<IFileItem, IMsiFileItem>(msmFile,
                                new MsiFileItem(GetFullPathFromXElement(file), (uint)fi.Length, fv.ToString(), resfl)));
                        }
                    }
                }

            }

            return resultList;
        }

        public List<IMsmItem> FindMsmItemsFromDiff(MsmPoolCollection msmPool, XContainer diff)
        {
            List<IMsmItem> msmItems = new List<IMsmItem>();
            List<KeyValuePair<IFileItem, IMsiFileItem>> coincidencesList = CoincidencedFileListFromDiffFile(msmPool, diff);

            foreach (KeyValuePair<IFileItem, IMsiFileItem> pair in coincidencesList)
            {
                foreach (Guid g in pair.Key.Msms)
                {
                    IMsmItem msm = msmPool.Msms.Find(item => item.PackageCode == g);
                    if (!msmItems.Contains(msm))
                    {
                        msmItems.Add(msm);
                    }
                }
            }

            return msmItems;
        }

        public List<IMsiRegistryItem> FindRegistriesInDiff(List<IRegistryItem> msmPoolRegs, XContainer diff)
        {
            List<IMsiRegistryItem> resultList = new List<IMsiRegistryItem>();

            try
            {
                TSerializer<MachineConfiguration> serializer = new TSerializer<MachineConfiguration>();
                defaultDirList = serializer.GetObjModel(diff.Descendants("targetconfig").First());
            }
            catch (InvalidOperationException ex)
            {
                //There is no target configuration in DiffUnit
                Log.Error(ex.Message, ex);
                return resultList;
            }
            XElement el = diff.Descendants("registry").FirstOrDefault();

            if (el == null) { return resultList; }

            MemoryStream ms = new MemoryStream();
            XmlWriter wr = XmlWriter.Create(ms);
            el.WriteTo(wr);
            wr.Flush();
            ms.Flush();
            ms.Position = 0;
            XPathDocument xpathdoc = new XPathDocument(ms);

            XPathNavigator navigator = xpathdoc.CreateNavigator();

            foreach (IRegistryItem item in msmPoolRegs)
            {
                string[] parts = item.FullPath.Split('\\');
                string xPathString = "registry";
                RegistryRoots root = (RegistryRoots)(-1);
                string name = string.Empty;
                string id = string.Empty;
                string regName = string.Empty;
                int indexOfBackSlash = item.FullPath.IndexOf('\\');
                if (indexOfBackSlash != -1)
                {
                    id = item.FullPath.Substring(indexOfBackSlash + 1);
                }
                if (parts[0].Equals("hkcu", StringComparison.InvariantCultureIgnoreCase))
                {
                    root = RegistryRoots.HKCU;
                }
                else if (parts[0].Equals("hklm", StringComparison.InvariantCultureIgnoreCase))
                {
                    root = RegistryRoots.HKLM;
                }
                else if (parts[0].Equals("hku", StringComparison.InvariantCultureIgnoreCase))
                {
                    root = RegistryRoots.HKU;
                }
                else if (parts[0].Equals("hkcr", StringComparison.InvariantCultureIgnoreCase))
                {
                    root = RegistryRoots.HKCR;
                }

                xPathString += "/key[@incl=1]";
                for (int i = 1; i < parts.Length; i++)
                {
                    xPathString += "/key[@incl=1 and @id='" + parts[i] + "']";
                }
                //Checking for value or only just for key;
                if (item is IRegistryValueItem)
                {
                    name = (item as IRegistryValueItem).Value;
                    regName = (item as IRegistryValueItem).Name;
                    xPathString += "/value[@incl=1 and @id='" + regName + "']";
                }
                else
                {
                    regName = (item as IRegistryKeyItem).Id;
                }
                
                XPathNavigator node = navigator.SelectSingleNode(xPathString);
                if (node != null)
                {
                        MsiRegistryItem mi = new MsiRegistryItem(parts[parts.Length - 1], root, id, 
                            regName, name, string.Empty);
                        resultList.Add(mi);                       
                }
            }

            return resultList;
        }

        private string GetFullPathFromXElement(XElement node)
        {
            if (node.Name.ToString().ToLower() == "file")
            {
                return GetFullPathFromXElement(node.Parent) + "\\" + node.Attribute("name").Value;
            }
            else if (node.Name.ToString().ToLower() == "dir")
            {
                if (node.Parent.Name.ToString().ToLower() == "dir")
                {
                    return GetFullPathFromXElement(node.Parent) + "\\" + node.Attribute("path").Value;
                }
                else
                {
                    return node.Attribute("path").Value;
                }
            }
            return string.Empty;
        }

        private string PathParser(string path)
        {
            string modDirId = path;

            string workString = path.Trim();
            int arraySize = workString.Split(Path.DirectorySeparatorChar).Length;
            string dirID = string.Empty;

            while (arraySize != 0)
            {
                if (workString.EndsWith(":")) { workString += "\\"; }
                MachineDirectory dirObj = defaultDirList.CustomDirectories.Find(
                    defdir => (defdir.FullPath.ToLower() == workString.ToLower()));
                if (dirObj == null)
                {
                    workString = workString.Substring(0, workString.LastIndexOf(Path.DirectorySeparatorChar));
                    arraySize--;
                }
                else
                {
                    dirID = dirObj.DirId;
                    break;
                }
            }

            if (!string.IsNullOrEmpty(dirID))
            {
                modDirId = path.Replace(workString.Trim(Path.DirectorySeparatorChar), dirID);
            }

            return modDirId;
        }        
    }
}
