/*
 * Makes a parameter node that holds no data of its own and forwards reads and writes to another
 * node. That node is found by this node's Function name through RootNode. Every property resolves
 * the target again on each access, so the link follows whatever node currently matches. With no
 * root or no match, getters return 0, null or false and setters do nothing. XmlIgnore keeps the
 * forwarded values out of the serialized form.
 */
using System.Xml.Serialization;
using DorteVik;
using System;

namespace ZenvoRia
{
    [System.Serializable]
    public class ParameterRef : ParameterNode
    {
        #region Properties

        /// <summary>
        /// Looks the node up again on every access and does not cache it; returns null when this
        /// node is not attached to a root.
        /// </summary>
        private ParameterNode Source
        {
            get
            {
                if (RootNode != null) return RootNode.GetNodeSourceByFunctionName<ParameterNode>(Function, true);
                else return null;
            }
        }

        [XmlIgnore()]
        public override double RealValue
        {
            get
            {
                // Reads through GetRealValue for the protocol currently active in Inverterinfo.
                return GetRealValue(Inverterinfo.Protocol);
            }
            set
            {
                // Writes both Modbus and TORLERIO serial so the source stays the same whichever protocol is
                // active later. This happens only when the current protocol is supported;
                // otherwise the value is ignored.
                if (Supported(Inverterinfo.Protocol))
                {
                    SetRealValue(Protocol.MODBUS_RTU, value);
                    SetRealValue(Protocol.TORLERIO_SERIAL, value);
                }
            }
        }

        [XmlIgnore()]
        public override int Value
        {
            get
            {
                // Source is evaluated twice here, so one read performs two lookups.
                return (Source != null ? Source.Value : 0);
            }
            set
            {
                if (Source != null) Source.Value = (value);
            }
        }

        [XmlIgnore()]
        public override ushort[] ModbusData
        {
            get
            {
                // Returns null both when there is no source and when the source has no data.
                return Source?.ModbusData;
            }
            set
            {
                if (Source != null) Source.ModbusData = value;
            }
        }

        [XmlIgnore()]
        public override bool Error
        {
            get
            {
                // Reports false when there is no source, so an unresolved reference never shows as
                // an error.
                return Source != null && Source.Error;
            }
            set
            {
                if (Source != null) Source.Error = value;
            }
        }

        [XmlIgnore()]
        public override bool Modified
        {
            get
            {
                // Reports false when there is no source, so an unresolved reference never shows as
                // modified.
                return Source != null && Source.Modified;
            }
            set
            {
                if (Source != null) Source.Modified = value;
            }
        }
        #endregion Properties
    }
}
