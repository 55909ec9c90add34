/*
 * Declares an empty class with no fields, members or behaviour.
 */
using SinusManager.ViewModel;

namespace SinusManager.View.CustomControls
{
    class BorderButton
    {
    }
}
