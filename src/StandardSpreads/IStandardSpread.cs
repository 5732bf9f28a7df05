/*
 * Contract for a standard-spread classifier: its leg count and strike or expiration shape, a
 * validity test on an ISpread, and the side it reports.
 */
using AnalyzerInterface;

namespace MarketDataEngine
{
    public delegate void EngineConnectionStatusEventHandler(object sender, EngineConnectionStatus status);

    /// <summary>A standard spread that SpreadHelper recognises from its legs.</summary>
    public interface IStandardSpread
    {
        string SpreadName { get; }
        int NumLegs { get; }
        bool StandardSpread { get; }
        bool IsMultiStrike { get; }
        bool IsMultiExpiration { get; }
        bool IsValidSpread(ISpread s);
        Side GetSpreadSide(ISpread s);
    }
}
