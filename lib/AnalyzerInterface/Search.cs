/*
 * Declares the contracts of the strategy search. The caller hands in a builder that produces the
 * category tree and candidate spreads, plus a data model for the search form. Init gives the
 * search engine both, and SetSymbol gives it the symbol. The form raises RunSearch, and the
 * model's SearchStarted, SetResults and SetError receive the progress and outcome. Settings carry
 * the inputs and the ranking choice, and each result row is a spread or one of its legs.
 */
using System;
using System.Collections.Generic;

namespace AnalyzerInterface
{
    public delegate void RunSearchEventHandler(object sender);

    /// <summary>A market outlook category of the search tree (the caller's).</summary>
    public interface IMarketOutlookCategory
    {
    }

    /// <summary>An option strategy of the search tree (the caller's).</summary>
    public interface IOptionStrategy
    {
    }

    /// <summary>Builds the search tree and the candidate spreads (the caller hands it in).</summary>
    public interface IMarketOutlookCategoryBuilder
    {
        int CategoriesRootCount { get; }
        /// <summary>
        /// The tree comes back as plain objects, the form SetStrategies takes as a
        /// List&lt;object&gt;.
        /// </summary>
        IEnumerable<object> GetAllMarketOutlookCategories();
        IEnumerable<object> GetAllOptionStrategies();
        /// <summary>
        /// Candidates for one category or one strategy, limited by spread width, expiration
        /// interval, strikes below and above, and number of expirations.
        /// </summary>
        IEnumerable<ISpread> GetSpreads(IMarketOutlookCategory category, int spreadWidth, int expInterval, string symbol,
            int strikesBelow, int strikesAbove, int expirations);
        IEnumerable<ISpread> GetSpreads(IOptionStrategy strategy, int spreadWidth, int expInterval, string symbol,
            int strikesBelow, int strikesAbove, int expirations);
    }

    public interface ISearchSettings
    {
        /// <summary>
        /// A plain object, like the tree nodes it is chosen from.
        /// </summary>
        object Strategy { get; set; }
        IInstrument Asset { get; set; }
        double AssetPrice { get; set; }
        double StockVolatility { get; set; }
        /// <summary>
        /// Kept as text here, unlike the StockVolatilityTypeId used by the strategies.
        /// </summary>
        string StockVolatilityType { get; set; }
        PricingModelId PricingModel { get; set; }
        int StrikeProximity { get; set; }
        int ExpirationProximity { get; set; }
        int ExpInterval { get; set; }
        int SpreadWidth { get; set; }
        DateTime EndingDate { get; set; }
        double ProjectedAssetPrice { get; set; }
        double ProjectedStockVolatility { get; set; }
        /// <summary>
        /// The field the results are ranked by; NumResults is how many are wanted.
        /// </summary>
        RankingField RankBy { get; set; }
        int NumResults { get; set; }
        bool IncludeLongStrategies { get; set; }
        bool IncludeShortStrategies { get; set; }
        bool IncludePutStrategies { get; set; }
        bool IncludeCallStrategies { get; set; }
    }

    public interface ISearchGeneratedInfo
    {
        double StockPriceLow { get; }
        double StockPriceHigh { get; }
    }

    /// <summary>The search form's data (the caller hands it in).</summary>
    public interface ISearchControlDataModel
    {
        event RunSearchEventHandler RunSearch;
        ISearchSettings Settings { get; }
        ISearchGeneratedInfo GeneratedInfo { get; }
        void SetStrategies(List<object> tree, int rootCount);
        void Clear();
        void SearchStarted();
        void SetResults(List<ISearchDataRow> results, int allCount);
        void SetError(string message);
    }

    public interface ISearchDataRow
    {
        /// <summary>
        /// A spread row holds its legs in Legs, while a leg row points to its ISpreadLeg.
        /// </summary>
        bool IsSpread { get; }
        List<ISearchDataRow> Legs { get; }
        ISpread Spread { get; set; }
        ISpreadLeg SpreadLeg { get; set; }
        Side Side { get; set; }
        /// <summary>
        /// Numbers are nullable so that a row with no value shows null, as against 0.
        /// </summary>
        double? MktPrice { get; set; }
        /// <summary>
        /// Risk, reward and the greeks are NVP cells, each carrying its own text and colour.
        /// </summary>
        NVP MaxRisk { get; set; }
        NVP MaxReward { get; set; }
        NVP RewardRiskRatio { get; set; }
        double? ProbabilityOfProfit { get; set; }
        double? ProbWeightedAveProfit { get; set; }
        double? ExpectedProfit { get; set; }
        double? ExpectedResult { get; set; }
        double? ProbabilityOfLoss { get; set; }
        double? ProbWeightedAveLoss { get; set; }
        double? ExpectedLoss { get; set; }
        double? MathematicalAdvantage { get; set; }
        double? ProjectedProfit { get; set; }
        double? ProjectedPrice { get; set; }
        double? ProjectedPricePctReturn { get; set; }
        double? ProbOfProjectedPrice { get; set; }
        NVP Delta { get; set; }
        NVP Gamma { get; set; }
        NVP Rho { get; set; }
        NVP Theta { get; set; }
        NVP Vega { get; set; }
        NVP PosDelta { get; set; }
        NVP PosGamma { get; set; }
        NVP PosRho { get; set; }
        NVP PosTheta { get; set; }
        NVP PosVega { get; set; }
        int? Quantity { get; set; }
        string Strategy { get; set; }
        string Description { get; set; }
    }

    public interface ISearchEngine
    {
        IVolatilityStrategy VolatilityStrategy { get; set; }
        PricingModelId Model { get; set; }
        int ProximityOnStrikes { get; set; }
        int NumExpirations { get; set; }
        /// <summary>
        /// Hands the engine the form model and the builder the search works with.
        /// </summary>
        void Init(ISearchControlDataModel model, IMarketOutlookCategoryBuilder builder);
        void SetSymbol(string symbol);
    }
}
