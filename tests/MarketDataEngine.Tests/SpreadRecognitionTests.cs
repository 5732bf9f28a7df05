/*
 * Each test builds option and stock instruments on the underlying XYZ in one InstrumentsDataSet
 * and adds them as legs to a Spread. The tests then check that the spread's name and side agree
 * across GetSpreadName, GetSpreadSide, GetStandardInterface, RecognizeSpread and GetDescription.
 * The Legs parser turns a compact text form into those legs, calling Option for each option code
 * and looking the stock up by symbol before creating it.
 */
using System;
using AnalyzerInterface;
using MarketDataEngine;
using OptionsCache;
using Xunit;

namespace MarketDataEngine.Tests
{
    public class SpreadRecognitionTests
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so each test starts with an empty data
        /// set.
        /// </summary>
        private readonly InstrumentsDataSet _ds = new InstrumentsDataSet();

        private IInstrument Option(OptionType type, double strike, int days)
        {
            var i = new Instrument(_ds.Instruments);
            // The symbol joins the expiration as yyMMdd, C or P, and the strike, so a Call at 100
            // becomes "XYZ ", the date and "C100".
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

        private ISpread Legs(string legs)
        {
            // "+1 C100 -2 C105 +100 S ..." : ratio, then S for the stock or C/P, strike and an optional far expiration F
            var s = new Spread();
            var parts = legs.Split(' ');
            // Tokens are read in pairs of ratio then code, so "+1 C95" gives ratio "+1" and code
            // "C95". An odd token count makes parts[i + 1] throw.
            for (int i = 0; i < parts.Length; i += 2)
            {
                var code = parts[i + 1];
                IInstrument instrument;
                if (code == "S")
                {
                    instrument = _ds.Instruments.BySymbol("XYZ") ?? new Instrument(_ds.Instruments);
                    instrument.Symbol.Value = instrument.UnderlyingSymbol.Value = "XYZ";
                    instrument.Type.Value = InstrumentType.Stock;
                    instrument.ContractSize.Value = 1;
                    _ds.Instruments.Add(instrument);
                }
                else
                    instrument = Option(code[0] == 'C' ? OptionType.Call : OptionType.Put, double.Parse(code.Substring(1).TrimEnd('F')), code.EndsWith("F") ? 60 : 30);
                // int.Parse accepts a leading sign, so "+1" gives 1 and "-2" gives -2. The sign
                // marks whether the leg is long or short.
                s.Legs.Add(new Spread.Leg(instrument, int.Parse(parts[i])));
            }
            return s;
        }

        [Theory]
        [InlineData("+1 C100", "Single", Side.Buy)]
        [InlineData("+100 S", "Equity", Side.Buy)]
        [InlineData("-1 C100 -1 P100", "Straddle", Side.Sell)]
        [InlineData("+1 P95 +1 C105", "Strangle", Side.Buy)]
        [InlineData("+1 P100 -1 P105", "Vertical", Side.Sell)]
        [InlineData("-1 C100 +2 C105", "Back Spread 1 x 2", Side.Buy)]
        [InlineData("-1 C100 +3 C105", "Back Spread 1 x 3", Side.Buy)]
        [InlineData("-2 C100 +3 C105", "Back Spread 2 x 3", Side.Buy)]
        [InlineData("+1 C100 -2 C105", "Ratio Spread 1 x 2", Side.Sell)]
        [InlineData("+1 C100 -3 C105", "Ratio Spread 1 x 3", Side.Sell)]
        [InlineData("+2 C100 -3 C105", "Ratio Spread 2 x 3", Side.Sell)]
        [InlineData("+1 C95 -2 C100 +1 C105", "Butterfly", Side.Buy)]
        [InlineData("+1 P95 -1 P100 -1 C100 +1 C105", "Iron Butterfly", Side.Sell)]
        [InlineData("+1 C90 -1 C95 -1 C105 +1 C110", "Condor", Side.Buy)]
        [InlineData("+1 P90 -1 P95 -1 C105 +1 C110", "Iron Condor", Side.Sell)]
        [InlineData("+100 S -1 C105", "Covered Married Stock", Side.Buy)]
        [InlineData("+100 S +1 C95 -1 P105", "Collar", Side.Buy)]
        [InlineData("+1 C100 -1 P100", "Combo", Side.Debit)]
        [InlineData("-1 C100 +1 C100F", "Calendar", Side.Cover)]
        [InlineData("-1 C105 +1 C100F", "Diagonal", Side.Debit)]
        [InlineData("+1 C100 +1 C105 +1 P90", "Custom", Side.Undefined)]
        public void EachStandardSpreadIsNamedFromItsLegs(string legs, string name, Side side)
        {
            var s = Legs(legs);
            Assert.Equal(name, s.GetSpreadName());
            Assert.Equal(side, s.GetSpreadSide());
            Assert.Equal(name, s.GetStandardInterface().SpreadName);
            // RecognizeSpread runs after the getters, and Name must then equal the name they
            // reported.
            s.RecognizeSpread();
            Assert.Equal(name, s.Name);
            Assert.StartsWith(name, s.GetDescription());
        }

        [Fact]
        public void BullCallVerticalIsRecognisedAndDescribed()
        {
            var s = new Spread();
            // This is a long 100 call and a short 110 call with the same 30-day expiry, so the
            // expected side is Buy and the description ends with the strikes joined by a slash.
            s.Legs.Add(new Spread.Leg(Option(OptionType.Call, 100, 30), 1));
            s.Legs.Add(new Spread.Leg(Option(OptionType.Call, 110, 30), -1));

            s.RecognizeSpread();

            Assert.Equal("Vertical", s.Name);
            Assert.Equal(Side.Buy, s.Side);
            Assert.StartsWith("Vertical 1 @ ", s.GetDescription());
            Assert.EndsWith(", 100/110 Calls", s.GetDescription());
            Assert.False(s.HasNonStandardOptionLeg());
        }
    }
}
