/*
 * Generic view-model for a combo box: it wraps each value in a CmbBoxItem, keeps the selected item
 * and exposes its wrapped Value. Choosing an item by value goes through ValueToItem, which falls
 * back to the first item when nothing matches.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SinusManager.Resources;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace SinusManager.ViewModel
{
    public class ComboBoxVM<T> : ObservableObject
    {
        private ObservableCollection<CmbBoxItem<T>> items;
        public ComboBoxVM(List<T> objects)
        {
            Items = new ObservableCollection<CmbBoxItem<T>>();
            foreach (T o in objects)
                Items.Add(new CmbBoxItem<T>(o));
        }
        public ComboBoxVM(ObservableCollection<CmbBoxItem<T>> objects)
        {
            // Keeps the caller's collection instance, so later changes to it show up in the combo
            // box.
            Items = objects;
        }
        public ComboBoxVM()
        {
            Items = new ObservableCollection<CmbBoxItem<T>>();
        }

        public void Select(T value)
        {
            // With items A and B, Select(C) picks A; on an empty list it selects the default
            // value, which is null for reference types.
            Select(ValueToItem(value));
        }
        public void Select(CmbBoxItem<T> item)
        {
            Selection = item;
        }

        public ObservableCollection<CmbBoxItem<T>> Items
        {
            get { return items; }
            set { items = value; OnPropertyChanged("Items"); }
        }
        private CmbBoxItem<T> selection;
        public CmbBoxItem<T> Selection
        {
            get { return selection; }
            set
            {
                selection = value;
                OnPropertyChanged("Selection");
                // Value is derived from Selection, so both notifications are needed for bindings
                // to Value to refresh.
                OnPropertyChanged("Value");
            }
        }
        public T Value
        {
            // Reads through Selection, so a selection must be set before Value is read.
            get { return Selection.Value; }
        }

        public CmbBoxItem<T> ValueToItem(T value)
        {
            foreach (CmbBoxItem<T> item in items)
            {
                // Compares with the type's default equality, so the first matching item wins when
                // values repeat.
                if (EqualityComparer<T>.Default.Equals(item.Value, value))
                {
                    return item;
                }
            }
            if (items.Count > 0)
                return items[0];
            else
                return default;
        }

        private bool isEnabled = true;
        public bool IsEnabled
        {
            get { return isEnabled; }
            set { isEnabled = value; OnPropertyChanged("IsEnabled"); }
        }
        public int Count
        {
            // No change notification is raised for Count when items are added or removed.
            get { return Items.Count; }
        }
    }
}
