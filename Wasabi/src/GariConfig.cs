/*
 * Holds two long settings, capacity and charge_rate, as public mutable fields.
 */
using System.Diagnostics.CodeAnalysis;

namespace Wasabi
{
    public class GariConfig
    {
        public long capacity;
        public long charge_rate;
    }
}
