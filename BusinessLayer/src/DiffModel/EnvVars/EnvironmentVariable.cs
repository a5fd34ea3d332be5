using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace BusinessLayer.DiffModel.EnvVars
{
    /// <summary>
    /// Class describes user or system environment variable.
    /// </summary>
    public class EnvironmentVariable : BasicItem, IXmlSerializable
    {
        /// <summary>
        /// WriteXml writes its CDATA wrapper as escaped text, so ReadString returns it literally
        /// and this pattern strips it. Without RegexOptions.Singleline, '.' does not match a
        /// newline, so a value spanning lines keeps its wrapper.
        /// </summary>
        private readonly Regex rxCDataData = new Regex("^<!\\[CDATA\\[(?<value>.*)\\]\\]>$", RegexOptions.Compiled);

        private bool isMachine;

        [XmlIgnore]
        public EnvironmentVariables ParentCollections { get; set; }

        [XmlIgnore]
        public bool IsMachine
        {
            get
            {
                return this.isMachine;
            }

            set
            {
                // The collection move runs only on a real change. SetIsMachine sets the flag
                // without any move.
                if (value != this.isMachine)
                {
                    this.isMachine = value;
                    // The field is set before the move. RemoveFromModel picks its list from
                    // IsMachine, so it sees the new side.
                    this.MoveVariable(this.isMachine);
                }
            }
        }

        public string Value { get; set; }

        public string OldValue { get; set; }

        public string AppendedValue { get; set; }

        /// <summary>
        /// Interface method to get XML shema for deserialization process.
        /// </summary>
        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Interface method for deserialization.
        /// Do deserialization for environment variable class. 
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            reader.MoveToContent();

            Name = reader["name"];
            ID = reader["id"];
            State state;
            if (Enum.TryParse(reader["si"], true, out state))
            {
                this.State = state;
            }

            IncExcl incExcl;
            if (Enum.TryParse(reader["incl"], true, out incExcl))
            {
                Included = incExcl;
            }

            // Children sit deeper than this element. The loop below stops when the reader is back
            // at this depth, which is the end tag.
            int currdepth = reader.Depth;
            if (reader.IsEmptyElement)
            {
                // An empty element has no end tag, so one Read steps past it and leaves the reader
                // where the caller expects.
                reader.Read();
                return;
            }

            while (reader.Read() && reader.Depth > currdepth)
            {
                if (reader.Name == "case")
                {
                    State serializeState;
                    // WriteXml puts 2, 1 and 4 on case elements. Enum.TryParse accepts the number,
                    // so these must be the values of Added, Removed and Appended. A case with an
                    // unknown or missing si is skipped.
                    if (Enum.TryParse(reader["si"], true, out serializeState))
                    {
                        string data = reader.ReadString();
                        if (this.rxCDataData.IsMatch(data))
                        {
                            data = this.rxCDataData.Match(data).Groups["value"].Value;
                        }

                        switch (serializeState)
                        {
                            case State.Added:
                                Value = data;
                                break;
                            case State.Removed:
                                OldValue = data;
                                // For a removed variable, Value mirrors the old data, so readers
                                // of Value still see what was removed.
                                if (this.State == State.Removed)
                                {
                                    Value = OldValue;
                                }

                                break;
                            case State.Appended:
                                AppendedValue = data;
                                break;
                        }
                    }
                }
            }

            // Steps past this element's end tag so the next sibling is read correctly.
            reader.Read();
        }

        /// <summary>
        /// Interface method for serialization.
        /// Do serialization of class instance.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            writer.WriteAttributeString("name", Name);
            writer.WriteAttributeString("id", ID);
            // State and Included are written as numbers. ReadXml parses them back with
            // Enum.TryParse.
            writer.WriteAttributeString("si", ((byte)this.State).ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("incl", ((byte)Included).ToString(CultureInfo.InvariantCulture));

            // Value is written for Added, Changed and Appended, and OldValue for Removed, Changed
            // and Appended. A null value writes no case element.
            if (this.State == State.Added || this.State == State.Changed || this.State == State.Appended)
            {
                if (Value != null)
                {
                    writer.WriteStartElement("case");
                    writer.WriteAttributeString("si", ((byte)2).ToString(CultureInfo.InvariantCulture));
                    // WriteString escapes the text, so this is a plain text node, not a CDATA
                    // section. ReadXml strips the wrapper again.
                    writer.WriteString(string.Format("<![CDATA[{0}]]>", Value));
                    writer.WriteEndElement();
                }
            }

            if (this.State == State.Removed || this.State == State.Changed || this.State == State.Appended)
            {
                if (OldValue != null)
                {
                    writer.WriteStartElement("case");
                    writer.WriteAttributeString("si", ((byte)1).ToString(CultureInfo.InvariantCulture));
                    writer.WriteString(string.Format("<![CDATA[{0}]]>", OldValue));
                    writer.WriteEndElement();
                }
            }

            if (this.State == State.Appended && AppendedValue != null)
            {
                writer.WriteStartElement("case");
                writer.WriteAttributeString("si", ((byte)4).ToString(CultureInfo.InvariantCulture));
                writer.WriteString(string.Format("<![CDATA[{0}]]>", AppendedValue));
                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// Removes the variable from the list that matches IsMachine. It does nothing without a
        /// parent or when the variable is not in that list.
        /// </summary>
        public void RemoveFromModel()
        {
            if (ParentCollections == null)
            {
                return;
            }

            if (IsMachine)
            {
                if (!ParentCollections.Machine.Contains(this))
                {
                    return;
                }

                ParentCollections.Machine.Remove(this);
            }
            else
            {
                if (!ParentCollections.User.Contains(this))
                {
                    return;
                }

                ParentCollections.User.Remove(this);
            }
        }

        /// <summary>
        /// Sets the flag without moving between lists. This is for a variable already placed in the
        /// right list.
        /// </summary>
        internal void SetIsMachine(bool machine)
        {
            this.isMachine = machine;
        }

        /// <summary>
        /// The variable moves only if it is in the source list. It is added to the target before
        /// being removed from the source.
        /// </summary>
        private void MoveVariable(bool isMoveToMachine)
        {
            if (ParentCollections == null)
            {
                return;
            }

            if (isMoveToMachine)
            {
                if (ParentCollections.User.Contains(this))
                {
                    ParentCollections.Machine.Add(this);
                    ParentCollections.User.Remove(this);
                }
            }
            else
            {
                if (ParentCollections.Machine.Contains(this))
                {
                    ParentCollections.User.Add(this);
                    ParentCollections.Machine.Remove(this);
                }
            }
        }
    }
}
