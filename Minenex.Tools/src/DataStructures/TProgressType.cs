/*
 * Four progress modes, numbered 0 to 3 in declaration order.
 */
namespace Minenex.Tools.DataStructures
{
    public enum TProgressType
    {
        Default,
        FrameToParent,
        SummarizeChildren,
        Local,
    }
}
