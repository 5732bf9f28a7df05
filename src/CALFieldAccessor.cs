/*
 * Reads typed market fields from a dictionary keyed by CALField. Each property unboxes the stored
 * value as the type it expects for that field, and falls back to an empty string, zero, a default
 * date or an "unknown"-style enum when the key is absent. Missing keys are logged through getf,
 * except for the 52-week high and low, which read the dictionary directly. Static members supply
 * the field lists to request, an option variant without four descriptive fields, and mappings
 * between the category numbers and InstrumentType.
 */
using AnalyzerInterface;
using System;
using System.Collections.Generic;
using TradeStation.MarketData.Interop;
using TradeStation.MarketData.Interop.CAL;

namespace MarketDataEngine
{
    public class CALFieldAccessor
    {
        /// <summary>
        /// Members after STOCKOPTIONROOT jump to 254 and 255. Type converts the raw uint category
        /// to this enum by number, so each member's value is what gets matched.
        /// </summary>
        public enum CALInstrumentCategory
        {
            FUTURE = 0,
            FUTUREOPTION,
            STOCK,
            STOCKOPTION,
            INDEX,
            CURROPTION,
            MUTUALFUND,
            MONEYMKTFUND,
            INDEXOPTION,
            CASH,
            BOND,
            SPREAD,
            FOREX,
            CPCSYMBOL,
            COMPOSITE,
            FUTUREROOT,
            FUTUREOPTIONROOT,
            STOCKOPTIONROOT,
            UNKNOWN = 254,
            ALL = 255
        }

        #region Instance Fileds

        /// <summary>
        /// Only the reference is stored, so reads always reflect the dictionary's current contents.
        /// </summary>
        IDictionary<CALField, Object> _dic;

        #endregion

        #region Destructors/Constructors

        public CALFieldAccessor(IDictionary<CALField, Object> dic)
        {
            this._dic = dic;
        }

        /// <summary>
        /// CALFields returns this same array instance, so changing an element through it changes
        /// the list for every caller.
        /// </summary>
        static CALField[] calFields =
        {
            CALField.Symbol, CALField.UnderlyingSymbol, CALField.Root, CALField.ExchangeListed, CALField.CountryCode,
            CALField.Category, CALField.MinMove, CALField.BaseCode, CALField.SessionStateFlags, CALField.OptionSubsettype,
            CALField.OptionType, CALField.Expiry, CALField.Strike, CALField.OptionStyle, CALField.Divisor,
            CALField.OptionUnderlying, CALField.QuoteDescription, CALField.Beta, CALField.LocalTimeOffset,
            CALField.ExchangeTimeOffset, CALField.MinutesDelayed, CALField.Ask, CALField.Bid, CALField.AskSize,
            CALField.BidSize, CALField.Last, CALField.High, CALField.Low, CALField.ClosePrice, CALField.PreviousClose,
            CALField.High52Wk, CALField.Low52Wk, CALField.Volume, CALField.PrevVolume, CALField.PutVolume,
            CALField.CallVolume, CALField.Open, CALField.OpenInterest
        };

        public static CALField[] CALFields
        {
            get
            {
                return calFields;
            }
        }

        /// <summary>
        /// Built on the first read of CALFieldsOptions and cached afterwards.
        /// </summary>
        static CALField[] optionFields;
        public static CALField[] CALFieldsOptions
        {
            get
            {
                if (optionFields == null)
                {
                    optionFields = GetOptionFields();
                }
                return optionFields;
            }
        }

        #endregion

        #region Instance Metods

