using System;
using System.ComponentModel;
using MarketDataEngine.Utils;
using AnalyzerInterface;
using OptionsCache;
using OptionsComplex2010;

namespace MarketDataEngine
{
	[Flags]
	public enum CalculatorCategory
	{
		None = 0,
		UnderlyingControl = 0x1,
		SpreadMtxControl = 0x2,
		TheoPosControl = 0x4,
		RealPosControl = 0x8,
		SearchControl = 0x10,
	}



	public struct UnderlyingQueryResult
	{
		public string symbol;
		public string desc;
		public int cat;
	}





	public abstract class HandlerBase
	{
		public HandlerBase(string fieldName)
		{
			this.FieldName = fieldName;
		}
		public string FieldName { get; private set; }
		

		public string Caption { get; set; }
		public bool UseMidPoint { get; set; }
		public abstract CalculatorCategory Category { get; }
		public abstract NVP Process(ISpreadWithValues s);
	}

}
