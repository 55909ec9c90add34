/*
 * Stores one selectable value of a parameter as XML attributes: a display text, an integer value
 * and a set of flags. XmlSerializer fills it through the parameterless constructor, and ToString
 * returns only the text.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace ZenvoRia
{
    [Serializable]
    public class ParameterOption
    {
        [XmlAttribute]
        public string Info = "";
        [XmlAttribute]
        public int Value = 0;
        /// <summary>
        /// DefaultValue(false) on each flag lets XmlSerializer leave the attribute out when the
        /// flag is false; a missing attribute then reads back as false.
        /// </summary>
        [XmlAttribute, DefaultValue(false)]
        public bool ACK = false;
        [XmlAttribute, DefaultValue(false)]
        public bool TUNE = false;
        [XmlAttribute, DefaultValue(false)]
        public bool SIOSTOP = false;
        [XmlAttribute, DefaultValue(false)]
        public bool SIORUN = false;
        [XmlAttribute, DefaultValue(false)]
        public bool SIOACC = false;
        [XmlAttribute, DefaultValue(false)]
        public bool SIORET = false;
        [XmlAttribute, DefaultValue(false)]
        public bool WAIT = false;
        [XmlAttribute, DefaultValue(false)]
        public bool EXT = false;
        [XmlAttribute, DefaultValue(false)]
        public bool LOC = false;

        /// <summary>
        /// XmlSerializer needs a public parameterless constructor to create instances while
        /// reading.
        /// </summary>
        public ParameterOption()
        {
        }
        public ParameterOption(string info, int value)
        {
            Info = info;
            Value = value;
        }

        /// <summary>
        /// Returns only Info, so converting an option to a string yields its text and not its value
        /// or flags.
        /// </summary>
        public override string ToString()
        {
            return Info;
        }
    }
}
