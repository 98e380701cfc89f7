using System.ComponentModel;
using System.Reflection;

namespace Wasabi
{
    /// <summary>
    /// Display texts.
    /// </summary>
    public static class G
    {
        /// <summary>
        /// The member's [Description] text, else its name. For example
        /// MovingSampleType.SiteCurrentAverage1h gives "1h Average".
        /// </summary>
        public static string Enum(System.Enum eValue)
        {
            var pDescription = eValue.GetType().GetField(eValue.ToString())?.GetCustomAttribute<DescriptionAttribute>();
            return pDescription != null ? pDescription.Description : eValue.ToString();
        }
    }
}
