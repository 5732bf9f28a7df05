/*
 * Drives the engine's strategy search from start to finish with two test doubles. SearchModel
 * stands in for the search form: it holds the settings the engine reads, and it records the
 * strategy tree, results, count and error the engine hands back. VerticalsBuilder is the single
 * outlook category, and it builds its spreads from the cached options of the searched symbol. Init
 * has to run before Run, because Run raises RunSearch. The test polls for each run's outcome, and
 * SearchStarted resets that outcome to empty so a poll does not pick up the previous run's values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AnalyzerInterface;
using OptionsCache;
using Xunit;

namespace MarketDataEngine.Tests
{
    /// <summary>The search form's part, as the caller hands it to the engine.</summary>
    public class SearchModel : ISearchControlDataModel, ISearchSettings, ISearchGeneratedInfo
    {
        /// <summary>
        /// Run raises this with the model itself. Invoking an event with no subscriber throws
        /// NullReferenceException, so the search must be initialised with this model before Run is
        /// called.
        /// </summary>
        public event RunSearchEventHandler RunSearch;
        public List<ISearchDataRow> Results;
        /// <summary>
        /// -1 marks "no count yet"; SearchStarted puts it back to -1.
        /// </summary>
        public int AllCount = -1;
        public string Error;
        public List<object> Tree;

        public ISearchSettings Settings => this;
        public ISearchGeneratedInfo GeneratedInfo => this;
        /// <summary>
        /// Only the tree is kept and rootCount is dropped. The test checks that the tree holds just
        /// the builder.
        /// </summary>
        public void SetStrategies(List<object> tree, int rootCount) => Tree = tree;
        public void Clear() => Asset = null;
        /// <summary>
        /// With these cleared, a poll on Results != null or Error != null waits for the new run
        /// instead of seeing the last one.
        /// </summary>
        public void SearchStarted() { Results = null; Error = null; AllCount = -1; }
        /// <summary>
        /// AllCount is stored before Results because the test waits for Results to become non-null
        /// and then reads AllCount.
        /// </summary>
        public void SetResults(List<ISearchDataRow> results, int allCount) { AllCount = allCount; Results = results; }
        public void SetError(string message) => Error = message;
        public void Run() => RunSearch(this);

        public object Strategy { get; set; }
        public IInstrument Asset { get; set; }
        public double AssetPrice { get; set; }
        public double StockVolatility { get; set; }
        public string StockVolatilityType { get; set; }
        public PricingModelId PricingModel { get; set; }
        public int StrikeProximity { get; set; }
        public int ExpirationProximity { get; set; }
        public int ExpInterval { get; set; }
        public int SpreadWidth { get; set; } = 1;
        public DateTime EndingDate { get; set; }
        public double ProjectedAssetPrice { get; set; } = 105;
        public double ProjectedStockVolatility { get; set; } = 0.25;
        public RankingField RankBy { get; set; } = RankingField.MaxProfit;
        /// <summary>
        /// Three rows per run unless changed. The first run asserts exactly three results, and the
        /// calendar case raises this to 100 so the last-ranked row is included.
        /// </summary>
        public int NumResults { get; set; } = 3;
        public bool IncludeLongStrategies { get; set; } = true;
        public bool IncludeShortStrategies { get; set; } = true;
        public bool IncludePutStrategies { get; set; } = true;
        public bool IncludeCallStrategies { get; set; } = true;
        public double StockPriceLow { get; set; } = 60;
        public double StockPriceHigh { get; set; } = 160;
    }

    /// <summary>The caller's strategy tree: one outlook, vertical spreads of the asset's calls or puts a strike apart.</summary>
    public class VerticalsBuilder : IMarketOutlookCategoryBuilder, IMarketOutlookCategory
    {
        private readonly IInstrumentsCache _instruments;
        /// <summary>
        /// Picks calls or puts, and it also sets the leg signs in GetSpreads.
        /// </summary>
        public OptionType Type = OptionType.Call;
        /// <summary>
        /// When set, GetSpreads throws and the test expects the message to reach SearchModel.Error
        /// unchanged.
        /// </summary>
        public bool Fail;
        /// <summary>
        /// When set, calendar spreads are yielded after all the verticals.
        /// </summary>
        public bool Calendars;

        public VerticalsBuilder(IInstrumentsCache instruments)
        {
            _instruments = instruments;
        }

        /// <summary>
        /// The builder is its own only category. The strategy list and the per-strategy GetSpreads
        /// overload are empty, so spreads come only from the category overload.
        /// </summary>
        public int CategoriesRootCount => 1;
        public IEnumerable<object> GetAllMarketOutlookCategories() => new object[] { this };
        public IEnumerable<object> GetAllOptionStrategies() => new object[0];
        public IEnumerable<ISpread> GetSpreads(IOptionStrategy strategy, int spreadWidth, int expInterval, string symbol, int below, int above, int expirations) => new ISpread[0];

        /// <summary>
        /// This is an iterator method, so the Fail exception is thrown when the result is first
        /// enumerated, not when the method is called.
        /// </summary>
        public IEnumerable<ISpread> GetSpreads(IMarketOutlookCategory category, int spreadWidth, int expInterval, string symbol, int below, int above, int expirations)
        {
            if (Fail)
                throw new InvalidOperationException("no strategies for " + symbol);
            foreach (var group in _instruments.OptionsForUnderlying(symbol).Where(o => o.OptType.Value == Type).GroupBy(o => o.Expiration.Value))
            {
                var byStrike = group.OrderBy(o => o.Strike.Value).ToList();
                // Pairs each strike with the one spreadWidth strikes above it in the same expiry,
                // which gives n - w spreads. For example, five strikes with width 1 give four
                // spreads per expiry.
                for (int i = 0; i + spreadWidth < byStrike.Count; i++)
                {
                    var s = new Spread();
                    // A call vertical buys the lower strike and sells the higher one. A put
                    // vertical sells the lower strike and buys the higher one. Either way the gain
                    // and loss are bounded, which the ratio ranking needs.
                    s.Legs.Add(new Spread.Leg(byStrike[i], Type == OptionType.Call ? 1 : -1));
                    s.Legs.Add(new Spread.Leg(byStrike[i + spreadWidth], Type == OptionType.Call ? -1 : 1));
                    // Recognition names the spread; the search results report it as "Vertical".
                    s.RecognizeSpread();
                    yield return s;
                }
            }
            if (Calendars)
                foreach (var strike in _instruments.OptionsForUnderlying(symbol).Where(o => o.OptType.Value == Type).GroupBy(o => o.Strike.Value))
                {
                    // Sells the nearest expiry and buys the next one at the same strike. A strike
                    // that is listed in only one expiry gives no calendar.
                    var byExpiry = strike.OrderBy(o => o.Expiration.Value).ToList();
                    if (byExpiry.Count < 2)
                        continue;
                    var s = new Spread();
                    s.Legs.Add(new Spread.Leg(byExpiry[0], -1));
                    s.Legs.Add(new Spread.Leg(byExpiry[1], 1));
                    s.RecognizeSpread();
                    yield return s;
                }
        }
    }

    public class SearchTests
    {
        [Fact]
        public void TheSearchRanksTheSpreadsOfTheLoadedAssetAndFiltersThem()
        {
            using (var host = new EngineHost(SpreadColumnTests.Data()))
            {
                var model = new SearchModel();
                var builder = new VerticalsBuilder(host.DataSet.Instruments);
                // The volatility strategy is given to the search before Init.
                host.Engine.Search.VolatilityStrategy = host.Volatility;
                host.Engine.Search.Init(model, builder);
                // Init hands the category tree to the model through SetStrategies.
                Assert.Equal(new object[] { builder }, model.Tree);
                host.Engine.Model = PricingModelId.BlackScholes;
                // The proximities set on the engine show up on the form model, as the next asserts
                // check.
                host.Engine.ProximityOnStrikes = 4;
                host.Engine.NumExpirations = 2;
                Assert.Equal(PricingModelId.Crank_Nicolson_PDE, model.PricingModel);
                Assert.Equal(4, model.StrikeProximity);
                Assert.Equal(2, model.ExpirationProximity);

                // Loading the symbol sets the model's Asset right away, but the price and
                // volatility arrive later and are polled for.
                host.LoadCalculated("XYZ", SpreadColumnTests.Opt(52, OptionType.Call, 110));
                Assert.Equal("XYZ", model.Asset.Symbol.Value);
                EngineHost.WaitUntil(() => model.AssetPrice == 100 && model.StockVolatility == 0.25, "the asset's price");
                // The chosen strategy is the builder's one category.
                model.Strategy = builder;

                model.Run();
                EngineHost.WaitUntil(() => model.Results != null, "the results");
                Assert.Null(model.Error);
                // Eight spreads qualify: four per expiry across the two expiries. The results are
                // cut to NumResults.
                Assert.Equal(8, model.AllCount);
                Assert.Equal(3, model.Results.Count);
                var gains = model.Results.Select(r => (double)r.MaxReward.Value).ToList();
                // Ranking by MaxProfit puts the largest MaxReward first.
                Assert.Equal(gains.OrderByDescending(g => g), gains);
                var best = model.Results[0];
                Assert.Equal("Vertical", best.Strategy);
                Assert.Equal(best.Spread.GetDescription(), best.Description);
                Assert.InRange(best.ProbabilityOfProfit.Value, 0, 100);
                // The projected profit is per 100 units. For example, a projected price of 2.10
                // against a market price of 1.60 gives 50.
                Assert.Equal(best.ProjectedPrice.Value - best.MktPrice.Value, best.ProjectedProfit.Value / 100, 9);

                // the ratio is the reward over the size of the risk, best first
                model.RankBy = RankingField.Ratio;
                model.Run();
                EngineHost.WaitUntil(() => model.Results != null);
                var ratios = model.Results.Select(r => (double)r.RewardRiskRatio.Value).ToList();
                // The ratio is MaxReward over the positive size of MaxRisk, rounded to 2 places,
                // with risk held as a negative number. For example, a reward of 300 and a risk of
                // -200 give 1.5.
                Assert.Equal(model.Results.Select(r => Math.Round((double)r.MaxReward.Value / -(double)r.MaxRisk.Value, 2)), ratios);
                Assert.All(ratios, r => Assert.True(r > 0));
                Assert.Equal(ratios.OrderByDescending(r => r), ratios);
                // calendars have no max gain, so no ratio: they rank last
                builder.Calendars = true;
                model.NumResults = 100;
                model.Run();
                // Waits for either outcome, so a failed run is reported by the assert on Error
                // instead of by a timeout.
                EngineHost.WaitUntil(() => model.Results != null || model.Error != null);
                Assert.Null(model.Error);
                Assert.Equal("Calendar", model.Results.Last().Strategy);
                Assert.Equal("N/A", model.Results.Last().RewardRiskRatio.Value);
                // Restores the builder and model so the later runs count verticals only, three
                // rows, ranked by profit.
                builder.Calendars = false;
                model.NumResults = 3;
                model.RankBy = RankingField.MaxProfit;

                // An ending date one day after the 24-day expiry leaves only that expiry's four
                // verticals.
                model.EndingDate = MarketData.Expiry(24).AddDays(1);
                model.Run();
                EngineHost.WaitUntil(() => model.Results != null);
                Assert.Equal(4, model.AllCount);

                // The builder makes only calls, so excluding call strategies leaves nothing to
                // rank.
                model.IncludeCallStrategies = false;
                model.Run();
                EngineHost.WaitUntil(() => model.Results != null);
                Assert.Empty(model.Results);

                // The builder's exception message is expected to reach the model as its error.
                builder.Fail = true;
                model.Run();
                EngineHost.WaitUntil(() => model.Error != null);
                Assert.Equal("no strategies for XYZ", model.Error);
            }
        }
    }
}
