/*
 * Wraps XmlSerializer for one type, turning objects into XML and back. It works with files, opened
 * through long-path handles, with strings and with XmlNode or XNode values. Every path that
 * creates an object from XML calls PostDeserialized on objects implementing IPostDeserialize. The
 * writer uses tab indentation and Unicode encoding and writes an XML declaration. An empty
 * namespace mapping keeps the xsi and xsd namespace declarations off the root element.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Utils.Interfaces;
using ZetaLongPaths;
using ZetaLongPaths.Native;

namespace BusinessLayer.Utils
{
    ///Класс-обертка надо базовым сериализующим классом XmlSerializer для хранения объектов
    /// заданного класса в XML формате
    public class TSerializer<SerialisableType>
    {
        private readonly XmlSerializer serializer;
        private readonly XmlSerializerNamespaces namespaces;
        /// <summary>
        /// Reused by every GetNode call, which reloads it each time.
        /// </summary>
        private readonly XmlDocument xmldoc;


        private readonly XmlWriterSettings wrsettings = new XmlWriterSettings();
        // Настройки для чтения документа
        private readonly XmlReaderSettings rrsettings = new XmlReaderSettings();

        /// <summary>
        /// Инициализация пары классов
        /// </summary>
        public TSerializer()
        {
            xmldoc = new XmlDocument();
            serializer = new XmlSerializer(typeof(SerialisableType));

            // Настройки документа
            wrsettings.OmitXmlDeclaration = true;
            wrsettings.Indent = true;
            wrsettings.IndentChars = "\t";
            wrsettings.Encoding = System.Text.Encoding.Unicode;
            // This later assignment wins, so output keeps the XML declaration.
            wrsettings.OmitXmlDeclaration = false;
            // With CloseOutput set, closing the XmlWriter also closes the stream or StringWriter
            // beneath it.
            wrsettings.CloseOutput = true;

            rrsettings.IgnoreComments = true;
            rrsettings.CloseInput = true;

            namespaces = new XmlSerializerNamespaces();
            // Mapping the empty prefix to the empty namespace stops XmlSerializer from adding its
            // default xsi and xsd declarations.
            namespaces.Add("", "");
        }


        /// <summary>
        /// Сохранение объекта в файле
        /// </summary>
        /// <param name="obj">Объект типа SerialisableType</param>
        /// <param name="path">полный путь до файла, в котором сохранять</param>
        public void Save(SerialisableType obj, string path)
        {
            ZlpFileInfo fInfo = new ZlpFileInfo(path);
            // CreateAlways replaces any existing file. Other readers may share the file while it
            // is being written.
            var fileHandle = fInfo.CreateHandle(CreationDisposition.CreateAlways, ZetaLongPaths.Native.FileAccess.GenericWrite, ZetaLongPaths.Native.FileShare.Read);
            using (FileStream stream = new FileStream(fileHandle, System.IO.FileAccess.ReadWrite))
            {
                XmlWriter xmlWriter = XmlWriter.Create(stream, wrsettings);
                serializer.Serialize(xmlWriter, obj, namespaces);
                // Closing the writer flushes the XML to the stream before the using block disposes
                // of it.
                xmlWriter.Close();
            }
        }

        /// <summary>
        /// Чтение из файла
        /// </summary>
        /// <param name="path">полный путь до файла, который читать</param>
        /// <returns>Объект типа SerialisableType</returns>
        public SerialisableType Load(string path)
        {
            try
            {
                ZlpFileInfo fInfo = new ZlpFileInfo(path);
                // The file must already exist and is opened for reading only.
                var fileHandle = fInfo.CreateHandle(CreationDisposition.OpenExisting, ZetaLongPaths.Native.FileAccess.GenericRead, ZetaLongPaths.Native.FileShare.Read);
                using (FileStream stream = new FileStream(fileHandle, System.IO.FileAccess.Read))
                {
                    XmlReader xmlReader = XmlReader.Create(stream, rrsettings);
                    SerialisableType o = (SerialisableType)serializer.Deserialize(xmlReader);
                    xmlReader.Close();
                    // The hook runs after the whole object graph is built, so it can fix up state
                    // that XmlSerializer cannot restore.
                    var postDeserializer = o as IPostDeserialize;
                    if (postDeserializer != null)
                        postDeserializer.PostDeserialized();
                    return o;
                }
            }
            catch
            {
                // Any failure, such as a missing file, bad XML or an exception from
                // PostDeserialized, becomes an ApplicationException. Its message is the
                // ERROR_DIFFFILE text formatted with the path, and the original exception is not
                // attached.
                var msg = Messages.GetText("ERROR_DIFFFILE");
                throw new ApplicationException(String.Format(msg, path));
            }
        }

        /// <summary>
        /// Сохранение объекта в строке
        /// </summary>
        /// <param name="obj">Объект</param>
        /// <returns>Строка с сохраненным объектом</returns>
        public string GetString(SerialisableType obj)
        {
            StringWriter w = new StringWriter();
            XmlWriter xmlWriter = XmlWriter.Create(w, wrsettings);
            serializer.Serialize(xmlWriter, obj, namespaces);
            string result = w.ToString();
            xmlWriter.Close();
            w.Close();
            return result;
        }

        /// <summary>
        /// Сохранение объекта в узле
        /// </summary>
        /// <param name="obj">Объект</param>
        /// <param name="xmldocument">Внешний XmlDocument</param>
        /// <returns>XmlNode с сохраненным объектом</returns>
        public XmlNode GetNode(SerialisableType obj,  XmlDocument xmldocument = null)
        {
            // The declaration is the first child of the loaded document and the root element the
            // last, so LastChild is the serialized object itself.
            xmldoc.LoadXml(GetString(obj));
            XmlNode node = xmldoc.LastChild;
            // Importing copies the node deeply into the caller's document so it can be appended
            // there. Without that, the node belongs to the shared internal document.
            if (xmldocument != null)
                node = xmldocument.ImportNode(node, true);
            return node;
        }

        /// <summary>
        /// Чтение объекта из узла
        /// </summary>
        /// <param name="node">Узел</param>
        /// <returns>Объект</returns>
        public SerialisableType GetObjModel(XmlNode node)
        {
            // The node must be an element whose name and content match the root element
            // XmlSerializer expects for this type.
            StringReader w = new StringReader(node.OuterXml);
            XmlReader xmlReader = XmlReader.Create(w, rrsettings);
            SerialisableType result = (SerialisableType)serializer.Deserialize(xmlReader);
            xmlReader.Close();
            w.Close();
            var pd = result as IPostDeserialize;
            if (pd != null)
                pd.PostDeserialized();
            return result;
        }

        public SerialisableType GetObjModel(XNode node)
        {
            // XNode.ToString gives the node's XML text, which is then read the same way as the
            // XmlNode overload.
            StringReader w = new StringReader(node.ToString());
            XmlReader xmlReader = XmlReader.Create(w, rrsettings);
            SerialisableType result = (SerialisableType)serializer.Deserialize(xmlReader);
            xmlReader.Close();
            w.Close();
            var pd = result as IPostDeserialize;
            if (pd != null)
                pd.PostDeserialized();
            return result;
        }
    }
}
