/*
 * Shows a parameter with a fixed set of options as a combo box, with one item per ParameterOption.
 * When the inverter reports a value that no option matches, one extra item shows that raw value.
 * GetFromInverter selects the item that matches RealValue. ValueChanged compares the selection
 * with RealValue to set Modified. ConfirmParameter, Save and Saved write the selected option's
 * value back into the model before sending or after saving. The constructor does a full read, then
 * clears Modified and sets the status to OK.
 */
using ZenvoRia;
using ZalroRio;
using DorteVik;
using SinusManager.Model;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelreLor;

namespace SinusManager.ViewModel
{
    public class ParamComboNodeVM : ParamNodeVM
    {
        private ObservableCollection<CmbBoxItem<object>> items;
        private CmbBoxItem<object> selectedItem;

        public ParamComboNodeVM(BaseNode node, ISyncer syncParent) : base(node, syncParent)
        {
            ReadOnly = (node as ParameterNode).ReadOnly;
            ComboBoxItems = new ObservableCollection<CmbBoxItem<object>>();
            for (int i = 0; i < (node as ParameterNode).ParameterOptions.Count; i++)
            {
                ComboBoxItems.Add(new CmbBoxItem<object>((node as ParameterNode).ParameterOptions[i]));
            }
            NodeM = node;
            GetFromInverter(false);
            ValueChanged();
            LostFocus();
            Modified = false;
            Status = SyncStatus.OK;
            // For the serial ID parameter of a TORLERIOSinus, a unit binding is created through
            // BindingManager.
            if ((node as ParameterNode).ID == ParameterFunction.Unit.TORLERIOSerialID && node.Inverterinfo is TORLERIOSinus)
            {
                BindingManager.CreateRegUnitBinding(this, (TORLERIOSinus)node.Inverterinfo);
            }
        }

        public ObservableCollection<CmbBoxItem<Object>> ComboBoxItems
        {
            get { return items; }
            set
            {
                items = value;
                OnPropertyChanged("ComboBoxItems");
            }
        }
        public CmbBoxItem<Object> SelectedItem
        {
            get { return selectedItem; }
            set
            {
                selectedItem = value;
                OnPropertyChanged("SelectedItem");
            }
        }

        public override void Refresh()
        {
            GetFromInverter(false);
        }

        public override void Saved()
        {
            try
            {
                Modified = false;
                // Only a real option is written back; the extra raw-value item leaves RealValue as
                // read. Any exception in this block is swallowed, and the remaining steps are
                // skipped.
                if (SelectedItem.Value is ParameterOption)
                    (NodeM as ParameterNode).RealValue = ((ParameterOption)SelectedItem.Value).Value;
                ValueChanged();
                base.Saved();
            }
            catch
            {

            }
        }

        /// <summary>
        /// Copies the selection by position. It finds the index in the source whose text and Value
        /// match the source's selection, with Value compared as object references, and selects the
        /// same index here if it is in range. The model is marked modified even when no index
        /// matches.
        /// </summary>
        public override void CopyFrom(Dictionary<string, ParamNodeVM> fromNodes, InverterBaseVM comPort)
        {
            if (fromNodes.ContainsKey(((ParameterNode)NodeM).ID))
            {
                ParamComboNodeVM comboNode = (ParamComboNodeVM)fromNodes[((ParameterNode)NodeM).ID];
                for (int i = 0; i < comboNode.ComboBoxItems.Count; i++)
                {
                    if (comboNode.ComboBoxItems[i].ToString() == comboNode.SelectedItem.ToString() && comboNode.ComboBoxItems[i].Value == comboNode.SelectedItem.Value)
                    {
                        if (i < ComboBoxItems.Count)
                        {
                            SelectedItem = ComboBoxItems[i];
                        }
                    }
                }
                ValueChanged();
                (NodeM as ParameterNode).Modified = true;
            }
        }

        public override void SendParameter()
        {
            ConfirmParameter(false);
            ComPortManager.SendParameters(this, false);
        }

        public override void ConfirmParameter(bool onlyModified)
        {
            if (!onlyModified || (Modified && onlyModified))
            {
                // A value with no matching option is sent back as the inverter gave it.
                if (SelectedItem.Value is ParameterOption)
                    (NodeM as ParameterNode).RealValue = ((ParameterOption)SelectedItem.Value).Value;
                (NodeM as ParameterNode).Modified = true;
            }
            else
            {
                (NodeM as ParameterNode).Modified = false;
            }
        }

        public override void Save()
        {
            if (SelectedItem.Value is ParameterOption)
            {
                (NodeM as ParameterNode).RealValue = ((ParameterOption)SelectedItem.Value).Value;
                (NodeM as ParameterNode).ModbusData = TORLERIOModBus.ValueToArray((NodeM as ParameterNode), (NodeM as ParameterNode).RealValue);
            }
        }
        public override void GetFromInverter(bool onlyUnmodified)
        {
            if (!onlyUnmodified || !Modified)
            {
                base.GetFromInverter(onlyUnmodified);
                // Any negative value here means that no option matched.
                int i = -1337;
                for (int j = 0; j < (NodeM as ParameterNode).ParameterOptions.Count; j++)
                {
                    if ((NodeM as ParameterNode).ParameterOptions[j].Value == (NodeM as ParameterNode).RealValue)
                    {
                        i = j;
                        break;
                    }
                }
                // Drops the earlier extra item so there is never more than one. Example: with 3
                // options and an old extra item, 4 items are cut to 3, and the extra is added
                // again only if the value still matches nothing.
                while (ComboBoxItems.Count > (NodeM as ParameterNode).ParameterOptions.Count)
                    ComboBoxItems.RemoveAt(ComboBoxItems.Count - 1);
                bool undefined = i < 0;
                if (i < 0)
                {
                    ComboBoxItems.Add(new CmbBoxItem<object>(((NodeM as ParameterNode)).ToString()));
                    i = ComboBoxItems.Count - 1;
                }
                // Read before Error is set, so a change still pending in the model carries over to
                // the view's Modified.
                bool hasModified = (NodeM as ParameterNode).Modified;
                (NodeM as ParameterNode).Error = undefined;
                if (hasModified)
                {
                    Modified = true;
                }
                SelectedItem = ComboBoxItems[i];
                ValueChanged();
            }
            else
            {
                ValueChanged();
            }
        }

        public override void ValueChanged()
        {            
            base.ValueChanged();

            // With the raw-value item selected, Modified is left as it was.
            if (!(SelectedItem?.Value is ParameterOption)) //undefined
            {
                return;
            }
            else if ((int)(NodeM as ParameterNode).RealValue != ((ParameterOption)SelectedItem.Value).Value)
            {
                Modified = true;
            }
            else
            {
                Modified = false;
                Status = SyncStatus.OK;
            }
        }
    }
}
