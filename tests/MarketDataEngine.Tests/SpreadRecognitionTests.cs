using System;
using AnalyzerInterface;
using MarketDataEngine;
using OptionsCache;
using Xunit;

namespace MarketDataEngine.Tests
{
    public class SpreadRecognitionTests
    {
        private readonly InstrumentsDataSet _ds = new InstrumentsDataSet();

        private IInstrument Option(OptionType type, double strike, int days)
        {
            var i = new Instrument(_ds.Instruments);
            i.Symbol.Value = string.Format("XYZ {0:yyMMdd}{1}{2}", DateTime.Today.AddDays(days), type == OptionType.Call ? "C" : "P", strike);
            i.UnderlyingSymbol.Value = "XYZ";
            i.Type.Value = InstrumentType.EquityOption;
            i.OptType.Value = type;
            i.Strike.Value = strike;
            i.Expiration.Value = DateTime.Today.AddDays(days);
            i.ContractSize.Value = 100;
            _ds.Instruments.Add(i);
            return i;
        }

        [Fact]
        public void BullCallVerticalIsRecognisedAndDescribed()
        {
            var s = new Spread();
            s.Legs.Add(new Spread.Leg(Option(OptionType.Call, 100, 30), 1));
            s.Legs.Add(new Spread.Leg(Option(OptionType.Call, 110, 30), -1));

            s.RecognizeSpread();

            Assert.Equal("Vertical", s.Name);
            Assert.Equal(Side.Buy, s.Side);
            Assert.StartsWith("Vertical 1 @ ", s.GetDescription());
            Assert.EndsWith(", 100/110 Calls", s.GetDescription());
        }
    }
}
