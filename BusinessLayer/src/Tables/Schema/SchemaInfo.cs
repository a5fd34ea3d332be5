/*
 * XML model of one schema element: its minschema number and its table elements, kept in document
 * order.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace BusinessLayer.Tables.Schema
{
   [XmlRoot("schema")]
   public class SchemaInfo
   {
       [XmlAttribute("minschema")]
       public int MinSchema { get; set; }
       
       [XmlElement("table")]
       public List<TableInfo> Tables { get; set; }   
   }
}
