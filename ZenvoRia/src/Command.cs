/*
 * A named command with an integer value. The value is stored as an XML attribute, and L is written
 * as an attribute only when it differs from the empty DefaultValue.
 */
using System;
using ZalroRio;
using System.ComponentModel;
using System.Xml.Serialization;
using DorteVik;
using WelreLor;


namespace ZenvoRia 
{
    [Serializable()]
    public class Command
    {
        public Command() { }
        public Command(int value)
        {
            this.value = value;
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public int value;

        public string Name;
        [System.Xml.Serialization.XmlAttributeAttribute()]
        [System.ComponentModel.DefaultValue("")]
        public string L = "";

        /// <summary>
        /// Lists and combo boxes that call ToString show the Name.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }

    }
}
