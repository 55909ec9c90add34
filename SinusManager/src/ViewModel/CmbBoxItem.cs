using System.Collections.Generic;

namespace SinusManager.ViewModel
{
    /// <summary>
    /// One entry of a combo box: shows its value's text and equals any entry holding an equal
    /// value, so a selection made from a new item finds its place in the list.
    /// </summary>
    public class CmbBoxItem<T>
    {
        public CmbBoxItem() { }
        public CmbBoxItem(T value)
        {
            Value = value;
        }

        public T Value { get; set; }

        public override string ToString()
        {
            return Value?.ToString() ?? "";
        }

        public override bool Equals(object obj)
        {
            return obj is CmbBoxItem<T> item && EqualityComparer<T>.Default.Equals(Value, item.Value);
        }

        public override int GetHashCode()
        {
            return Value == null ? 0 : Value.GetHashCode();
        }
    }
}
