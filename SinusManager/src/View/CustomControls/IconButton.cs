using System.Windows.Controls;

namespace SinusManager.View
{
    /// <summary>
    /// A plain button used for the small icon buttons of the pages.
    /// </summary>
    public class IconButton : Button
    {
    }
}
