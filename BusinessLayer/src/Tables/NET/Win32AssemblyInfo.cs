using System;
using System.Collections.Generic;
using System.Xml.Linq;
using BusinessLayer.Utils;
using ZetaLongPaths;

namespace BusinessLayer.Tables.NET
{
    class Win32AssemblyInfo
    {
        private Win32AssemblyInfo()
        {
        }

        public static Win32AssemblyInfo Parse(string manifestPath)
        {
            Win32AssemblyInfo info = new Win32AssemblyInfo();

            if (!ZlpIOHelper.FileExists(manifestPath))
            {
                return null;
            }

            XDocument doc;

            try
            {
                doc = XDocument.Load(manifestPath);
            }
            catch
            {
                //мы не ругаемся в случае ошибки парсинга потому что ошибка тока что весьма вероятна
                return null;
            }

            info.IsWin32Assembly = false;

            var assemblyIdentity = doc.Root.Element(System.Xml.Linq.XName.Get("assemblyIdentity", "urn:schemas-microsoft-com:asm.v1"));

            if (assemblyIdentity != null)
            {
                var assemblyType = assemblyIdentity.Attribute("type");
                //просто вот такой простой тип отбираем для обработки
                if (assemblyType != null && (assemblyType.Value == "win32" || assemblyType.Value == "win32-policy"))
                {
                    info.Type = assemblyType.Value;
                    var nameAttr = assemblyIdentity.Attribute("name");
                    var versionAttr = assemblyIdentity.Attribute("version");
                    var architectureAttr = assemblyIdentity.Attribute("processorArchitecture");
                    var publicKeytokenAttr = assemblyIdentity.Attribute("publicKeyToken");

                    if (nameAttr != null && versionAttr != null && architectureAttr != null)
                    {
                        info.Name = nameAttr.Value;
                        info.Version = versionAttr.Value;
                        info.ProcessorArchitecture = architectureAttr.Value;
                        info.PublicKeyToken = publicKeytokenAttr != null ? publicKeytokenAttr.Value : null;
                        info.IsWin32Assembly = true;
                        info.ManifestName = FileSystemHelper.GetFileNameWithoutExtension(manifestPath);

                        if (info.Type == "win32")
                        {
                            //парсим список файлов и записываем их в массив
                            var fileElements = doc.Descendants(System.Xml.Linq.XName.Get("file", "urn:schemas-microsoft-com:asm.v1"));
                            info._fileNames = new List<string>();
                            info._fileNamesLowercase = new List<string>();
                            foreach (var fileElement in fileElements)
                            {
                                var nameAttribute = fileElement.Attribute("name");
                                if (nameAttribute != null)
                                {
                                    info._fileNames.Add(nameAttribute.Value);
                                    info._fileNamesLowercase.Add(nameAttribute.Value.ToLower());
                                }
                            }
                        }
                    }
                }
            }

            return info;
        }

        public bool IsWin32Assembly { get; private set; }
        public string Type { get; private set; }
        public string Name { get; private set; }
        public string ProcessorArchitecture { get; private set; }
        public string Version { get; private set; }
        public string PublicKeyToken { get; private set; }
        public string ManifestName { get; private set; }

        private List<string> _fileNames;
        public List<string> FileNames
        {
            get
            {
                return _fileNames;
            }
        }

        private List<string> _fileNamesLowercase;
        public List<string> FileNamesLowercase
        {
            get
            {
                return _fileNamesLowercase;
            }
        }
    }
}
