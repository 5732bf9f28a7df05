/*
 * Holds one search result row, which stands for a single instrument or, once it has legs, a
 * spread. It stores that row's side, market price, risk and reward figures, probability and
 * expectation figures, and Greeks. The class only stores these values; nothing here derives one
 * from another.
 */
using System.Collections.Generic;
using AnalyzerInterface;

namespace MarketDataEngine {
    public class SearchDataRow : ISearchDataRow {
        /// <summary>
        /// The list is created once and cannot be replaced, so callers add legs through the Legs
        /// getter.
        /// </summary>
        private List<ISearchDataRow> _legs = new List<ISearchDataRow>();

        public SearchDataRow() {
            // A new row starts with no side until a caller sets one.
            Side = Side.None;
        }

        public bool IsSpread
        {
            get
            {
                // A row counts as a spread only after at least one leg has been added; an empty
                // list means a single row.
                return Legs.Count > 0;
            }
        }

        public List<ISearchDataRow> Legs {
            get { return _legs; }
        }

        public ISpread Spread { get; set; }

        public ISpreadLeg SpreadLeg { get; set; }

        public Side Side { get; set; }
        /// <summary>
        /// These nullable values stay null until they are set, so a missing figure can be told
        /// apart from zero.
        /// </summary>
        public double? MktPrice { get; set; }

        public NVP MaxRisk { get; set; }
        public NVP MaxReward { get; set; }
        /// <summary>
        /// RewardRiskRatio is set separately and is not computed from MaxRisk and MaxReward here.
        /// </summary>
        public NVP RewardRiskRatio { get; set; }
        public double? ProbabilityOfProfit { get; set; }
        public double? ProbWeightedAveProfit { get; set; }
        public double? ExpectedProfit { get; set; }
        public double? ExpectedResult { get; set; }
        public double? ProbabilityOfLoss { get; set; }
        public double? ProbWeightedAveLoss { get; set; }
        public double? ExpectedLoss { get; set; }
        public double? MathematicalAdvantage { get; set; }
        public double? ProjectedProfit { get; set; }
        public double? ProjectedPrice { get; set; }
        public double? ProjectedPricePctReturn { get; set; }

        public double? ProbOfProjectedPrice { get; set; }
        
        public NVP Delta { get; set; }
        public NVP Gamma { get; set; }
        public NVP Rho { get; set; }
        public NVP Theta { get; set; }
        public NVP Vega { get; set; }

        /// <summary>
        /// The Pos-prefixed Greeks are stored apart from the plain set above, and neither set is
        /// computed in this class.
        /// </summary>
        public NVP PosDelta { get; set; }
        public NVP PosGamma { get; set; }
        public NVP PosRho { get; set; }
        public NVP PosTheta { get; set; }
        public NVP PosVega { get; set; }

        public int? Quantity { get; set; }
        public string Strategy { get; set; }
        public string Description { get; set; }
    }
}
