/*
 * Two calculated columns that each turn a spread with values into a named value. One asks the
 * engine's volatility strategy for the spread's volatility, against the underlying of the first
 * leg, and shows it as a percentage. The other averages the results of a bid handler and an ask
 * handler. Both return a value of null when there is nothing to compute.
 */
using System.ComponentModel;
using MarketDataEngine.Utils;
using AnalyzerInterface;
using OptionsCache;
using OptionsComplex2010;
using System.Runtime.CompilerServices;
using System.Resources;

namespace MarketDataEngine
{
	public class OptionModelVolatilityValue : HandlerBase
	{
		Engine engine;
		public OptionModelVolatilityValue(string field, string caption, Engine e) : base(field)
		{
			Caption = caption;
			engine = e;
		}
		public override CalculatorCategory Category
		{
			get
			{
				return CalculatorCategory.TheoPosControl | CalculatorCategory.RealPosControl;
			}
		}

		public override NVP Process(ISpreadWithValues sw)
		{
			// With no legs there is no first leg to find the underlying from, so the value stays
			// null.
			if (sw.Spread.Legs.Count == 0)
				return new NVP(FieldName, null);
			var u = engine.DataSet.Instruments.GetUnderlying(sw.Spread.Legs[0].DataRow);
			var ret = engine.GraphCalculator.VolatilityStrategy.GetSpreadVolatilityValue(sw.Spread, u);
			// A result of double.MaxValue is shown as an empty cell.
			if (ret == double.MaxValue)
				return new NVP(FieldName, null);
			// A fraction of 0.253 becomes 25.3 and is formatted as "25.30 %".
			return new NVP(FieldName, (double)ret * 100, "{0:0.00} %");
		}
	}

	public class MIdPriceHandler : HandlerBase
	{
		/// <summary>
		/// These handlers are created with an empty field name because only their Process results
		/// are used.
		/// </summary>
		BidHandler bidHandler = new BidHandler("");
		AskHandler askHandler = new AskHandler("");
		public MIdPriceHandler(string caption) : base(((INamedField)OptionsCache.Instrument.Names.Mid).FieldName)
		{
			Caption = caption; 
		}

		public override CalculatorCategory Category
		{
			get
			{
					return CalculatorCategory.UnderlyingControl | CalculatorCategory.SpreadMtxControl | CalculatorCategory.RealPosControl; 
			}
		}

		public override NVP Process(ISpreadWithValues SpreadCalculated)
		{
			var bidNvp = bidHandler.Process(SpreadCalculated);
			var askNvp = askHandler.Process(SpreadCalculated);
			// A midpoint needs both sides. For example, a bid of 10 and an ask of 10.5 give 10.25.
			if (bidNvp == null || askNvp == null || bidNvp.Value == null|| askNvp.Value == null)
				return new NVP(this.FieldName, null);
			var retVal = ((double)bidNvp.Value + (double)askNvp.Value) / 2; 
			return new NVP(this.FieldName, retVal, "{0:#,0.00}");
		}
	}
}
