/*
 * Extension methods on ISpread and its legs that classify legs by instrument type, reduce leg
 * ratios to a common unit, recognise the spread's shape and side, build text descriptions, and
 * price the spread. Most normalising methods group legs by their DataRow, sum the ratios per
 * instrument and take a GCD of those sums. Recognition asks each entry of the static spread table
 * in turn and uses the first one that accepts the spread. RecognizeSpread merges legs before
 * lookup, so the matchers see one leg per instrument. Pricing sums ratio × price over the legs,
 * scaled by contract size.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AnalyzerInterface;
using MarketDataEngine.Utils;

namespace MarketDataEngine
{
	public static class SpreadHelper
	{
		// Utilities on ISpread
		public static string ExpirationFormatNoYear = "dd MMM";

		/// <summary>
		/// Array.FindIndex returns the first match, so table order sets precedence. Custom sits
		/// last and is consulted only when every earlier entry rejects the spread.
		/// </summary>
		private static IStandardSpread[] sarrSupportedSpreads = new IStandardSpread[]
		{
			new StandardSpreads.Single(),
			new StandardSpreads.Equity(),
			new StandardSpreads.Straddle(),
			new StandardSpreads.Strangle(),
			new StandardSpreads.Vertical(),
			new StandardSpreads.RatiosBksprd1x2(),
			new StandardSpreads.RatiosBksprd1x3(),
			new StandardSpreads.RatiosBksprd2x3(),
			new StandardSpreads.RatioSprd1x2(),
			new StandardSpreads.RatioSprd1x3(),
			new StandardSpreads.RatioSprd2x3(),
			new StandardSpreads.Butterfly(),
			new StandardSpreads.IronButterfly(),
			new StandardSpreads.Condor(),
			new StandardSpreads.IronCondor(),
			new StandardSpreads.CoveredStock(),
			new StandardSpreads.Collar(),
			new StandardSpreads.Combo(),
			new StandardSpreads.Calendar(),
			new StandardSpreads.Diagonal(),
			new StandardSpreads.Custom()
		};

		/// <summary>
		/// Looks only at the first leg. Returns null when there are no legs, the row has no cache,
		/// or the underlying symbol is empty.
		/// </summary>
		public static IInstrument GetUnderlying(this ISpread s)
		{
			if (s.Legs.Count == 0)
				return null;
			string underlyingSymbol = s.Legs[0].DataRow.UnderlyingSymbol.Value;
			IInstrumentsCache cache = s.Legs[0].DataRow.Cache;
			if (cache == null)
				return null;
			return string.IsNullOrEmpty(underlyingSymbol) ? null : cache.BySymbol(underlyingSymbol);
		}

		/// <summary>
		/// Zero-ratio legs are dropped, the remaining ratios are summed per DataRow, and the GCD of
		/// the sums is taken. For example, legs +2 A, +1 A and -6 B give sums 3 and -6, and the GCD
		/// of those. Callers take Math.Abs of the result.
		/// </summary>
		public static int Qty(this ISpread s)
		{
			var groups = s.Legs.Where(l => l.Ratio != 0).GroupBy(l => l.DataRow);
			var ratios = new List<int>();
			foreach (var lg in groups)
				ratios.Add(lg.Sum(l => l.Ratio));
			return MathHelper.GCD(ratios.ToArray());
		}

		public static void AggregateCommonLegs(this ISpread s)
		{
			// ToArray materialises the groups before Clear. Without it, the lazy GroupBy would
			// read the emptied list and add nothing back. Groups keep first-appearance order, and
			// a row whose ratios net to zero (+1 and -1) is removed entirely.
			var groups = s.Legs.Where(l => l.Ratio != 0).GroupBy(l => l.DataRow).ToArray();
			s.Legs.Clear();
			foreach (var lg in groups)
			{
				int ratio = lg.Sum(l => l.Ratio);
				if (ratio == 0)
					continue;
				s.Legs.Add(new Spread.Leg(lg.Key, ratio));
			}
		}

		/// <summary>
		/// Divides each ratio by |Qty|, so ratios 2 and -4 become 1 and -2. Qty is taken over
		/// per-row sums, so a single leg divides evenly only once rows are aggregated; otherwise
		/// integer division truncates toward zero.
		/// </summary>
		public static void AdjustQuantityToUnit(this ISpread s)
		{
			int iAbsSpreadQty = Math.Abs(s.Qty());
			if (iAbsSpreadQty <= 1)
				return;
			s.Legs.ForEach(l => l.Ratio = l.Ratio/iAbsSpreadQty);
		}

		/// <summary>
		/// Uses the same scaling as AdjustQuantityToUnit, applied to the legs of the Spread built
		/// from s and returned.
		/// </summary>
		public static ISpread AsSingle(this ISpread s)
		{
			var result = new Spread(s);
			int iAbsSpreadQty = Math.Abs(s.Qty());
			if (iAbsSpreadQty <= 1)
				return result;
			result.Legs.ForEach(l => l.Ratio = l.Ratio / iAbsSpreadQty);
			return result;
		}

		/// <summary>
		/// Buy and BuyOpen both become Sell, and Sell and SellOpen both become Buy. Any other side,
		/// such as None, is left as it is.
		/// </summary>
		public static void Invert(this ISpread s)
		{
			s.Legs.ForEach(l => l.Ratio = -l.Ratio);
			if (s.Side == Side.Buy || s.Side == Side.BuyOpen)
				s.Side = Side.Sell;
			else if (s.Side == Side.Sell || s.Side == Side.SellOpen)
				s.Side = Side.Buy;
		}

		public static ISpread GetInvertedCopy(this ISpread s)
		{
			var copy = new Spread(s);
			copy.Invert();
			return copy;
		}

		public static ISpread Copy(this ISpread s)
		{
			return new Spread(s);
		}

		/// <summary>
		/// Takes the contract size of the first option or future leg and stops there. Returns 1
		/// when the spread has neither.
		/// </summary>
		public static int GetContractSize(this ISpread s)
		{
			int iCS = 1;
			foreach (var leg in s.Legs)
			{
				if (leg.DataRow.IsOption() || leg.DataRow.IsFuture())
				{
					iCS = leg.DataRow.ContractSize.Value;
					break;
				}
			}

			return iCS;
		}

		public static bool HasBidAskZero(this ISpread s)
		{
			return s.Legs.Exists(l => l.DataRow.IsBidAskZero());
		}

		public static bool IsIvOK(this ISpread s)
		{
			// Only option legs are checked, so a spread with no options counts as OK.
			return s.Legs.Where(l => l.DataRow.IsOption() && !l.DataRow.IsIvOK()).Count() == 0;
		}

		public static bool MultiExpirations(this ISpread s)
		{
			return s.Legs.Where(l => l.DataRow.IsOption())
				.Select(l => l.DataRow.Expiration.Value).Distinct().Count() > 1;
		}

		public static bool MultiOptionTypes(this ISpread s)
		{
			return s.Legs.Where(l => l.DataRow.IsOption())
				.Select(l => l.DataRow.OptType.Value).Distinct().Count() > 1;
		}

		public static bool HasPut(this ISpread s)
		{
			return s.Legs.Exists(l => l.DataRow.IsOption() && l.DataRow.OptType.Value == OptionType.Put);
		}

		public static bool HasCall(this ISpread s)
		{
			return s.Legs.Exists(l => l.DataRow.IsOption() && l.DataRow.OptType.Value == OptionType.Call);
		}

		public static bool MultiStrikes(this ISpread s)
		{
			return s.Legs.Where(l => l.DataRow.IsOption()).Select(l => l.DataRow.Strike.Value).Distinct().Count() > 1;
		}

		/// <summary>
		/// Each IsSingle* test requires exactly one leg, whatever its ratio.
		/// </summary>
		public static bool IsSingleOption(this ISpread s)
		{
			return s.Legs.Count == 1 && s.Legs[0].DataRow.IsOption();
		}

		public static bool IsSingleStock(this ISpread s)
		{
			return s.Legs.Count == 1 && s.Legs[0].DataRow.IsStockOrIndex();
		}

		public static bool IsSingleFuture(this ISpread s)
		{
			return s.Legs.Count == 1 && s.Legs[0].DataRow.IsFuture();
		}

		public static bool HasNonStandardOptionLeg(this ISpread s)
		{
			// Tests every leg, not only option legs.
			return s.Legs.Where(l => !l.DataRow.IsStandardOption()).Count() > 0;
		}

		public static bool HasIndexLeg(this ISpread s)
		{
			return s.Legs.Exists(l => l.DataRow.Type.Value == InstrumentType.Index);
		}

		public static bool HasStockLeg(this ISpread s)
		{
			return s.Legs.Exists(l => l.DataRow.Type.Value == InstrumentType.Stock);
		}

		public static bool HasOptionLeg(this ISpread s)
		{
			return s.Legs.Exists(l => l.DataRow.Type.Value.IsOption());
		}

		public static bool HasFutureLeg(this ISpread s)
		{
			return s.Legs.Exists(l => l.DataRow.Type.Value == InstrumentType.Future);
		}

		public static bool HasFutureOptionLeg(this ISpread s)
		{
			return s.Legs.Exists(l => l.DataRow.Type.Value == InstrumentType.FutureOption);
		}

		public static IList<ISpreadLeg> LegsByStrikeAsc(this ISpread s)
		{
			// All legs are sorted first and non-options filtered out afterwards. OrderBy is
			// stable, so legs with equal strikes keep their original order.
			return s.Legs.OrderBy(l => l.DataRow.Strike.Value).Where(l => l.DataRow.IsOption()).ToList();
		}

		public static IList<ISpreadLeg> LegsByStrikeDsc(this ISpread s)
		{
			return s.Legs.OrderByDescending(l => l.DataRow.Strike.Value).Where(l => l.DataRow.IsOption()).ToList();
		}

		public static IList<ISpreadLeg> LegsByExpirationAsc(this ISpread s)
		{
			return s.Legs.OrderBy(l => l.DataRow.Expiration.Value).Where(l => l.DataRow.IsOption()).ToList();
		}

		public static IList<ISpreadLeg> LegsByExpirationDsc(this ISpread s)
		{
			return s.Legs.OrderByDescending(l => l.DataRow.Expiration.Value).Where(l => l.DataRow.IsOption()).ToList();
		}

		/// <summary>
		/// Returns DateTime.Now both when there are no legs and when there are no option legs.
		/// </summary>
		public static DateTime GetEarliestExpiration(this ISpread s)
		{
			if (s.Legs.Count == 0)
				return DateTime.Now;
			IEnumerable<IInstrument> opts = s.Legs.Select(l => l.DataRow).Where(inst => inst.IsOption());
			if (opts.Count() == 0)
				return DateTime.Now;
			return opts.Min(o => o.Expiration.Value);
		}

		public static DateTime GetEarliestEndTradingTime(this ISpread s)
		{
			if (s.Legs.Count == 0)
				return DateTime.Now;
			IEnumerable<IInstrument> opts = s.Legs.Select(l => l.DataRow).Where(inst => inst.IsOption());
			if (opts.Count() == 0)
				return DateTime.Now;
			return opts.Min(o => o.EndTradingTime.Value);
		}

		/// <summary>
		/// Returns 0 when there are no option legs; otherwise returns the smallest DaysLeft among
		/// the options.
		/// </summary>
		public static double DaysLeft(this ISpread s)
		{
			if (s.Legs.Count == 0)
				return 0;
			IEnumerable<IInstrument> opts = s.Legs.Select(l => l.DataRow).Where(inst => inst.IsOption());
			if (opts.Count() == 0)
				return 0;
			return opts.Min(o => o.DaysLeft());
		}

		/// <summary>
		/// Produces "&lt;Name&gt; &lt;qty&gt; @ &lt;expirations&gt;, &lt;strikes&gt; &lt;type&gt;".
		/// For example, a spread named by its standard entry with Qty 1 and two same-type options
		/// at strikes 100 and 105 with one expiration gives "&lt;Name&gt; 1 @ &lt;exp&gt;, 100/105
		/// &lt;type&gt;s".
		/// </summary>
		public static string GetDescription(this ISpread s)
		{
			if (s.Legs.Count == 0)
				return "";
			IList<ISpreadLeg> opts = s.Legs.Where(l => l.DataRow.IsOption()).ToList();
			List<ISpreadLeg> sharesOrETF = s.Legs.Where(l => l.DataRow.IsStockOrIndex()).ToList();
			IList<ISpreadLeg> futures = s.Legs.Where(l => l.DataRow.IsFuture()).ToList();
			bool bMultiExpiration = opts.Select(l => l.DataRow.Expiration.Value).Distinct().Count() > 1;
			int iUniqStrikes = opts.Select(l => l.DataRow.Strike.Value).Distinct().Count();
			bool bMultiTypes = opts.Select(l => l.DataRow.OptType.Value).Distinct().Count() > 1;
			bool bSingleSingle = opts.Count == 1 && s.Legs.Count == 1;
			int iOptsCount = opts.Count;
			bool bOnlyEquity = sharesOrETF.Count > 0 && opts.Count == 0;
			bool bOnlyFuture = futures.Count > 0 && opts.Count == 0;
			string sName = s.Name;
			// Stock or index legs with no options take this branch first, even when futures are
			// also present.
			if (bOnlyEquity)
				return string.Format("{0} - {1}", StandardSpreads.Equity.Name, s.Qty());
			if (bOnlyFuture)
				return string.Format("{0} - {1}", StandardSpreads.Future.Name, s.Qty());
			// Reached when there are no options and no stock, index or future legs.
			if (opts.Count() == 0)
				return "";
			string qtyStr = "";
			// Custom spreads show each option leg's raw ratio, such as "1,-2,1"; all other names
			// show the GCD quantity.
			if (sName == StandardSpreads.Custom.Name)
			{
				var rats = opts.Select(l => l.Ratio).ToArray();
				qtyStr = string.Join(",", rats);
			}
			else
			{
				qtyStr = s.Qty().ToString();
			}
			string monthStr = "";
			// The type word appears only when all options share one type. The plural "s" is added
			// unless the spread is a lone option leg. Mixed types leave the word empty.
			if (!bMultiTypes)
			{
				monthStr = opts[0].DataRow.OptType.Value.GetDescription();
				if (!bSingleSingle)
					monthStr += "s";
			}
			string expirationsStr = "";
			if (bMultiExpiration)
			{
				if (sName == StandardSpreads.Custom.Name)
				{
					expirationsStr = "Multiple";
				}
				else
				{
					// One date per option leg in leg order, so two legs sharing a date repeat it.
					string[] exps = opts.Select(l => l.DataRow.Expiration.Value.ToString(ExpirationFormatNoYear)).ToArray();
					expirationsStr = string.Join("/", exps);
				}
			}
			else
			{
				expirationsStr = opts[0].DataRow.Expiration.Value.ToString(ExpirationFormatNoYear);
			}
			string strikesStr = "";
			// One strike per option leg, duplicates included, using default double formatting.
			double[] strikes = opts.Select(l => l.DataRow.Strike.Value).ToArray();
			strikesStr = string.Join("/", strikes);

			return string.Format("{0} {1} @ {2}, {3} {4}", sName, qtyStr, expirationsStr, strikesStr, monthStr);
		}

		/// <summary>
		/// The sign of the ratio gives the side; a zero ratio gives None.
		/// </summary>
		public static Side GetSide(this ISpreadLeg leg)
		{
			if (leg.Ratio < 0)
				return Side.Sell;
			if (leg.Ratio > 0)
				return Side.Buy;
			return Side.None;
		}

		public static string GetDescription(this ISpreadLeg leg)
		{
			if (leg.DataRow.IsStockOrIndex())
				return String.Format("{0} {1}", leg.GetSide().GetDescription(), leg.DataRow.Symbol.Value);
			if (leg.DataRow.IsOption())
			{
				int iContractSize = leg.DataRow.ContractSize.Value;
				// A contract size of 100 leaves an empty slot, so the text then has two adjacent
				// spaces. Legs that are neither stock/index nor option yield "".
				string csStr = iContractSize != 100 ? String.Format("({0})", iContractSize) : "";
				return String.Format("{0} {1} {2} {3} {4} {5}",
					leg.DataRow.UnderlyingSymbol.Value, csStr,
					leg.DataRow.Expiration.Value.ToString(Constants.ExpirationFormat),
					leg.DataRow.Strike.Value,
					leg.GetSide().GetDescription(), leg.DataRow.OptType.Value.GetDescription());
			}
			return "";
		}

		/// <summary>
		/// Considers only option legs, unlike GetContractSize, which also accepts futures. Returns
		/// 1 when there are no options.
		/// </summary>
		public static int SpreadCntrSz(this ISpread s)
		{
			int[] arrCS = s.Legs.Where(l => l.DataRow.IsOption()).Select(l => l.DataRow.ContractSize.Value).ToArray();
			if (arrCS.Length > 0)
				return arrCS[0];
			return 1;
		}

		/// <summary>
		/// Underlying share counts are converted to contract equivalents before the GCD. For
		/// example, with contract size 100, +200 shares and -2 options give 2 and -2. 150 shares
		/// (not a multiple) or shares netting to 0 return 1.
		/// </summary>
		public static int SpreadRatiosGCD(this ISpread s)
		{
			int iCS = s.SpreadCntrSz();
			var groups = s.Legs.Where(l => l.Ratio != 0).GroupBy(l => l.DataRow);
			var ratios = new List<int>();
			foreach (var lg in groups)
			{
				int ratio = lg.Sum(l => l.Ratio);
				if (lg.Key.IsUnderlying())
				{
					if (ratio % iCS != 0)
						return 1;
					ratio /= iCS;
					if (ratio == 0)
						return 1;
				}
				ratios.Add(ratio);
			}
			return MathHelper.GCD(ratios.ToArray());
		}

		public static string GetSpreadName(this ISpread s)
		{
			// GetSpreadName, GetSpreadSide and GetStandardInterface each rescan the table
			// independently.
			int index = Array.FindIndex(sarrSupportedSpreads, iss => iss.IsValidSpread(s));
			if (index == -1)
				return "";
			return sarrSupportedSpreads[index].SpreadName;
		}

		public static Side GetSpreadSide(this ISpread s)
		{
			int index = Array.FindIndex(sarrSupportedSpreads, iss => iss.IsValidSpread(s));
			if (index == -1)
				return Side.None;
			return sarrSupportedSpreads[index].GetSpreadSide(s);
		}

		public static void RecognizeSpread(this ISpread s)
		{
			// Aggregation runs first and rewrites s.Legs, so name and side are computed on the
			// merged legs.
			s.AggregateCommonLegs();
			s.Name = s.GetSpreadName();
			s.Side = s.GetSpreadSide();
		}

		public static IStandardSpread GetStandardInterface(this ISpread s)
		{
			int index = Array.FindIndex(sarrSupportedSpreads, iss => iss.IsValidSpread(s));
			if (index == -1)
				return null;
			return sarrSupportedSpreads[index];
		}

		/// <summary>
		/// Long and zero-ratio legs use the bid, and short legs use the ask. Any leg with an empty
		/// or errored quote yields null. Legs that are neither option nor underlying add nothing
		/// but still need a quote.
		/// </summary>
		public static double? GetBid(this ISpread s)
		{
			double dResult = 0;
			int iCS = 1;
			foreach (var leg in s.Legs)
			{
				double dLegPrice = 0;
				ISynchronized<double> bidask = null;
				if (leg.Ratio < 0)
					bidask = leg.DataRow.Ask;
				else if (leg.Ratio >= 0)
					bidask = leg.DataRow.Bid;
				if (bidask.Empty || bidask.Error != null)
					return null;
				dLegPrice = bidask.Value;
				if (leg.DataRow.IsOption())
				{
					iCS = leg.DataRow.ContractSize.Value;
					// Option value is ratio × price × contract size.
					dResult += leg.Ratio*dLegPrice*iCS;
				}
				else if (leg.DataRow.IsUnderlying())
				{
					dResult += leg.Ratio*dLegPrice;
				}
			}
			// Divides by the contract size of the last option leg seen, or 1 if there is none. For
			// example, +1 option at 2.00 (size 100) and -100 shares at 50 give (200 − 5000)/100 =
			// −48.
			dResult = dResult/iCS;
			return dResult;
		}

		public static double? GetMid(this ISpread s)
		{
			double dResult = 0;
			int iCS = 1;
			foreach (var leg in s.Legs)
			{
				double dLegPrice = 0;
				// Both bid and ask must be present and error-free on every leg.
				if (leg.DataRow.Ask.Empty || leg.DataRow.Bid.Empty || leg.DataRow.Ask.Error != null ||
				    leg.DataRow.Bid.Error != null)
					return null;
				dLegPrice = (leg.DataRow.Bid.Value + leg.DataRow.Ask.Value)/2;
				if (leg.DataRow.IsOption())
				{
					iCS = leg.DataRow.ContractSize.Value;
					dResult += leg.Ratio*dLegPrice*iCS;
				}
				else if (leg.DataRow.IsUnderlying())
				{
					dResult += leg.Ratio*dLegPrice;
				}
			}
			dResult = dResult/iCS;
			return dResult;
		}

		public static double? GetAsk(this ISpread s)
		{
			double dResult = 0;
			int iCS = 1;
			foreach (var leg in s.Legs)
			{
				double dLegPrice = 0;
				ISynchronized<double> bidask = null;
				// Mirror of GetBid: short legs use the bid, long and zero-ratio legs use the ask.
				if (leg.Ratio < 0)
					bidask = leg.DataRow.Bid;
				else if (leg.Ratio >= 0)
					bidask = leg.DataRow.Ask;
				if (bidask.Empty || bidask.Error != null)
					return null;
				dLegPrice = bidask.Value;
				if (leg.DataRow.IsOption())
				{
					iCS = leg.DataRow.ContractSize.Value;
					dResult += leg.Ratio * dLegPrice * iCS;
				}
				else if (leg.DataRow.IsUnderlying())
				{
					dResult += leg.Ratio * dLegPrice;
				}
			}
			dResult = dResult/iCS;
			return dResult;
		}

		/// <summary>
		/// Concatenates legs with no aggregation, so the same instrument can appear several times
		/// until AggregateCommonLegs runs.
		/// </summary>
		public static ISpread Merge(ISpread[] spreads)
		{
			Spread merged = new Spread();
			var allLegs = spreads.SelectMany(s => s.Legs);
			merged.Legs.AddRange(allLegs);
			return merged;
		}

		public static RealPositionSpread Merge(RealPositionSpread[] spreads)
		{
			RealPositionSpread merged = new RealPositionSpread();
			// Takes the account from the first input; an empty array gives a spread with no legs.
			if (spreads.Length > 0)
				merged.Account = spreads[0].Account;
			var allLegs = spreads.SelectMany(s => s.Legs);
			merged.Legs.AddRange(allLegs);
			return merged;
		}

		/// <summary>
		/// Long legs are valued at the bid and short legs at the ask. Every leg, underlying
		/// included, is scaled by its own ContractSize. Quote values are read directly, with none
		/// of the Empty or Error checks GetBid makes.
		/// </summary>
		public static double GetClosingCost(this RealPositionSpread s, bool bUseMid = false)
		{
			double dResult = 0;
			foreach (var leg in s.Legs)
			{
				double dP = 0;
				if (!bUseMid)
				{
					// A zero ratio leaves dP at 0, so that leg adds nothing.
					if (leg.Ratio > 0)
						dP = leg.DataRow.Bid.Value;
					else if (leg.Ratio < 0)
						dP = leg.DataRow.Ask.Value;
				}
				else
				{
					dP = (leg.DataRow.Bid.Value + leg.DataRow.Ask.Value)/2;
				}
				dP = dP*leg.Ratio;
				dP *= leg.DataRow.ContractSize.Value;
				dResult += dP;
			}
			return dResult;
		}

		/// <summary>
		/// Mirror of GetClosingCost: long legs at the ask and short legs at the bid. A positive
		/// total means a net debit.
		/// </summary>
		public static double GetCostOfOpening(this ISpread s, bool bUseMid = false)
		{
			double dResult = 0;
			foreach (var leg in s.Legs)
			{
				double dP = 0;
				if (!bUseMid)
				{
					if (leg.Ratio < 0)
						dP = leg.DataRow.Bid.Value;
					else if (leg.Ratio > 0)
						dP = leg.DataRow.Ask.Value;
				}
				else
				{
					dP = (leg.DataRow.Bid.Value + leg.DataRow.Ask.Value) / 2;
				}
				dP = dP * leg.Ratio;
				dP *= leg.DataRow.ContractSize.Value;
				dResult += dP;
			}
			return dResult;
		}

		/// <summary>
		/// Sums PrevClose × ratio × contract size for each leg.
		/// </summary>
		public static double GetCostAtPrevClose(this ISpread s)
		{
			double dResult = 0;
			foreach (var leg in s.Legs)
			{
				double dP = 0;
				dP = leg.DataRow.PrevClose.Value;
				dP *= leg.Ratio;
				dP *= leg.DataRow.ContractSize.Value;
				dResult += dP;
			}
			return dResult;
		}

		/// <summary>
		/// Same as GetCostAtPrevClose, using each leg's Open value.
		/// </summary>
		public static double GetCostAtOpen(this ISpread s)
		{
			double dResult = 0;
			foreach (var leg in s.Legs)
			{
				double dP = 0;
				dP = leg.DataRow.Open.Value;
				dP *= leg.Ratio;
				dP *= leg.DataRow.ContractSize.Value;
				dResult += dP;
			}
			return dResult;
		}

		/// <summary>
		/// Position spreads are priced at the bid and other spreads at the ask, unless mid is
		/// requested. double.MinValue stands for an unavailable price.
		/// </summary>
		public static double GetMarketPrice(this ISpread s, bool bUseMid = false)
		{
			double? marketPrice;
			if (bUseMid)
				marketPrice = s.GetMid();
			else if (s is RealPositionSpread)
				marketPrice = s.GetBid();
			else marketPrice = s.GetAsk();
			if (!marketPrice.HasValue)
				return double.MinValue;
			return marketPrice.Value;
		}

		/// <summary>
		/// Returns the nullable bid or mid directly, without the MinValue substitution
		/// GetMarketPrice makes.
		/// </summary>
		public static double? GetClosingPrice(this RealPositionSpread s, bool bUseMid = false)
		{
			if (bUseMid)
				return s.GetMid();
			return s.GetBid();
		}

		/// <summary>
		/// Returns the ask, or the mid when bUseMid is set, as a nullable value.
		/// </summary>
		public static double? GetOpeningPrice(this ISpread s, bool bUseMid = false)
		{
			if (bUseMid)
				return s.GetMid();
			return s.GetAsk();
		}
	}
}
