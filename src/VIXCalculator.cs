/*
 * Computes a volatility index for an underlier from the first two expiration groups of its
 * options, and stores it with a status on the underlier's instrument row. Tick drives it on a
 * 60-call cycle: Calculate runs on the first call of each cycle, and on every call while a
 * recalculation is pending. A changed interest rate, Reset or a failed calculation sets that
 * pending flag. Calculate skips futures and internal future roots. calculate pairs put and call
 * quotes by strike for each group and passes them, with years to each expiration, to
 * Vix.VolatilityIndex_VSE.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using AnalyzerInterface;
using OCIndicators;
using OptionsCache;
using OptionsComplex2010;
using OptionsType=AnalyzerInterface.OptionType;
using CalcStatus = AnalyzerInterface.CalcStatus;

namespace MarketDataEngine
{
  public class VIXCalculator
  {
		private const int NumGroups = 2;
    private int _cycleCount;
    /// <summary>
    /// Starts true so the first Tick calculates. A successful calculation or a future symbol clears
    /// it.
    /// </summary>
    private bool _needImmediateRecalc = true;
		
		private double interestRate;

  	public double InterestRate
  	{
			get { return interestRate; }
  		set
  		{
  			// Only a real change forces a recalculation; assigning the same rate does nothing.
  			if (interestRate != value)
  			{
  				_needImmediateRecalc = true;
  				interestRate = value;
  			}
  		}
  	}

  	private IInstrumentsDataSet dataSet;

  	public VIXCalculator(IInstrumentsDataSet dataSet)
    {
			this.dataSet = dataSet;
    }
    
    public void Reset()
    {
      _cycleCount = 0;
      _needImmediateRecalc = true;
    }

    /// <summary>
    /// Because _cycleCount wraps at 60, a calculation runs on calls 0, 60, 120 and so on, and on
    /// any call in between while a recalculation is pending. Exceptions are logged only on the
    /// cycle-start call, so a symbol that keeps failing logs once per cycle.
    /// </summary>
    public void Tick(String underlier)
    {
      if (_needImmediateRecalc || _cycleCount == 0)
      {
        try
        {
					Calculate(underlier);
        }
        catch (Exception e)
        {
          if (_cycleCount == 0)
            LogHelper.For(this).Error("Exception", e);
        }
      }
      ++_cycleCount;
      if (_cycleCount == 60)
        _cycleCount = 0;
    }

		private IEnumerable<IEnumerable<IInstrument>> GetOptionsForCalculation(string underlier)
		{
			var underlierDataRow = dataSet.Instruments.BySymbol(underlier);
			if (underlierDataRow == null)
				return null;

			DateTime calcTime = (DateTime)underlierDataRow.CalculationTime.Value;

			DateTime maxExpiration = calcTime.AddDays(7);

			IEnumerable<IEnumerable<IInstrument>> groups = Queries.QueryOptionsInExpirationsGroups(dataSet.Instruments, underlier, new VIXCalculationOptionFilter(maxExpiration));

			// Fewer than two groups returns null, which callers turn into an empty symbol list or
			// an Unaviailable value. Groups past the first two are dropped.
			if (groups.Count() < NumGroups)
				return null;

			return groups.Take(NumGroups);
		}

		public List<string> GetOptionSymbolsForCalculation(string underlier)
		{
			List<String> result = new List<string>();
			var groups = GetOptionsForCalculation(underlier);

			if (groups == null)
				return result;

			result = groups.SelectMany(grp => grp.Select(i => i.Symbol.Value)).ToList();
			return result;
		}

		public void Calculate(String symbol)
		{
			List<IInstrument> rows = new List<IInstrument>();

			if (InstrumentHelper.IsInternalFutureRoot(symbol))
			{
				_needImmediateRecalc = false;
				return;
			}

			var row = dataSet.Instruments.BySymbol(symbol);
			if (row == null)
				return;

			if (InstrumentHelper.IsFuture(row))
			{
				_needImmediateRecalc = false;
				return;
			}

			rows.Add(row);

			if (rows.Count() == 0)
				return;

			// Cleared before the loop so that only a failed calculate sets it again and keeps
			// retries running on every Tick.
			_needImmediateRecalc = false;
			foreach (IInstrument dr in rows)
				if (!calculate(dr))
					_needImmediateRecalc = true;
		}

		private bool calculate(IInstrument ur)
		{
			// A zero last price stores an unavailable result and returns false, which requests a
			// retry.
			if( ur.Last.Value == 0)
			{
				ur.VIXVolatility.Value = new DataWithStatus<double, CalcStatus>(0, CalcStatus.Unaviailable);
				return false;
			}

			var calcTime = (DateTime)ur.CalculationTime.Value;

			var groups = GetOptionsForCalculation(ur.Symbol.Value);
			if (groups == null)
			{
				ur.VIXVolatility.Value = new DataWithStatus<double, CalcStatus>(0, CalcStatus.Unaviailable);
				return false;
			}

			List<OptionsChainStruct>[] dataByGroups = new List<OptionsChainStruct>[NumGroups];

			for (int i = 0; i < dataByGroups.Length; i++)
			{
				dataByGroups[i] = new List<OptionsChainStruct>();
				IEnumerable<IInstrument> dataRows = groups.ElementAt(i);

				OptionsChainStruct tmp = default(OptionsChainStruct);

				foreach (IInstrument dr in dataRows)
				{
					// A single option with an empty bid or ask makes the whole result unavailable.
					if (dr.Bid.Empty || dr.Ask.Empty)
					{
						ur.VIXVolatility.Value = new DataWithStatus<double, CalcStatus>(0, CalcStatus.Unaviailable);
						return false;
					}

					// A put starts a fresh strike row, and a call fills in the call quotes and
					// adds the row. Rows are added only on calls, so a put with no call after it
					// never reaches the calculation.
					if (dr.OptType.Value == OptionsType.Put)
					{
						tmp = default(OptionsChainStruct);
						tmp.Strike = (double)dr.Strike.Value;
						tmp.PutBid = (double)dr.Bid.Value;
						tmp.PutAsk = (double)dr.Ask.Value;
					}
					else if (dr.OptType.Value == OptionsType.Call)
					{
						tmp.Strike = (double)dr.Strike.Value;
						tmp.CallBid = (double)dr.Bid.Value;
						tmp.CallAsk = (double)dr.Ask.Value;
						dataByGroups[i].Add(tmp);
					}
				}
			}

			// Years to expiration are taken from the first option of each group as a difference in
			// OLE days divided by 365. For example, an expiration 14 days after calcTime gives
			// 14/365 ≈ 0.0384.
			double time1 = ((DateTime)groups.ElementAt(0).ElementAt(0).Expiration.Value).ToOADate() - calcTime.ToOADate();
			time1 /= 365;
			double time2 = ((DateTime)groups.ElementAt(1).ElementAt(0).Expiration.Value).ToOADate() - calcTime.ToOADate();
			time2 /= 365;

			bool lowUrPriceFlag = false;
			double res = 0;

			try
			{
				res = Vix.VolatilityIndex_VSE(dataByGroups[0].ToArray(), time1, dataByGroups[1].ToArray(), time2, InterestRate, ref lowUrPriceFlag);
			}
			catch
			{
				ur.VIXVolatility.Value = new DataWithStatus<double, CalcStatus>(0, CalcStatus.Unaviailable);
				return false;
			}

			CalcStatus status = CalcStatus.Good;
			// A NaN or infinite result is still stored, but it is marked Unaviailable. True is
			// returned, so no immediate retry follows.
			if (Double.IsNaN(res) || Double.IsInfinity(res))
				status = CalcStatus.Unaviailable;

			ur.VIXVolatility.Value = new DataWithStatus<double, CalcStatus>(res, status); 
			
			return true;
		}
	}
}
