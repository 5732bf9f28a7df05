namespace MarketDataEngine.Properties {
    using System;
    
    
    /// <summary>
    ///   Klasa wi_zana do wyszukiwania zlokalizowanych ci_gów znaków itd.
    /// </summary>
    // Ta klasa zosta_a wygenerowana automatycznie przez klas_ StronglyTypedResourceBuilder
    // za pomoc_ narz_dzia takiego jak ResGen lub Visual Studio.
    // Aby doda_ lub usun__ element, nale_y edytowa__ plik .ResX i nast_pnie ponownie uruchomi__ narz_dzie ResGen
    // z opcj_ /str lub ponownie utworzy__ projekt programu VS.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        /// <summary>
        ///   Zwraca buforowane wyst_pienie klasy ResourceManager wykorzystywane przez t_ klas_.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("MarketDataEngine.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Przes_ania w_asno___ CurrentUICulture bie__cego w_tku dla wszystkich
        ///   przypadków wyszukiwania zasobów za pomoc_ tej silnie typizowanej klasy zasobów.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Ask.
        /// </summary>
        internal static string Ask {
            get {
                return ResourceManager.GetString("Ask", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Ask Size.
        /// </summary>
        internal static string AskSize {
            get {
                return ResourceManager.GetString("AskSize", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Back Spread 1 x 2.
        /// </summary>
        internal static string BackSpread1x2 {
            get {
                return ResourceManager.GetString("BackSpread1x2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Back Spread 1 x 3.
        /// </summary>
        internal static string BackSpread1x3 {
            get {
                return ResourceManager.GetString("BackSpread1x3", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Back Spread 2 x 3.
        /// </summary>
        internal static string BackSpread2x3 {
            get {
                return ResourceManager.GetString("BackSpread2x3", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Bid.
        /// </summary>
        internal static string Bid {
            get {
                return ResourceManager.GetString("Bid", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Bid Size.
        /// </summary>
        internal static string BidSize {
            get {
                return ResourceManager.GetString("BidSize", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Butterfly.
        /// </summary>
        internal static string Butterfly {
            get {
                return ResourceManager.GetString("Butterfly", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Calendar.
        /// </summary>
        internal static string Calendar {
            get {
                return ResourceManager.GetString("Calendar", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Call Vol.
        /// </summary>
        internal static string CallVol {
            get {
                return ResourceManager.GetString("CallVol", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Detected FIX/RTD protocol changes in Platform. Problem channel canceled..
        /// </summary>
        internal static string cancelDetect {
            get {
                return ResourceManager.GetString("cancelDetect", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Bid.
        /// </summary>
        internal static string Caption_Bid {
            get {
                return ResourceManager.GetString("Caption_Bid", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Close.
        /// </summary>
        internal static string Close {
            get {
                return ResourceManager.GetString("Close", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Collar.
        /// </summary>
        internal static string Collar {
            get {
                return ResourceManager.GetString("Collar", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Combo.
        /// </summary>
        internal static string Combo {
            get {
                return ResourceManager.GetString("Combo", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Condor.
        /// </summary>
        internal static string Condor {
            get {
                return ResourceManager.GetString("Condor", resourceCulture);
            }
        }
        
        internal static string Copyright {
            get {
                return ResourceManager.GetString("Copyright", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Covered Married Stock.
        /// </summary>
        internal static string CoveredMarriedStock {
            get {
                return ResourceManager.GetString("CoveredMarriedStock", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Custom.
        /// </summary>
        internal static string Custom {
            get {
                return ResourceManager.GetString("Custom", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Decimals.
        /// </summary>
        internal static string Decimals {
            get {
                return ResourceManager.GetString("Decimals", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Delta.
        /// </summary>
        internal static string Delta {
            get {
                return ResourceManager.GetString("Delta", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Diagonal.
        /// </summary>
        internal static string Diagonal {
            get {
                return ResourceManager.GetString("Diagonal", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Disconnected.
        /// </summary>
        internal static string Disconnected {
            get {
                return ResourceManager.GetString("Disconnected", resourceCulture);
            }
        }
        
        internal static string Engineexception {
            get {
                return ResourceManager.GetString("Engineexception", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Engine exception.
        /// </summary>
        internal static string EnginException {
            get {
                return ResourceManager.GetString("EnginException", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Equity.
        /// </summary>
        internal static string Equity {
            get {
                return ResourceManager.GetString("Equity", resourceCulture);
            }
        }
        
        internal static string Except1 {
            get {
                return ResourceManager.GetString("Except1", resourceCulture);
            }
        }
        
        internal static string Except2 {
            get {
                return ResourceManager.GetString("Except2", resourceCulture);
            }
        }
        
        internal static string Except3 {
            get {
                return ResourceManager.GetString("Except3", resourceCulture);
            }
        }
        
        internal static string Except4 {
            get {
                return ResourceManager.GetString("Except4", resourceCulture);
            }
        }
        
        internal static string Except5 {
            get {
                return ResourceManager.GetString("Except5", resourceCulture);
            }
        }
        
        internal static string Except6 {
            get {
                return ResourceManager.GetString("Except6", resourceCulture);
            }
        }
        
        internal static string Except7 {
            get {
                return ResourceManager.GetString("Except7", resourceCulture);
            }
        }
        
        internal static string Except8 {
            get {
                return ResourceManager.GetString("Except8", resourceCulture);
            }
        }
        
        internal static string Except9 {
            get {
                return ResourceManager.GetString("Except9", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to In/Out.
        /// </summary>
        internal static string Extrinsic {
            get {
                return ResourceManager.GetString("Extrinsic", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0}.
        /// </summary>
        internal static string Format {
            get {
                return ResourceManager.GetString("Format", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Gamma.
        /// </summary>
        internal static string Gamma {
            get {
                return ResourceManager.GetString("Gamma", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to High.
        /// </summary>
        internal static string High {
            get {
                return ResourceManager.GetString("High", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Hist Vol.
        /// </summary>
        internal static string HistVolatility {
            get {
                return ResourceManager.GetString("HistVolatility", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Imp Volatility.
        /// </summary>
        internal static string ImpVolatility {
            get {
                return ResourceManager.GetString("ImpVolatility", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to In/Out.
        /// </summary>
        internal static string Intrinsic {
            get {
                return ResourceManager.GetString("Intrinsic", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Iron Butterfly.
        /// </summary>
        internal static string IronButterfly {
            get {
                return ResourceManager.GetString("IronButterfly", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Iron Condor.
        /// </summary>
        internal static string IronCondor {
            get {
                return ResourceManager.GetString("IronCondor", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to ITM.
        /// </summary>
        internal static string ITM {
            get {
                return ResourceManager.GetString("ITM", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Last.
        /// </summary>
        internal static string Last {
            get {
                return ResourceManager.GetString("Last", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Loading history failed..
        /// </summary>
        internal static string LoadingHistoryFailed {
            get {
                return ResourceManager.GetString("LoadingHistoryFailed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Low.
        /// </summary>
        internal static string Low {
            get {
                return ResourceManager.GetString("Low", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Max Reward.
        /// </summary>
        internal static string MaxReward {
            get {
                return ResourceManager.GetString("MaxReward", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Max Risk.
        /// </summary>
        internal static string MaxRisk {
            get {
                return ResourceManager.GetString("MaxRisk", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Microsoft.
        /// </summary>
        internal static string Microsoft {
            get {
                return ResourceManager.GetString("Microsoft", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Mid.
        /// </summary>
        internal static string Mid {
            get {
                return ResourceManager.GetString("Mid", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to n/a.
        /// </summary>
        internal static string NA {
            get {
                return ResourceManager.GetString("NA", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Net Chg.
        /// </summary>
        internal static string Net_Chg {
            get {
                return ResourceManager.GetString("Net_Chg", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Net Chg.
        /// </summary>
        internal static string NetChg {
            get {
                return ResourceManager.GetString("NetChg", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Non-standard.
        /// </summary>
        internal static string NonStandard {
            get {
                return ResourceManager.GetString("NonStandard", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Number of decimals of option values.
        /// </summary>
        internal static string NumberofdecimalsDesc {
            get {
                return ResourceManager.GetString("NumberofdecimalsDesc", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Open.
        /// </summary>
        internal static string Open {
            get {
                return ResourceManager.GetString("Open", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Open Int.
        /// </summary>
        internal static string OpenInt {
            get {
                return ResourceManager.GetString("OpenInt", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Percent to double.
        /// </summary>
        internal static string PercentToDouble {
            get {
                return ResourceManager.GetString("PercentToDouble", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to PrevClose.
        /// </summary>
        internal static string PrevClose {
            get {
                return ResourceManager.GetString("PrevClose", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Prev Volume.
        /// </summary>
        internal static string PrevVolume {
            get {
                return ResourceManager.GetString("PrevVolume", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Price format.
        /// </summary>
        internal static string PriceFormatPropertyDesc {
            get {
                return ResourceManager.GetString("PriceFormatPropertyDesc", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Price Format.
        /// </summary>
        internal static string PriceFormatPropertyDispName {
            get {
                return ResourceManager.GetString("PriceFormatPropertyDispName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 1 - Gam/Del.
        /// </summary>
        internal static string ProbabilityBE {
            get {
                return ResourceManager.GetString("ProbabilityBE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to ITM Prob*100.
        /// </summary>
        internal static string ProbabilityITM {
            get {
                return ResourceManager.GetString("ProbabilityITM", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Put/Call Vol Ratio.
        /// </summary>
        internal static string PutCallVolRatio {
            get {
                return ResourceManager.GetString("PutCallVolRatio", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Put Vol.
        /// </summary>
        internal static string PutVol {
            get {
                return ResourceManager.GetString("PutVol", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Ratio Back.
        /// </summary>
        internal static string Ratio_Back {
            get {
                return ResourceManager.GetString("Ratio_Back", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Ratio Spread 1 x 2.
        /// </summary>
        internal static string RatioSpread1x2 {
            get {
                return ResourceManager.GetString("RatioSpread1x2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Ratio Spread 1 x 3.
        /// </summary>
        internal static string RatioSpread1x3 {
            get {
                return ResourceManager.GetString("RatioSpread1x3", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Ratio Spread 2 x 3.
        /// </summary>
        internal static string RatioSpread2x3 {
            get {
                return ResourceManager.GetString("RatioSpread2x3", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to PrevClose.
        /// </summary>
        internal static string revClose {
            get {
                return ResourceManager.GetString("revClose", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Reward to Risk.
        /// </summary>
        internal static string RewardToRisk {
            get {
                return ResourceManager.GetString("RewardToRisk", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Rho.
        /// </summary>
        internal static string Rho {
            get {
                return ResourceManager.GetString("Rho", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Single.
        /// </summary>
        internal static string Single {
            get {
                return ResourceManager.GetString("Single", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Single spread&apos;s price.
        /// </summary>
        internal static string SingleSpreadPriceDesc {
            get {
                return ResourceManager.GetString("SingleSpreadPriceDesc", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Single Spread Price.
        /// </summary>
        internal static string SingleSpreadPriceDispName {
            get {
                return ResourceManager.GetString("SingleSpreadPriceDispName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Single spread&apos;s value.
        /// </summary>
        internal static string SingleSpreadValueDesc {
            get {
                return ResourceManager.GetString("SingleSpreadValueDesc", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Single Spread Value.
        /// </summary>
        internal static string SingleSpreadValueDispName {
            get {
                return ResourceManager.GetString("SingleSpreadValueDispName", resourceCulture);
            }
        }
        
        internal static string str1 {
            get {
                return ResourceManager.GetString("str1", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Straddle.
        /// </summary>
        internal static string Straddle {
            get {
                return ResourceManager.GetString("Straddle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Strangle.
        /// </summary>
        internal static string Strangle {
            get {
                return ResourceManager.GetString("Strangle", resourceCulture);
            }
        }
        
        internal static string String1 {
            get {
                return ResourceManager.GetString("String1", resourceCulture);
            }
        }
        
        internal static string String2 {
            get {
                return ResourceManager.GetString("String2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to TheoValue.
        /// </summary>
        internal static string TheoValue {
            get {
                return ResourceManager.GetString("TheoValue", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Theta.
        /// </summary>
        internal static string Theta {
            get {
                return ResourceManager.GetString("Theta", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Use Midpoint As Price.
        /// </summary>
        internal static string UseMidAsPriceDesc {
            get {
                return ResourceManager.GetString("UseMidAsPriceDesc", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Use Midpoint As Price.
        /// </summary>
        internal static string UseMidpointAsPriceRowCaption {
            get {
                return ResourceManager.GetString("UseMidpointAsPriceRowCaption", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Vega.
        /// </summary>
        internal static string Vega {
            get {
                return ResourceManager.GetString("Vega", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Vertical.
        /// </summary>
        internal static string Vertical {
            get {
                return ResourceManager.GetString("Vertical", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to VIX Volatility.
        /// </summary>
        internal static string VIXVolatility {
            get {
                return ResourceManager.GetString("VIXVolatility", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select the type of implied volatility to be used for calculations..
        /// </summary>
        internal static string VolatilityTypeDesc {
            get {
                return ResourceManager.GetString("VolatilityTypeDesc", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Volume.
        /// </summary>
        internal static string Volume {
            get {
                return ResourceManager.GetString("Volume", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Wk High.
        /// </summary>
        internal static string WkHigh {
            get {
                return ResourceManager.GetString("WkHigh", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Wk Low.
        /// </summary>
        internal static string WkLow {
            get {
                return ResourceManager.GetString("WkLow", resourceCulture);
            }
        }
    }
}
