/*
 * Models one branch of a parameter tree that is saved to and loaded from XML. A group holds nested
 * groups in Groups and parameter leaves in Childs. Lookups recurse depth-first, so each result
 * lists a subgroup's matches before the group's own parameters. Setting InverterID pushes the
 * value down the whole subtree and sets Parent on every direct child along the way; RootNode
 * follows those Parent links upward. Parameters are written and read through SerializableChilds,
 * whose getter filters by firmware and whose setter appends to Childs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;
using WelreLor;

namespace ZenvoRia
{
    [Serializable]
    public class ParameterGroup : BaseNode
    {
        [XmlAttribute]
        [DefaultValue(false)]
        public bool Hidden = false;
        /// <summary>
        /// Nested groups, written as ParameterGroup elements inside a ParameterGroups element; the
        /// parameter leaves are kept separately in Childs.
        /// </summary>
        [XmlArray("ParameterGroups")]
        [XmlArrayItem("ParameterGroup", typeof(ParameterGroup))]
        public List<ParameterGroup> Groups = new List<ParameterGroup>();
        [XmlArray("Parameters")]
        [XmlArrayItem("Parameter", typeof(ParameterNode))]
        public List<ParameterNode> SerializableChilds 
        {
            // Returns null when Childs is null. When the root is a TORLERIOSinus and compatibility
            // saving is off, only parameters whose FWRange covers the root's firmware are written;
            // otherwise every parameter is written.
            get
            {
                if (Childs == null)
                    return null;

                INode root = RootNode;
                
                if (root is TORLERIOSinus && !Globals.SaveCompatibility)
	            {
                    return Childs.Where(s => s.InRange(((TORLERIOSinus)root).Fw)).ToList();
	            }
                else
                    return Childs;
            }
            // Appends to the current Childs rather than replacing them, and creates the list first
            // if it is null. A null value leaves Childs untouched, and assigning the same list
            // twice holds each parameter twice.
            set 
            {
                if (value == null)
                    return;
                Childs = Childs ?? new List<ParameterNode>();
                Childs.AddRange(value);
            }
        }
        [XmlIgnore]private int inverterid = 1;
        /// <summary>
        /// Defaults to 1 and is not serialized. Childs must not be null when the setter runs,
        /// because it is walked without a check. The recursion through item.InverterID reaches
        /// every nested group and parameter.
        /// </summary>
        [XmlIgnore]
        public int InverterID 
        {
            get { return inverterid; }
            set 
            {
                inverterid = value;
                foreach (var item in Groups)
                {
                    item.Parent = this;
                    item.InverterID = value;
                }

                foreach (var item in Childs)
                {
                    item.Parent = this;
                    item.InverterID = value;
                }
            }
        }
        /// <summary>
        /// Not serialized directly; XML reads and writes go through SerializableChilds.
        /// </summary>
        [XmlIgnore]public List<ParameterNode> Childs = new List<ParameterNode>();

        /// <summary>
        /// Parameterless constructor, as XmlSerializer requires; the group starts with an empty
        /// name.
        /// </summary>
        public ParameterGroup() : base ("")
        {
            
        }
        public ParameterGroup(string Name) : base(Name)
        {
            Childs = new List<ParameterNode>();
        }
        public override string ToString()
        {
            return Name;
        }

        #region INode Members

        public override int ImageIndex
        {
            get { return 0; }
        }

        public override int SelectedImageIndex
        {
            get { return 1; }
        }

        [XmlIgnore]
        public override INode Parent
        {
            get;
            set;
        }

        [XmlIgnore]
        public override INode RootNode
        {
            // Walks Parent links up to the first node without a parent, so an unattached group is
            // its own root.
            get { return Parent != null ? Parent.RootNode : this; }
        }

        /// <summary>
        /// Matches are cast without an is-check, so T must be a type a ParameterNode can be cast
        /// to. Neither Hidden, Valid nor firmware is checked on this path.
        /// </summary>
        public override List<T> GetParameters<T>(int modbusID)
        {
            List<T> list = new List<T>();

            //Get list of all support parameters
            foreach (var group in Groups)
            {
                list.AddRange(group.GetParameters<T>(modbusID));
            }

            foreach (var param in Childs)
            {
                if(param.ModbusID == modbusID)
                {
                    list.Add((T)(object)param);
                }
            }

            return list;
        }

        /// <summary>
        /// Returns matching groups as well as parameters. A hidden group is skipped along with its
        /// whole subtree. Nested levels are queried with the same excludeHidden.
        /// </summary>
        public override List<T> GetParameters<T>(bool excludeHidden, bool includeErrorLog)
        {
            List<T> list = new List<T>();

            //Get list of all support parameters
            foreach (var group in Groups)
            {
                // Both conditions gate the subgroup itself and everything under it.
                if (!(group.Hidden && excludeHidden) && group.Valid)
                {
                    if (group is T)
                        list.Add((T)(object)group);

                    list.AddRange(group.GetParameters<T>(excludeHidden, includeErrorLog));
                }
            }

            foreach (var param in Childs)
            {
                // The E-log test looks only at this group's own Name. Its parameters are returned
                // only when includeErrorLog is true, while its subgroups are still searched above
                // and judged by their own names.
                if (!Name.Contains("E-log") | includeErrorLog)
                {
                    if (param is T && param.Valid && (!excludeHidden || !param.Hidden))
                        list.Add((T)(object)param);
                }
            }

            return list;
        }

        /// <summary>
        /// Collects every parameter of type T in the subtree with no Hidden, Valid or firmware
        /// filter; groups themselves are never added.
        /// </summary>
        public override List<T> GetAllParameters<T>()
        {
            List<T> list = new List<T>();

            //Get list of all support parameters
            foreach (var group in Groups)
            {
                list.AddRange(group.GetAllParameters<T>());
            }

            foreach (var param in Childs)
            {
                if (param is T)
                    list.Add((T)(object)param);
            }

            return list;
        }

        // A group holds no value of its own.
        public override bool Supported(DorteVik.Protocol protocol) { return true; }
        public override double GetRealValue(DorteVik.Protocol protocol) { return 0; }
        public override void SetRealValue(DorteVik.Protocol protocol, double value) { }

        //Always valid
        [XmlIgnore]
        public override bool Valid
        {
            get
            {
                return true;
            }
        }

        #endregion
    }
}
