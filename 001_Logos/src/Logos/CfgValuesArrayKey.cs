/*
 * Holds one named configuration entry as XML attributes, keeping value, type and bounds as
 * strings.
 */
using System;

namespace Logos
{
    public sealed class CfgString
    {
        [System.Xml.Serialization.XmlAttribute]
        public string Name;

        [System.Xml.Serialization.XmlAttribute]
        public string Value;

        [System.Xml.Serialization.XmlAttribute]
        public string ValueType;

        [System.Xml.Serialization.XmlAttribute]
        public string Min;

        /// <summary>
        /// XmlSerializer writes Min only while this is true, and sets it when reading finds Min;
        /// MaxSpecified works the same.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public bool MinSpecified;

        [System.Xml.Serialization.XmlAttribute]
        public string Max;

        [System.Xml.Serialization.XmlIgnore]
        public bool MaxSpecified;

        /// <summary>
        /// ReadOnly is left out of the XML while false.
        /// </summary>
        [System.ComponentModel.DefaultValue(false)]
        [System.Xml.Serialization.XmlAttribute]
        public bool ReadOnly;
    }
}
