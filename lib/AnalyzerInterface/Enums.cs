/*
 * Holds the enums shared by the engine and its callers, plus one extension that turns a value into
 * display text. Many members are aliases, several names on one number, so equality, switch and
 * casts treat them as the same value. Enum.ToString on such a value may return any of its names,
 * so display text comes from [Description] through GetDescription. Values are stored and compared
 * as numbers, so renumbering a member changes the meaning of every name that shares it.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace AnalyzerInterface
{
    // Where the engine spells one value several ways, each spelling is an alias of the same number.

    public enum InstrumentType
    {
        [Description("Unknown")] Unknown = 0,
        [Description("Stock")] Stock = 1, STK = 1, IT_STOCK = 1, EquityOrIndex = 1,
        [Description("Index")] Index = 2, IDX = 2, IT_INDEX = 2,
        [Description("Future")] Future = 3, FUT = 3, IT_FUTURE = 3,
        /// <summary>
        /// CALL and PUT both equal 4, so the instrument type alone can't tell a call from a put;
        /// OptType does that.
        /// </summary>
        [Description("Equity Option")] EquityOption = 4, Option = 4, CALL = 4, PUT = 4,
        [Description("Index Option")] IndexOption = 5,
        [Description("Future Option")] FutureOption = 6, OptionFuture = 6, FUTURE_CALL = 6, FUTURE_PUT = 6,
        [Description("Currency Option")] CurrencyOption = 7,
        [Description("Future Options Root")] FUTOPT = 8,
        [Description("ETF")] ETF = 9,
        [Description("Stock Future")] StockFuture = 10,
    }

    public enum OptionType
    {
        NonOption = 0,
        [Description("Call")] Call = 1, C = 1, OT_CALL = 1,
        [Description("Put")] Put = 2, P = 2, OT_PUT = 2,
        All = 3,
    }

    public enum Side
    {
        /// <summary>
        /// Every name on a row is the same value: a Debit is a Buy and a Credit is a Sell.
        /// </summary>
        [Description("")] None = 0, Undefined = 0, Unknown = 0,
        [Description("Buy")] Buy = 1, Long = 1, Cover = 1, Debit = 1, Strong_Buy = 1,
        [Description("Sell")] Sell = 2, Short = 2, Credit = 2, Strong_Sell = 2,
        [Description("Buy to Open")] BuyOpen = 3,
        [Description("Sell to Open")] SellOpen = 4,
        /// <summary>
        /// Call and Put here are sides of their own, 5 and 6, unrelated to OptionType.
        /// </summary>
        Call = 5,
        Put = 6,
    }

    /// <summary>
    /// Empty is 1 because it follows Ok = 0, and each later status counts on from there.
    /// </summary>
    public enum IVStatus
    {
        OK = 0, Ok = 0,
        Empty,
        NoMarket,
        Paridty_Long,
        Paridty_Short,
        Overflow,
        Underflow_Long,
        Underflow_Short,
        LowSpeacialCase,
    }

    public enum CalcStatus
    {
        Ok = 0, Good = 0, Accurate = 0,
        WarmingUp = 1, Estimated = 1,
        NoData = 2, NotAvailable = 2, Unaviailable = 2,
    }

    /// <summary>
    /// Being [Flags], 3 would mean American and European together, and NotDefined is the empty set.
    /// </summary>
    [Flags]
    public enum ExpirationStyle
    {
        NotDefined = 0,
        American = 1, ES_AMER = 1,
        European = 2, ES_EUR = 2,
    }

    public enum ExpiryType
    {
        NotAnOption = 0,
        Regular = 1, ET_AM = 1,
        Weekly = 2, ET_WM = 2,
        Daily = 3, ET_PM = 3,
    }

    public enum AmPmSettled
    {
        Am = 0, SSF_SETTLED_AMPM_AM = 0,
        Pm = 1, SSF_SETTLED_AMPM_PM = 1,
    }

    public enum PricingModelId
    {
        [Description("Binomial")] Binominal_Tree = 0, Binominal = 0,
        [Description("Black-Scholes")] Crank_Nicolson_PDE = 1, BlackScholes = 1,
    }

    public enum EngineConnectionStatus
    {
        Disconnected = 0,
        Connected = 1, Online = 1,
        Reconnecting = 2,
    }

    /// <summary>
    /// This enum and StockVolatilityTypeId number their members in opposite order (Implied is 0
    /// here, Historical is 0 there), so casting one to the other swaps the meaning.
    /// </summary>
    public enum OptionVolatilityTypeId
    {
        [Description("Implied")] Implied,
        [Description("Historical")] Historical,
    }

    public enum StockVolatilityTypeId
    {
        [Description("Historical")] Historical,
        [Description("Implied")] Implied,
    }

    public enum VolatilityType
    {
        Default,
        Market,
        HSTVolatility,
        NetChange,
    }

    public enum SpreadPriceDisplayFormat
    {
        Standard,
        AsTraded,
        AsQuote,
    }

    public enum SpreadType
    {
        Underlying,
    }

    public enum CalculationCode
    {
        NotCalculatedYet,
        CalculatedSuccessfully,
        Unsettled,
        NoHistory,
        Failed,
        Timeout,
    }

    public enum ChartResolution
    {
        Daily,
        Intraday,
    }

    public enum RankingField
    {
        ProbabilityOfProfit,
        ExpectedResult,
        ProbabilityOfLoss,
        MaxLoss,
        MaxProfit,
        Ratio,
        OptionPrice,
        ProjOptionPrice,
        ProjectedPriceGain,
        Delta,
        Gamma,
        Rho,
        Theta,
        Vega,
    }

    public static class Enums
    {
        /// <summary>The [Description] of the value under any of its names, else its name.</summary>
        public static string GetDescription(this Enum value)
        {
            // Scans the type's public static fields, which are its members under every alias,
            // keeps those equal to the value and takes the first with [Description]. Side.Debit
            // matches Buy, Long, Cover, Debit and Strong_Buy; only Buy has a description, so the
            // result is "Buy". No value in these enums has two described names, so field order
            // doesn't matter. A value with no description, such as Side.Call, falls back to
            // ToString.
            var named = value.GetType().GetFields(BindingFlags.Public | BindingFlags.Static)
                .Where(f => f.GetValue(null).Equals(value))
                .Select(f => f.GetCustomAttribute<DescriptionAttribute>())
                .FirstOrDefault(a => a != null);
            return named != null ? named.Description : value.ToString();
        }
    }
}
