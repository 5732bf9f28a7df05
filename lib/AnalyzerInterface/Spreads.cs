using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace AnalyzerInterface
{
    public interface ISpreadLeg
    {
        IInstrument DataRow { get; }
        int Ratio { get; set; }
    }

    public interface ISpread
    {
        int SpreadID { get; }
        string Name { get; set; }
        Side Side { get; set; }
        List<ISpreadLeg> Legs { get; }
    }

    /// <summary>A spread with the values its columns last showed, by field name.</summary>
    public interface ISpreadWithValues
    {
        ISpread Spread { get; }
        Dictionary<string, NVP> Values { get; }
    }

    public class Spread : ISpread
    {
        private static int _lastId;

        public class Leg : ISpreadLeg
        {
            public Leg(IInstrument dataRow, int ratio)
            {
                DataRow = dataRow;
                Ratio = ratio;
            }

            public IInstrument DataRow { get; }
            public int Ratio { get; set; }

            public virtual Leg Copy() => new Leg(DataRow, Ratio);
        }

        public Spread() : this((int)SpreadType.Underlying)
        {
        }

        /// <summary>A spread of a SpreadType code.</summary>
        public Spread(int type)
        {
            SpreadID = Interlocked.Increment(ref _lastId);
            Name = "";
            Legs = new List<ISpreadLeg>();
        }

        /// <summary>A copy with legs of its own and a new id.</summary>
        public Spread(ISpread other) : this()
        {
            Name = other.Name;
            Side = other.Side;
            Legs.AddRange(other.Legs.Select(l => l is Leg leg ? leg.Copy() : new Leg(l.DataRow, l.Ratio)));
        }

        public int SpreadID { get; }
        public string Name { get; set; }
        public Side Side { get; set; }
        public List<ISpreadLeg> Legs { get; }
    }

    /// <summary>A position held in an account: what it cost to open and its open P/L, as the account reports them.</summary>
    public class RealPositionSpread : Spread
    {
        public string Account { get; set; }
        /// <summary>Price per spread paid (positive) or received (negative); double.MinValue when unknown.</summary>
        public double TradeCost { get; set; } = double.MinValue;
        public double TradeOpenPL { get; set; } = double.MinValue;
    }

    /// <summary>A spread priced by the user instead of the market.</summary>
    public class UserPricedSpread : Spread
    {
        public double UserPrice { get; set; } = double.NaN;
    }

    public class UserPricedLeg : Spread.Leg
    {
        public enum UserValue { Price }

        private double _userPrice;
        private readonly HashSet<UserValue> _set = new HashSet<UserValue>();

        public UserPricedLeg(IInstrument dataRow, int ratio) : base(dataRow, ratio)
        {
        }

        public double UserPrice
        {
            get { return _userPrice; }
            set { _userPrice = value; _set.Add(UserValue.Price); }
        }

        public bool IsSet(UserValue v) => _set.Contains(v);

        public override Spread.Leg Copy()
        {
            var copy = new UserPricedLeg(DataRow, Ratio);
            if (IsSet(UserValue.Price))
                copy.UserPrice = UserPrice;
            return copy;
        }
    }
}
