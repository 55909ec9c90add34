using System.Collections.Generic;
using System.Windows.Media;

namespace SinusManager.Resources
{
    /// <summary>
    /// A named list of brushes kept as a resource (the log dialog's is "MilkyGPalette"); views bind
    /// to its items by index.
    /// </summary>
    public class ColorPalette : List<Brush>
    {
    }
}