        /// <summary>
        /// One instance field serves as the out target for every getter; each getter reads it
        /// straight after getf fills it.
        /// </summary>
        object o;
        public string Symbol
        {
            get
            {
                if (getf(CALField.Symbol, out o))
                    return (string)o;
                return "";
            }
        }
        public string UnderlyingSymbol
        {
            get
            {
                if (getf(CALField.UnderlyingSymbol, out o))
                    return (string)o;
                return "";
            }
        }
        public string Root
        {
            get
            {
                if (getf(CALField.Root, out o))
                    return (string)o;
                return "";
            }
        }
        public string ExchangeListed
        {
            get
            {
                if (getf(CALField.ExchangeListed, out o))
                    return (string)o;
                return "";
            }
        }
        public string CountryCode
        {
            get
            {
                if (getf(CALField.CountryCode, out o))
                    return (string)o;
                return "";
            }
        }
        public InstrumentType Type
        {
            get
            {
                // The category is stored as a uint, so it must be unboxed as uint before the enum
                // cast. Categories with no mapping, such as BOND, give Unknown.
                if (getf(CALField.Category, out o))
                    return FromCALCategory((CALInstrumentCategory)(uint)o);
                return InstrumentType.Unknown;
            }
        }
        public double MinMove
        {
            get
            {
                if (getf(CALField.MinMove, out o))
                    return Convert.ToDouble(o);
                return 0;
            }
        }
        public short BaseCode
        {
            get
            {
                // Unboxed as uint and then narrowed to short.
                if (getf(CALField.BaseCode, out o))
                    return (short)(uint)o;
                return 0;
            }
        }
        public AmPmSettled AmPmSettle
        {
            get
            {
                if (getf(CALField.SessionStateFlags, out o))
                {
                    // If bit 0x100 of the flags is clear, the result is AM; if it is set, PM. For
                    // example, 0x100 gives PM. A missing field also gives AM.
                    if ((((uint)o) & 0x100) == 0)
                        return AmPmSettled.SSF_SETTLED_AMPM_AM;
                    else
                        return AmPmSettled.SSF_SETTLED_AMPM_PM;
                }
                else
                    return AmPmSettled.SSF_SETTLED_AMPM_AM;
            }
        }
        public bool IsMiniOption
        {
            get
            {
                // The && skips reading o when the field is missing.
                return getf(CALField.SessionStateFlags, out o) && (((uint)o & 0x400) != 0);
            }
        }
        public ExpiryType ExpirType
        {
            get
            {
                // The stored int is cast to ExpiryType by number, with no range check.
                if (getf(CALField.OptionSubsettype, out o))
                    return (ExpiryType)(int)o;
                return ExpiryType.NotAnOption;
            }
        }
        public OptionType OptType
        {
            get
            {
                if (getf(CALField.OptionType, out o))
                    return convertOType((int)o);
                return OptionType.NonOption;
            }
        }
        public DateTime Expiration
        {
            get
            {
                if (getf(CALField.Expiry, out o))
                    return (DateTime)o;
                return default(DateTime);
            }
        }
        public double Strike
        {
            get
            {
                // Prices are stored as boxed decimals and returned as doubles.
                if (getf(CALField.Strike, out o))
                    return decimal.ToDouble((decimal)o);
                return 0;
            }
        }
        public ExpirationStyle ExpirStyle
        {
            get
            {
                if (getf(CALField.OptionStyle, out o))
                    return (ExpirationStyle)(int)o;
                return ExpirationStyle.NotDefined;
            }
        }
        public int ContractSize
        {

            get
            {
                // decimal.ToInt32 drops any fraction toward zero and throws OverflowException
                // beyond the int range. For example, 100m gives 100.
                if (getf(CALField.Divisor, out o))
                    return decimal.ToInt32((decimal)o);
                return 0;
            }
        }
        public string Deliverable
        {
            get
            {
                if (getf(CALField.OptionUnderlying, out o))
                    return (string)o;
                return "";
            }
        }
        public string DescriptionEx
        {
            get
            {
                if (getf(CALField.QuoteDescription, out o))
                    return (string)o;
                return "";
            }
        }
        public double Beta
        {
            get
            {
                if (getf(CALField.Beta, out o))
                    return Convert.ToDouble(o);
                return 0;
            }
        }
        public int LocalTimeOffset
        {
            get
            {
                if (getf(CALField.LocalTimeOffset, out o))
                    return (int)o;
                return 0;
            }
        }
        public int ExchangeTimeOffset
        {
            get
            {
                if (getf(CALField.ExchangeTimeOffset, out o))
                    return (int)o;
                return 0;
            }
        }
        public double Ask
        {
            get
            {
                if (getf(CALField.Ask, out o))
                    return decimal.ToDouble((decimal)o);
                return 0;
            }
        }
        public double Bid
        {
            get
            {
                if (getf(CALField.Bid, out o))
                    return decimal.ToDouble((decimal)o);
                return 0;
            }
        }
        public int AskSize
        {
            get
            {
                // Sizes and volumes are stored as uint and cast to int.
                if (getf(CALField.AskSize, out o))
                    return (int)(uint)o;
                return 0;
            }
        }
        public int BidSize
        {
            get
            {
                if (getf(CALField.BidSize, out o))
                    return (int)(uint)o;
                return 0;
            }
        }
        public double Last
        {
            get
            {
                if (getf(CALField.Last, out o))
                    return decimal.ToDouble((decimal)o);
                return 0;
            }
        }
        public double High
        {
            get
            {
                if (getf(CALField.High, out o))
                    return decimal.ToDouble((decimal)o);
                return 0;
            }
        }
        public double Low
        {
            get
            {
                if (getf(CALField.Low, out o))
                    return decimal.ToDouble((decimal)o);
                return 0;
            }
        }
        public double Close
        {
            get
            {
                if (getf(CALField.ClosePrice, out o))
                    return decimal.ToDouble((decimal)o);
                return 0;
            }
        }
        public double PrevClose
        {
            get
            {
                if (getf(CALField.PreviousClose, out o))
                    return decimal.ToDouble((decimal)o);
                return 0;
            }
        }
        public double High52Wk
        {
            get
            {
                // This reads the dictionary directly, so a missing 52-week value returns 0 without
                // being logged.
                o = null;
                if (_dic.TryGetValue(CALField.High52Wk, out o))
                    return decimal.ToDouble((decimal)o);
                return 0;
            }
        }
        public double Low52Wk
        {
            get
            {
                o = null;
                if (_dic.TryGetValue(CALField.Low52Wk, out o))
                    return decimal.ToDouble((decimal)o);
                return 0;
            }
        }
        public int Volume
        {
            get
            {
                if (getf(CALField.Volume, out o))
                    return (int)(uint)o;
                return 0;
            }
        }
        public double PrevVolume
        {
            get
            {
                // The uint is widened to double here, unlike Volume, which returns int.
                if (getf(CALField.PrevVolume, out o))
                    return (uint)o;
                return 0;
            }
        }
        public int PutVol
        {
            get
            {
                if (getf(CALField.PutVolume, out o))
                    return (int)(uint)o;
                return 0;
            }
        }
        public int CallVol
        {
            get
            {
                if (getf(CALField.CallVolume, out o))
                    return (int)(uint)o;
                return 0;
            }
        }
        public double Open
        {
            get
            {
                if (getf(CALField.Open, out o))
                    return decimal.ToDouble((decimal)o);
                return 0;
            }
        }
        public int OpIntst
        {
            get
            {
                // This unboxes as int, while Volume unboxes uint. Unboxing to a type other than
                // the stored one throws InvalidCastException.
                if (getf(CALField.OpenInterest, out o))
                    return (int)o;
                return 0;
            }
        }
        public double NetChg
        {
            get
            {
                // Example: Last 105 and PrevClose 100 give 5. Each missing field counts as 0 and
                // is logged.
                return Last - PrevClose;
            }
        }
        public double NetChgPct
        {
            get
            {
                // Returns a fraction, not a percentage: 105 against 100 gives 0.05. When PrevClose
                // is 0, which includes a missing field, double division gives infinity or NaN
                // instead of throwing.
                return (Last - PrevClose) / PrevClose;
            }
        }
        public int MinutesDelayed
        {
            get
            {
                if (getf(CALField.MinutesDelayed, out o))
                    return (int)o;
                return 0;
            }
        }
        /// <summary>
        /// Checks for a field without logging, unlike the property getters.
        /// </summary>
        public bool IsFieldPresent(CALField f)
        {
            object value;
            return _dic.TryGetValue(f, out value);
        }

