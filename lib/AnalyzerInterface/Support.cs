/*
 * Shared helpers and contracts for the analyzer interface. NotifyPropertyChangeImpl stores
 * property values under the caller's member name and raises PropertyChanged only on a real change.
 * When a value is set off its Synchronize target's thread, the event is queued onto that target.
 * The display attributes get their resource-backed text through ResourceText when they are
 * constructed. DateTimeHelper converts between machine-local, UTC and exchange time, where an
 * exchange offset is minutes added to UTC; the remaining types are plain data types and
 * interfaces.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using log4net;

namespace AnalyzerInterface
{
    public static class LogHelper
    {
        public static ILog For(object owner)
        {
            // A Type passed as owner names the logger directly; any other object is logged under
            // its runtime type, so owner can't be null.
            return LogManager.GetLogger(owner as Type ?? owner.GetType());
        }
    }

    /// <summary>Raises PropertyChanged for the values kept by property name, on Synchronize's thread where one is set.</summary>
    public class NotifyPropertyChangeImpl : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing store for every property, keyed by name; reads and writes lock it so they can
        /// come from several threads.
        /// </summary>
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public event PropertyChangedEventHandler PropertyChanged;

        public ISynchronizeInvoke Synchronize { get; set; }

        protected T GetValue<T>([CallerMemberName] string name = null)
        {
            lock (_values)
            {
                object v;
                // An unset name yields default(T); the stored object is cast straight to T, so
                // reading with a different T than it was set with throws InvalidCastException.
                return _values.TryGetValue(name, out v) ? (T)v : default(T);
            }
        }

        protected void SetValue<T>(T value, [CallerMemberName] string name = null)
        {
            lock (_values)
            {
                object old;
                // An equal value returns with no event; an unset name always counts as changed,
                // e.g. setting 0 on an unset int raises PropertyChanged although GetValue already
                // gave 0.
                if (_values.TryGetValue(name, out old) && Equals(old, value))
                    return;
                _values[name] = value;
            }
            // The event is raised after the lock is released, so handlers that get or set values
            // don't run under it; the local copy guards against an unsubscribe on another thread
            // leaving null to invoke.
            var handler = PropertyChanged;
            if (handler == null)
                return;
            var args = new PropertyChangedEventArgs(name);
            // Only when set off Synchronize's thread is the handler queued with BeginInvoke, which
            // doesn't wait, so listeners can see the event after later sets; otherwise the handler
            // runs inline.
            if (Synchronize != null && Synchronize.InvokeRequired)
                Synchronize.BeginInvoke(handler, new object[] { this, args });
            else
                handler(this, args);
        }
    }

    internal static class ResourceText
    {
        /// <summary>The text of the key in the resource class: its static property, else its ResourceManager, else the key.</summary>
        public static string Lookup(Type resources, string key)
        {
            const BindingFlags flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            var text = resources.GetProperty(key, flags)?.GetValue(null) as string;
            // Reached when no static string property, public or not, matches the key; a key found
            // in neither place is returned unchanged, so the key itself is what gets displayed.
            if (text == null)
                text = (resources.GetProperty("ResourceManager", flags)?.GetValue(null) as System.Resources.ResourceManager)?.GetString(key);
            return text ?? key;
        }
    }

    /// <summary>A display name given as text, or as a key of a resource class.</summary>
    public class CustomDisplayNameAttribute : DisplayNameAttribute
    {
        public CustomDisplayNameAttribute(string displayName) : base(displayName)
        {
        }

        public CustomDisplayNameAttribute(Type resources, string key) : base(ResourceText.Lookup(resources, key))
        {
        }
    }

    /// <summary>A description given as text, or as a key of a resource class.</summary>
    public class CustomDescriptionAttribute : DescriptionAttribute
    {
        public CustomDescriptionAttribute(string description) : base(description)
        {
        }

        public CustomDescriptionAttribute(Type resources, string key) : base(ResourceText.Lookup(resources, key))
        {
        }
    }
}

namespace AnalyzerInterface.Utils
{
    public class Pair<T1, T2>
    {
        public Pair(T1 first, T2 second)
        {
            First = first;
            Second = second;
        }

        public T1 First { get; set; }
        public T2 Second { get; set; }
    }

    /// <summary>Exchange time offsets are minutes from UTC.</summary>
    public static class DateTimeHelper
    {
        /// <summary>The local time of a session time (UTC time of day) on the given date.</summary>
        public static DateTime GetSettlementInLocalTime(DateTime date, TimeSpan sessionTimeUtc, int exchangeTimeOffset)
        {
            // Midnight of date plus sessionTimeUtc, read as UTC and converted by this machine's
            // time zone; e.g. at UTC−5 a 14:30 session time gives 09:30, and the result can fall
            // on a different local day than date.
            return new DateTime(date.Date.Ticks + sessionTimeUtc.Ticks, DateTimeKind.Utc).ToLocalTime();
        }

        public static DateTime LocalToExchangeTime(DateTime local, int exchangeTimeOffset)
        {
            // The input is read as local whatever its Kind, then shifted by the offset, e.g. −300
            // gives UTC minus five hours; the result keeps DateTimeKind.Utc even though it is
            // exchange time.
            return DateTime.SpecifyKind(local, DateTimeKind.Local).ToUniversalTime().AddMinutes(exchangeTimeOffset);
        }

        public static DateTime ExchangeTimeToLocalTime(DateTime exchange, int exchangeTimeOffset)
        {
            return DateTime.SpecifyKind(exchange.AddMinutes(-exchangeTimeOffset), DateTimeKind.Utc).ToLocalTime();
        }
    }
}

namespace AnalyzerInterface.Constant
{
    public enum ChartTypeId
    {
        ProfitAndLoss,
        Delta,
        Gamma,
        Rho,
        Theta,
        Vega,
    }
}

namespace AnalyzerInterface.Historical
{
    public class ChartBar
    {
        public DateTime Date { get; set; }
        public double Open { get; set; }
        public double High { get; set; }
        public double Low { get; set; }
        public double Close { get; set; }
        public int Volume { get; set; }
        public string ID { get; set; }
        public bool EndSession { get; set; }
    }
}

namespace AnalyzerInterface.CAL
{
    public interface IBarChartProvider
    {
        System.Threading.SynchronizationContext OutputSynchContext { get; set; }
        string CurrentSymbol { get; }
        BindingList<Historical.ChartBar> BarData { get; }
        int BarsBack { get; set; }
        int ChartResolutionSeconds { get; set; }
        void SubscribeBars(string symbol);
        void UnSubscribeBars();
    }
}

namespace AnalyzerInterface.Contract
{
    public delegate void LoadChainCompletedEventHandler(object sender, LoadCompletedEventArgs e);

    public interface IChainLoader
    {
        event LoadChainCompletedEventHandler LoadChainCompleted;
        event LoadChainCompletedEventHandler BackLoadChainCompleted;
        bool IsChainLoaded(string symbol);
        void LoadChainAsync(string symbol);
        void BackLoadChainAsync(string symbol, object userData);
    }
}
