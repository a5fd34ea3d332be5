/*
 * Base for diff items whose name, ID, state and include flag are XML attributes; constructing an
 * item, or setting Included to a different value, sets the process-wide DiffFile.IsChanged flag.
 */
using System.Xml.Serialization;

namespace BusinessLayer.DiffModel
{
    public abstract class BasicItem
    {
	    private IncExcl included;

        protected BasicItem()
        {
	        DiffFile.IsChanged = true;
        }

        [XmlAttribute("name")]
        public virtual string Name { get; set; }

        [XmlAttribute("id")]
        public string ID { get; set; }

        [XmlAttribute("si")]
        public State State { get; set; }

		[XmlAttribute("incl")]
		public IncExcl Included
		{
			get { return included; }
			set
			{
				if (included != value)
				{
					DiffFile.IsChanged = true;
					included = value;
				}
			}
		}

		[XmlIgnore]
		public bool IsIncluded
		{
			get { return Included == IncExcl.Include; }
			set
			{
				// Goes through Included so the change-flag check applies.
				Included = value ? IncExcl.Include : IncExcl.Exclude;
			}
		}
    }
}