        bool getf(CALField f, out object o)
        {
            // On a miss, o is left null and the missing field name is written to the error log
            // under Engine's logger.
            if (_dic.TryGetValue(f, out o))
                return true;

            LogHelper.For(typeof(Engine)).ErrorFormat("Requested CAL Fileld [{0}] is missing.", f.ToString());
            return false;
        }

        #endregion

        #region Static Methods

        private static CALField[] GetOptionFields()
        {
            // Copies calFields so the shared array stays whole. List.Remove deletes the first
            // match and ignores absent fields.
            System.Collections.Generic.List<CALField> list = new System.Collections.Generic.List<CALField>(calFields);

            list.Remove(CALField.QuoteDescription);
            list.Remove(CALField.LocalTimeOffset);
            list.Remove(CALField.ExchangeTimeOffset);
            list.Remove(CALField.Beta);

            return list.ToArray();
        }

        /// <summary>
        /// Maps seven categories; all others, such as BOND or SPREAD, become Unknown.
        /// </summary>
        public static InstrumentType FromCALCategory(CALInstrumentCategory c)
        {
            switch (c)
            {
                case CALInstrumentCategory.FUTURE:
                    return InstrumentType.Future;
                case CALInstrumentCategory.FUTUREOPTION:
                    return InstrumentType.FutureOption;
                case CALInstrumentCategory.STOCK:
                    return InstrumentType.EquityOrIndex;
                case CALInstrumentCategory.STOCKOPTION:
                    return InstrumentType.EquityOption;
                case CALInstrumentCategory.INDEX:
                    return InstrumentType.Index;
                case CALInstrumentCategory.CURROPTION:
                    return InstrumentType.CurrencyOption;
                case CALInstrumentCategory.INDEXOPTION:
                    return InstrumentType.IndexOption;
                default:
                    return InstrumentType.Unknown;
            }
        }
        /// <summary>
        /// The reverse of FromCALCategory, so the seven mapped kinds round-trip; for example, STOCK
        /// gives EquityOrIndex, which gives STOCK again. Any other type becomes UNKNOWN.
        /// </summary>
        public static CALInstrumentCategory ToCALCategory(InstrumentType it)
        {
            switch (it)
            {
                case InstrumentType.Future:
                    return CALInstrumentCategory.FUTURE;
                case InstrumentType.FutureOption:
                    return CALInstrumentCategory.FUTUREOPTION;
                case InstrumentType.EquityOrIndex:
                    return CALInstrumentCategory.STOCK;
                case InstrumentType.EquityOption:
                    return CALInstrumentCategory.STOCKOPTION;
                case InstrumentType.Index:
                    return CALInstrumentCategory.INDEX;
                case InstrumentType.CurrencyOption:
                    return CALInstrumentCategory.CURROPTION;
                case InstrumentType.IndexOption:
                    return CALInstrumentCategory.INDEXOPTION;
                default:
                    return CALInstrumentCategory.UNKNOWN;
            }
        }

        /// <summary>
        /// 2 means Call and 1 means Put; any other number gives NonOption.
        /// </summary>
        private static OptionType convertOType(int CALOtype)
        {
            switch (CALOtype)
            {
                case 2:
                    return OptionType.Call;
                case 1:
                    return OptionType.Put;
                default:
                    return OptionType.NonOption;
            }
        }

        #endregion

    }
}
