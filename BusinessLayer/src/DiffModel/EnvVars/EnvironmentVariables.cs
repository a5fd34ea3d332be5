using System.Collections.Generic;
using System.Xml.Serialization;
using BusinessLayer.Utils.Interfaces;

namespace BusinessLayer.DiffModel.EnvVars
{
    /// <summary>
    /// Class describes collections or user/system environment variables.
    /// </summary>
    [XmlRoot("env_vars")]
    public class EnvironmentVariables : IPostDeserialize
    {
        public EnvironmentVariables()
        {
            Machine = new List<EnvironmentVariable>();
            User = new List<EnvironmentVariable>();
        }

        [XmlArray("machine")]
        [XmlArrayItem("var")]
        public List<EnvironmentVariable> Machine { get; set; }

        [XmlArray("user")]
        [XmlArrayItem("var")]
        public List<EnvironmentVariable> User { get; set; }

        public void PostDeserialized()
        {
            foreach (var envVar in Machine)
            {
                envVar.SetIsMachine(true);
                envVar.ParentCollections = this;
            }

            foreach (var envVar in User)
            {
                envVar.SetIsMachine(false);
                envVar.ParentCollections = this;
            }
        }
    }
}
