using System.Windows.Controls;

namespace SinusManager.View
{
    /// <summary>
    /// A plain image used for the icons of the dialogs.
    /// </summary>
    public class ColoredImage : Image
    {
    }
}
