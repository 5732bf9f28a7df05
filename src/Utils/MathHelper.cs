using System;
using System.Collections.Generic;
using System.Linq;
using AnalyzerInterface;
using OptionsCache;

namespace MarketDataEngine.Utils
{
	public class MathHelper
	{
		public static int GCD(int[] arr)
		{
			// Works on absolute values. An empty array gives 0, and zero entries drop out, so
			// {4,-6,0} gives 2. Math.Abs throws OverflowException on int.MinValue.
			if (arr.Length == 0)
				return 0;
			int absValue = Math.Abs(arr[0]);
			for (int i = 1; i < arr.Length; i++)
				absValue = MathHelper.GCD(absValue, Math.Abs(arr[i]));
			return absValue;
		}


		public static int GCD(int Value1, int Value2)
		{
			int a, b, rem, gcd = 1;

			try
			{
				// The GCD with zero is the other value's absolute value. Both zero gives 0.
				if (Value1 == 0 || Value2 == 0)
					return Math.Abs(Value1) + Math.Abs(Value2);
				// These 2 lines of code allow you to enter negative numbers for Value1 and 
				// Value2 (when negative numbers are used divison does not work properly)
				a = Math.Abs(Value1);
				b = Math.Abs(Value2);

				if (a == b)
					return a;
				if (a > b && a % b == 0)
					return b;
				if (b > a && b % a == 0)
					return a;

				// Euclid's algorithm. 12 and 18 pass through remainders 12 and 6 and end with 6.
				while (b != 0)
				{
					gcd = b;
					b = a % b;
					a = gcd;
				}
				return gcd;
			}
			catch
			{
				throw;
			}

		}

		public static int LCM(int Value1, int Value2)
		{
			try
			{
				int work1 = Math.Abs(Value1);
				int work2 = Math.Abs(Value2);

				// Dividing before multiplying keeps the product small. 4 and 6 give 2 * 6 = 12.
				// The checked product throws on int overflow, and two zeros throw
				// DivideByZeroException.
				work1 = work1 / GCD(work1, work2);
				return checked(work1 * work2);
			}
			catch
			{
				throw;
			}
		}

		/// <summary>
		/// Returns the contract size of the first FUTURE_CALL or FUTURE_PUT leg, or 1 otherwise.
		/// </summary>
		public static int SpreadCntrSz(ISpread s)
		{
			// return contract size by instrument type for contract size ratio
			int[] cStar = (from l in s.Legs
						   where l.DataRow.Type.Value == InstrumentType.FUTURE_CALL || l.DataRow.Type.Value == InstrumentType.FUTURE_PUT
						   select l.DataRow.ContractSize.Value).ToArray<int>();
			if (cStar.Length > 0)
				return cStar[0]; 
			else
				return 1;
		}


		public static int SpreadRatiosGCD(ISpread s)
		{

			int cStar = SpreadCntrSz(s);


			var irGroups = from l in s.Legs
						   where l.Ratio != 0
						   group l by l.DataRow;


			List<int> sumRatios = new List<int>();

			int r;
			foreach (var grp in irGroups)
			{

				r = grp.Sum(l => l.Ratio);
				// Here PUT and CALL legs are the ones converted into contract units. A ratio that
				// is not a whole multiple, or that becomes 0, gives 1.
				if (grp.Key.Type.Value == InstrumentType.PUT || grp.Key.Type.Value == InstrumentType.CALL)
				{

					// verify that the total ratio is divisible by the contract size of option leg and that the result is never 0
					if (r%cStar != 0)
						return 1; // ratio contract size condition failed

					r = r/cStar; 
					
					if (r == 0)
						return 1;
				}

				sumRatios.Add(r);
			}

			return MathHelper.GCD(sumRatios.ToArray());			
		}

		public static bool CanChangeType(Type conversionType, object value)
		{
			if (conversionType == null)
			{
				return false;
			}

			if (value == null)
			{
				return false;
			}

			IConvertible convertible =
				value as IConvertible;

			if (convertible == null)
			{
				return false;
			}
			try
			{

				// The converted value is discarded. Only whether the conversion succeeds matters.
				Convert.ChangeType(value, conversionType);
				return true;
			}
			catch (Exception ex)
			{
				return false;
			}
		}

		// S_CurrentPrice - current price
		// HistVol - historical volatility
		// DaysOut - days out in future to compute expected stock price
		// Z - std deviations for expected range
		
		public static double CalcFuturePrice(double S_CurrentPrice, double Z_stdDevs, double HistVol, double DaysOut)
		{
			// Annual volatility scales with the square root of time. Price 100, volatility 0.2,
			// 91.25 days and Z 1 give 100 * e^0.1 ≈ 110.52.
			double HistVolDays = HistVol * Math.Sqrt(DaysOut / 365);
			return S_CurrentPrice * Math.Exp(Z_stdDevs * HistVolDays);
		}

	}
}
