/*
 * Contract for pushing raw bytes in with Feed and pulling frames out one by one, along with any
 * discarded bytes.
 */
namespace Minenex.Tools.SerialData
{
    public interface ISerialDataFrame
    {
        void Feed(byte[] pData);
        bool GetNextFrame(out byte[] pFrame, out byte[] pDiscarded);
    }
}
