using AnalyzerInterface;

namespace MarketDataEngine
{
    public delegate void EngineConnectionStatusEventHandler(object sender, EngineConnectionStatus status);
}
