// Stand-in for Microsoft.Xaml.Behaviors' Behavior<T> (the package is not served here): a piece of
// behaviour attached to one element, with AssociatedObject, OnAttached and OnDetaching.
using System.Windows;

namespace Microsoft.Xaml.Behaviors
{
    public abstract class Behavior<T> : DependencyObject where T : DependencyObject
    {
        protected T AssociatedObject { get; }

        protected virtual void OnAttached() { }
        protected virtual void OnDetaching() { }
    }
}
