using System.Collections.Generic;
using System.Xml.Serialization;

namespace BusinessLayer.DiffModel.AppSettings
{
    /// <summary>
    /// Interface that describes functons/properties for object that can be bound to application parameters
    /// </summary>
    public interface ICanHaveAppSettings
    {
      /// <summary>
      /// ParamIDsString is the serialized form. ParamIDs is excluded from XML, so implementers keep
      /// the two in step.
      /// </summary>
      [XmlAttribute("app_param_id")]
      string ParamIDsString { get; set; }

      [XmlIgnore]
      HashSet<string> ParamIDs { get; set; }
    }
}
