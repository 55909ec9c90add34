using SinusManager.Model;
using System.Windows;
using System.Windows.Threading;

namespace SinusManager.View
{
    /// <summary>
    /// Represents the button sets of a message box.
    /// </summary>
    public enum NFOBoxButton
    {
        /// <summary>
        /// OK is the default, so an unset button choice shows a single OK button.
        /// </summary>
        OK, YesNo, OKCancel, YesNoCancel
    }
}
