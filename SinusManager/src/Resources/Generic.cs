using System.Text.RegularExpressions;

namespace SinusManager.Resources
{
    /// <summary>
    /// Input filters of the text boxes; each matches the text that is NOT allowed.
    /// </summary>
    public static class Generic
    {
        public static readonly Regex IntegerRegex = new Regex("[^0-9]+");
        public static readonly Regex DecimalRegex = new Regex("[^0-9.,-]+");
    }
}
