/*
 * Holds the option-filtering and pricing switches used for a volatility average and compares them
 * by value.
 */
using AnalyzerInterface;
using OptionsCache;
using OptionsComplex2010;

namespace MarketDataEngine
{
	public class VolatilityAverageParameters : IVolatilityAverageParameters
	{
		public bool ExcludeZeroBids { get; set; }

		public bool ExcludeZeroOpenInterest { get; set; }

		public bool ExcludeOutsideStrikeProximity { get; set; }

		public int StrikeProximity { get; set; }

		public bool UseMidPrice { get; set; }

		/// <summary>
		/// Equal when all five settings match, whatever the concrete type behind the interface.
		/// Null or any other type gives false because the is test fails first.
		/// </summary>
		public override bool Equals(object obj)
		{
			return obj is IVolatilityAverageParameters
				 && ExcludeZeroBids == ((IVolatilityAverageParameters)obj).ExcludeZeroBids
				 && ExcludeZeroOpenInterest == ((IVolatilityAverageParameters)obj).ExcludeZeroOpenInterest
				 && ExcludeOutsideStrikeProximity == ((IVolatilityAverageParameters)obj).ExcludeOutsideStrikeProximity
				 && StrikeProximity == ((IVolatilityAverageParameters)obj).StrikeProximity
				 && UseMidPrice == ((IVolatilityAverageParameters)obj).UseMidPrice;
				  
		}
	}
}
