using System.Collections.Generic;
using AnalyzerInterface;

namespace MarketDataEngine
{
    /// <summary>A spread with the values its columns last showed, by field name.</summary>
    public class SpreadWithValues : ISpreadWithValues
    {
        public SpreadWithValues(ISpread spread)
        {
            Spread = spread;
        }

        public ISpread Spread { get; }

        /// <summary>
        /// Last NVP per handler field name. ConfigurablePriceHandler compares against it to pick
        /// the up or down colour.
        /// </summary>
        public Dictionary<string, NVP> Values { get; } = new Dictionary<string, NVP>();
    }
}
