/*
 * Chooses how a spread is priced by its runtime type: a trade cost, a user price scaled by
 * quantity, or a market price.
 */
using AnalyzerInterface;

namespace MarketDataEngine {
    public class PriceGetter {

        public double GetPrice(ISpread s, bool bUseMidPoint)
        {
            if (s is RealPositionSpread)
            {
                return ((RealPositionSpread)s).TradeCost;
            }
            else if (s is UserPricedSpread)
            {
                // The user price is per unit, so a user price of 1.5 with a quantity of 10 returns
                // 15.
                return ((UserPricedSpread)s).UserPrice * SpreadHelper.Qty(s);
            }
            else
            {
                // bUseMidPoint is used only on this market-price path and is ignored by the other
                // two.
                return SpreadHelper.GetMarketPrice(s, bUseMidPoint);
            }
        }


    }
}
