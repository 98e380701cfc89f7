/*
 * Empties a StringBuilder and shrinks its buffer; Length is set to zero first because Capacity
 * cannot go below Length.
 */
using System.Text;

namespace Minenex.Tools.Extensions
{
    public static class StringBuilderExtensions
    {
        public static void Clear(this StringBuilder pStringBuilder)
        {
            if (pStringBuilder == null)
                return;

            pStringBuilder.Length = 0;
            pStringBuilder.Capacity = 0;
        }
    }
}
