/*
 * Holds one instrument's fields, each in its own ISynchronized holder. The constructor creates a
 * holder for every ISynchronized<T> property declared on IInstrument and keeps it in a dictionary
 * under the property's name. Each typed property fetches its holder by its own member name, and
 * the string indexer reaches the same holders by name, so a value set through a property is the
 * one a column reads through the indexer. NamedField and Names supply the name strings for those
 * reads. Holders are created once and never replaced, so references handed out stay valid for the
 * instrument's life.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using AnalyzerInterface;

namespace OptionsCache
{
    /// <summary>
    /// Field values live only in the holders; two Instrument objects share no holders.
    /// </summary>
    public class Instrument : IInstrument
    {
        /// <summary>
        /// Carries a single name whose FieldName is a key for the instrument's string indexer.
        /// </summary>
        public class NamedField : INamedField
        {
            public NamedField(string fieldName)
            {
                FieldName = fieldName;
            }

            public string FieldName { get; }
        }

        /// <summary>The field names the columns read through the instrument's indexer.</summary>
        public static class Names
        {
            /// <summary>
            /// Each name must equal an Instrument property name for the indexer to find its holder;
            /// a name with no such property makes the indexer return null.
            /// </summary>
            public static readonly NamedField Last = new NamedField("Last");
            public static readonly NamedField Bid = new NamedField("Bid");
            public static readonly NamedField Ask = new NamedField("Ask");
            public static readonly NamedField Mid = new NamedField("Mid");
            public static readonly NamedField BidSize = new NamedField("BidSize");
            public static readonly NamedField AskSize = new NamedField("AskSize");
            public static readonly NamedField High = new NamedField("High");
            public static readonly NamedField Low = new NamedField("Low");
            public static readonly NamedField Open = new NamedField("Open");
            public static readonly NamedField Close = new NamedField("Close");
            public static readonly NamedField PrevClose = new NamedField("PrevClose");
            public static readonly NamedField Volume = new NamedField("Volume");
            public static readonly NamedField PrevVolume = new NamedField("PrevVolume");
            public static readonly NamedField NetChg = new NamedField("NetChg");
            public static readonly NamedField NetChgPct = new NamedField("NetChgPct");
            public static readonly NamedField High52Wk = new NamedField("High52Wk");
            public static readonly NamedField Low52Wk = new NamedField("Low52Wk");
            public static readonly NamedField OpIntst = new NamedField("OpIntst");
            public static readonly NamedField PutVol = new NamedField("PutVol");
            public static readonly NamedField CallVol = new NamedField("CallVol");
            public static readonly NamedField PutCallVolRatio = new NamedField("PutCallVolRatio");
            public static readonly NamedField Beta = new NamedField("Beta");
            public static readonly NamedField Delta = new NamedField("Delta");
            public static readonly NamedField Gamma = new NamedField("Gamma");
            public static readonly NamedField Theta = new NamedField("Theta");
            public static readonly NamedField Vega = new NamedField("Vega");
            public static readonly NamedField Rho = new NamedField("Rho");
            public static readonly NamedField TV = new NamedField("TV");
            public static readonly NamedField TV_IV = new NamedField("TV_IV");
            public static readonly NamedField Intrinsic = new NamedField("Intrinsic");
            public static readonly NamedField Extrinsic = new NamedField("Extrinsic");
            public static readonly NamedField ProbabilityITM = new NamedField("ProbabilityITM");
            public static readonly NamedField ProbabilityBE = new NamedField("ProbabilityBE");
            public static readonly NamedField ProbabilityOfTouch = new NamedField("ProbabilityOfTouch");
            public static readonly NamedField PercentToDouble = new NamedField("PercentToDouble");
            public static readonly NamedField ApproximatedIV = new NamedField("ApproximatedIV");
            public static readonly NamedField HstVolatility = new NamedField("HstVolatility");
            public static readonly NamedField VIXVolatility = new NamedField("VIXVolatility");
            public static readonly NamedField MaxReward = new NamedField("MaxReward");
            public static readonly NamedField MaxRisk = new NamedField("MaxRisk");
        }

        /// <summary>
        /// One holder per ISynchronized&lt;T&gt; property, keyed by property name; filled only in
        /// the constructor and only read afterwards.
        /// </summary>
        private readonly Dictionary<string, ISynchronized> _fields = new Dictionary<string, ISynchronized>();

        /// <summary>An instrument with every field of IInstrument empty, each readable by its name.</summary>
        public Instrument(IInstrumentsCache cache)
        {
            // The cache is only stored here; the instrument doesn't add itself to it.
            Cache = cache;
            // GetProperties on an interface type lists only the properties that interface declares
            // itself, so properties inherited from a base interface get no holder.
            foreach (var p in typeof(IInstrument).GetProperties())
            {
                var t = p.PropertyType;
                // Only ISynchronized<T> properties get a holder, a Synchronized<T> of the same T,
                // so the cast in F<T> matches; properties of other types get none.
                if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(ISynchronized<>))
                    _fields[p.Name] = (ISynchronized)Activator.CreateInstance(typeof(Synchronized<>).MakeGenericType(t.GetGenericArguments()));
            }
        }

        /// <summary>
        /// CallerMemberName supplies the calling property's name, so each property returns the
        /// holder made for it; a name absent from the interface throws KeyNotFoundException, and a
        /// T other than the declared type throws InvalidCastException.
        /// </summary>
        private ISynchronized<T> F<T>([CallerMemberName] string name = null) => (ISynchronized<T>)_fields[name];

        public IInstrumentsCache Cache { get; }

        public ISynchronized this[string fieldName]
        {
            get
            {
                ISynchronized f;
                // A null or unknown name returns null rather than throwing.
                return fieldName != null && _fields.TryGetValue(fieldName, out f) ? f : null;
            }
        }

        /// <summary>
        /// Static details of the contract; each getter returns the same holder on every call, so a
        /// consumer can keep the reference.
        /// </summary>
        public ISynchronized<string> Symbol => F<string>();
        public ISynchronized<string> UnderlyingSymbol => F<string>();
        public ISynchronized<string> Root => F<string>();
        public ISynchronized<InstrumentType> Type => F<InstrumentType>();
        public ISynchronized<string> Description => F<string>();
        public ISynchronized<double> MinMove => F<double>();
        public ISynchronized<short> BaseCode => F<short>();
        /// <summary>
        /// Exchange and local offsets are int holders; DateTimeHelper treats exchange offsets as
        /// minutes from UTC.
        /// </summary>
        public ISynchronized<int> ExchangeTimeOffset => F<int>();
        public ISynchronized<int> LocalTimeOffset => F<int>();
        public ISynchronized<DateTime> Session1Open => F<DateTime>();
        public ISynchronized<DateTime> Session1Close => F<DateTime>();
        public ISynchronized<int> MinutesDelayed => F<int>();
        public ISynchronized<double> Beta => F<double>();
        public ISynchronized<DateTime> Expiration => F<DateTime>();
        public ISynchronized<AmPmSettled> AmPmSettle => F<AmPmSettled>();
        public ISynchronized<int> ContractSize => F<int>();
        public ISynchronized<DateTime> EndTradingTime => F<DateTime>();
        public ISynchronized<OptionType> OptType => F<OptionType>();
        public ISynchronized<double> Strike => F<double>();
        public ISynchronized<ExpiryType> ExpirType => F<ExpiryType>();
        public ISynchronized<ExpirationStyle> ExpirStyle => F<ExpirationStyle>();
        public ISynchronized<string> Deliverable => F<string>();
        public ISynchronized<bool> MiniOption => F<bool>();
        public ISynchronized<DateTime> LoadTime => F<DateTime>();
        public ISynchronized<DateTime> CalculationTime => F<DateTime>();

        /// <summary>
        /// Market quote fields, read and written through the same named holders that the columns
        /// use.
        /// </summary>
        public ISynchronized<double> Ask => F<double>();
        public ISynchronized<double> Bid => F<double>();
        public ISynchronized<int> AskSize => F<int>();
        public ISynchronized<int> BidSize => F<int>();
        public ISynchronized<double> Last => F<double>();
        public ISynchronized<double> High => F<double>();
        public ISynchronized<double> Low => F<double>();
        public ISynchronized<double> Open => F<double>();
        public ISynchronized<double> Close => F<double>();
        public ISynchronized<double> PrevClose => F<double>();
        public ISynchronized<int> Volume => F<int>();
        /// <summary>
        /// PrevVolume is a double holder while Volume is an int one, so typed reads of the two need
        /// different T.
        /// </summary>
        public ISynchronized<double> PrevVolume => F<double>();
        public ISynchronized<double> NetChg => F<double>();
        public ISynchronized<double> NetChgPct => F<double>();
        public ISynchronized<double> High52Wk => F<double>();
        public ISynchronized<double> Low52Wk => F<double>();
        public ISynchronized<int> OpIntst => F<int>();
        public ISynchronized<int> PutVol => F<int>();
        public ISynchronized<int> CallVol => F<int>();

        /// <summary>
        /// Implied volatility values carry an IVStatus beside the number in one holder, so value
        /// and status are stored together.
        /// </summary>
        public ISynchronized<DataWithStatus<double, IVStatus>> IVOnMid => F<DataWithStatus<double, IVStatus>>();
        public ISynchronized<DataWithStatus<double, IVStatus>> Volatility => F<DataWithStatus<double, IVStatus>>();
        /// <summary>
        /// Greeks and derived option values; this class only holds what is set and computes none of
        /// them.
        /// </summary>
        public ISynchronized<double> Delta => F<double>();
        public ISynchronized<double> Gamma => F<double>();
        public ISynchronized<double> Theta => F<double>();
        public ISynchronized<double> Vega => F<double>();
        public ISynchronized<double> Rho => F<double>();
        public ISynchronized<double> TV => F<double>();
        public ISynchronized<double> TV_IV => F<double>();
        public ISynchronized<double> Intrinsic => F<double>();
        public ISynchronized<double> Extrinsic => F<double>();
        public ISynchronized<double> ProbabilityITM => F<double>();
        public ISynchronized<double> ProbabilityBE => F<double>();
        public ISynchronized<double> ProbabilityITM_IV => F<double>();
        public ISynchronized<double> ProbabilityBE_IV => F<double>();
        public ISynchronized<double> ProbabilityOfTouch => F<double>();
        public ISynchronized<double> PercentToDouble => F<double>();
        public ISynchronized<double> ApproximatedIV => F<double>();
        /// <summary>
        /// Historical and VIX volatility carry a CalcStatus beside the number.
        /// </summary>
        public ISynchronized<DataWithStatus<double, CalcStatus>> HstVolatility => F<DataWithStatus<double, CalcStatus>>();
        public ISynchronized<DataWithStatus<double, CalcStatus>> VIXVolatility => F<DataWithStatus<double, CalcStatus>>();
    }
}
