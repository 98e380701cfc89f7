/*
 * Wraps StringExtensions.CompareNatural as an IComparer<string>, so it can be handed to sorts and
 * sorted collections.
 */
using System.Collections.Generic;
using Minenex.Tools.Extensions;

namespace Minenex.Tools.Comparers
{
    public class NaturalOrderComparer : IComparer<string>
    {
        public int Compare(string x, string y)
        {
            return StringExtensions.CompareNatural(x, y);
        }
    }
}
