/*
 * Drives the market-data engine end to end through EngineHost, built over the MarketData that
 * Chain or a test assembles, and checks what reaches the data set, the wrapper and the engine's
 * events. Each test loads or subscribes through host.Engine and then moves the service with
 * host.Provider by changing quotes, disconnecting or reconnecting. It reads results back through
 * host[...] and host.DataSet. Work that finishes on other threads, such as history loads, rate
 * updates and reader ticks, is awaited with EngineHost.WaitUntil and counted under Interlocked or
 * a lock. Fixed sleeps give late work time to appear before a count is checked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AnalyzerInterface;
using OptionsCache;
using TradeStation.MarketData.Interop.CAL;
using Xunit;

namespace MarketDataEngine.Tests
{
    public class MarketDataJobTests
    {
        /// <summary>
        /// Two expiries times five strikes, each as a call and a put, give the 20 XYZ options that
        /// the first test counts.
        /// </summary>
        private static readonly int[] Days = { 10, 40 };
        private static readonly double[] Strikes = { 90, 95, 100, 105, 110 };

        /// <summary>
        /// Builds XYZ at 100 with a 10-day and a 40-day chain over strikes 90 to 110, and ABC at 50
        /// with one 40-day strike-50 call and put. It adds 252 XYZ bars whose close cycles through
        /// 100 to 104 and whose second series, 0.2, 0.201, and so on, is read back as
        /// HR_ImpliedVolatility. With rate false the $IRX.X quote is left out, so the rate
        /// calculator finds no symbol.
        /// </summary>
        public static MarketData Chain(bool rate = true)
        {
            var data = new MarketData().Stock("XYZ", 100, beta: 1.5).Options("XYZ", 100, Days, Strikes)
                .Stock("ABC", 50).Options("ABC", 50, new[] { 40 }, new double[] { 50 })
                .Bars("XYZ", Enumerable.Range(0, 252).Select(i => 100.0 + i % 5).ToList(), i => 0.2 + i / 1000.0);
            return rate ? data.Quote("$IRX.X", 4, "Last", 45, "PreviousClose", 44) : data;
        }

        /// <summary>
        /// Builds the one-entry field map that ChangeQuote takes for a single-field quote update.
        /// </summary>
        private static Dictionary<CALField, object> Values(CALField field, object value) => new Dictionary<CALField, object> { { field, value } };

        [Fact]
        public void LoadingAChainFillsTheDataSetAndHistoryAndSubscribesTheIndexOptions()
        {
            using (var host = new EngineHost(Chain()))
            {
                int histories = 0;
                // The history event can arrive on another thread, so the count is bumped with
                // Interlocked and waited on rather than read right after Load.
                host.Wrapper.LoadHistoryCompleted += (s, e) => Interlocked.Increment(ref histories);
                var e1 = host.Load("XYZ");

                Assert.Null(e1.Error);
                Assert.Equal("XYZ", e1.Symbol);
                Assert.Equal("XYZ", host.Engine.LoadedSymbol);
                Assert.True(host.Engine.IsChainLoaded("XYZ"));
                var options = host.DataSet.Instruments.OptionsForUnderlying("XYZ").ToList();
                Assert.Equal(20, options.Count);
                Assert.All(options, o => Assert.Contains(o.Symbol.Value, host.Wrapper.GetSubscribedSymbols()));
                // Looks up the 10-day, strike-100 call by the builder's own symbol format, then
                // checks its contract size, style and end of trading against the builder's values.
                var call = host[MarketData.OptionSymbol("XYZ", MarketData.Expiry(10), OptionType.Call, 100)];
                Assert.Equal(100, call.ContractSize.Value);
                Assert.Equal(ExpirationStyle.European, call.ExpirStyle.Value);
                Assert.Equal(MarketData.Expiry(10), call.EndTradingTime.Value.ToUniversalTime());

                EngineHost.WaitUntil(() => histories == 1);
                var history = host.DataSet.History.GetHistoryRecords("XYZ").ToList();
                Assert.Equal(252, history.Count);
                // The last bar has index 251, so close is 100 + 251 % 5 = 101, put volume is 50 +
                // 251 = 301 and implied volatility is 0.2 + 0.251 = 0.451, compared to nine
                // digits.
                Assert.Equal(100 + 251 % 5, history.Last().HR_Close.Value);
                Assert.Equal(50 + 251, history.Last().HR_PutVolume.Value);
                Assert.Equal(0.2 + 0.251, history.Last().HR_ImpliedVolatility.Value, 9);
            }
        }

        [Fact]
        public void BackLoadingKeepsTheLoadedSymbolAndHandsBackTheUserData()
        {
            using (var host = new EngineHost(Chain()))
            {
                host.Load("XYZ");
                // A back load of ABC returns the tag on its completion and leaves LoadedSymbol at
                // XYZ, yet ABC's two options still land in the data set.
                var e = host.Load("ABC", back: true, userData: "row 7");
                Assert.Null(e.Error);
                Assert.Equal("ABC", e.Symbol);
                Assert.Equal("row 7", e.UserData);
                Assert.Equal("XYZ", host.Engine.LoadedSymbol);
                Assert.Equal(2, host.DataSet.Instruments.OptionsForUnderlying("ABC").Count());
            }
        }

        [Fact]
        public void ASecondLoadWithinTheLeaseUsesTheCachedChain()
        {
            using (var host = new EngineHost(Chain()))
            {
                int histories = 0;
                host.Wrapper.LoadHistoryCompleted += (s, e) => Interlocked.Increment(ref histories);
                host.Load("XYZ");
                EngineHost.WaitUntil(() => histories == 1);

                Assert.Null(host.Load("XYZ").Error);
                // Gives any unwanted reload time to finish, so a count still at 1 shows that the
                // cached chain was reused.
                Thread.Sleep(300);
                Assert.Equal(1, histories);

                // Ageing LoadTime by 21 minutes puts the chain past its lease, so IsChainLoaded
                // turns false and the next load fetches history again.
                host["XYZ"].LoadTime.Value = DateTime.Now.AddMinutes(-21);
                Assert.False(host.Engine.IsChainLoaded("XYZ"));
                Assert.Null(host.Load("XYZ").Error);
                EngineHost.WaitUntil(() => histories == 2);
            }
        }

        [Fact]
        public void AnUnknownSymbolADisconnectedServiceOrATimeoutFailsTheLoadWithItsText()
        {
            using (var host = new EngineHost(Chain()))
            {
                // An unknown symbol fails with the symbol prefixed to the service's message, while
                // a disconnected service fails with the bare text and adds nothing for XYZ.
                Assert.Equal("NOPE: Symbol not found", host.Load("NOPE").Error);
                host.Provider.Connection.Disconnect();
                Assert.Equal("Disconnected", host.Load("XYZ").Error);
                Assert.Null(host["XYZ"]);

                // a load that times out is given up: it adds no options later
                host.Provider.Connection.Connect();
                // A zero timeout gives the load no time at all, so the result depends only on the
                // order in which its tasks run.
                host.Engine.Timeout = 0;
                // its tasks run one at a time, so the timeout is taken before the loader starts
                Assert.Equal("Timeout Loading Chain", host.Load("XYZ", scheduler: new ConcurrentExclusiveSchedulerPair().ExclusiveScheduler).Error);
                // Waits long enough for a loader that is still running to add options, so an empty
                // list shows that the timed-out load was dropped.
                Thread.Sleep(500);
                Assert.Empty(host.DataSet.Instruments.OptionsForUnderlying("XYZ"));
            }
        }

        [Fact]
        public void AFutureRootLoadsItsNearestFuturesWithTheirOptions()
        {
            // Ten futures, ESF1 to ESF10, under root ES expire 30, 60 and so on up to 300 days
            // out, and Divisor 50 becomes each future's contract size.
            var data = new MarketData();
            for (int k = 1; k <= 10; k++)
                data.Quote("ESF" + k, 0, "Root", "ES", "Expiry", MarketData.Expiry(30 * k).ToString("yyyy-MM-dd"), "Divisor", 50,
                    "Bid", 5000 + k, "Ask", 5001 + k, "Last", 5000 + k, "ClosePrice", 5000 + k);
            // Only ESF1 gets options, one 20-day strike as a call and a put, and 30 bars
            // alternating 5000 and 5010. ESF1 can therefore compute a historical volatility, while
            // ESF2 has no bars and reports NoData.
            data.Options("ESF1", 5001, new[] { 20 }, new double[] { 5000 }, category: 1, root: "ES")
                .Bars("ESF1", Enumerable.Range(0, 30).Select(i => 5000.0 + 10 * (i % 2)).ToList());
            using (var host = new EngineHost(data))
            {
                // Loading the @ES root pulls in the nine nearest futures by default, ESF1 to ESF9,
                // and files ESF1's two options under @ES.
                Assert.Null(host.Load("@ES").Error);
                Assert.True(host["@ES"].IsFutureRoot());
                Assert.Equal(Enumerable.Range(1, 9).Select(k => "ESF" + k), host.DataSet.Instruments.UnderlyingsForSymbol("@ES").Select(f => f.Symbol.Value));
                Assert.Equal(50, host["ESF1"].ContractSize.Value);
                Assert.Equal(2, host.DataSet.Instruments.OptionsForUnderlying("@ES").Count());
                // Historical volatility is filled in asynchronously for each future, so the test
                // waits until both have a value before checking their status.
                EngineHost.WaitUntil(() => !host["ESF1"].HstVolatility.Empty && !host["ESF2"].HstVolatility.Empty);
                Assert.Equal(CalcStatus.Ok, host["ESF1"].HstVolatility.Value.Status);
                Assert.Equal(CalcStatus.NoData, host["ESF2"].HstVolatility.Value.Status);

                // Raising MaxFuturesLoad invalidates the cached root, and the reload then takes
                // all ten futures.
                host.Engine.MaxFuturesLoad = 10;
                Assert.False(host.Engine.IsChainLoaded("@ES"));
                Assert.Null(host.Load("@ES").Error);
                Assert.Equal(10, host.DataSet.Instruments.UnderlyingsForSymbol("@ES").Count());
            }
        }

        [Fact]
        public void SubscribedInstrumentsFollowTheirQuotesUntilTheLastUnsubscribe()
        {
            using (var host = new EngineHost(Chain()))
            {
                var abc = host.Engine.GetInstrument("ABC");
                Assert.Equal(50, abc.Last.Value);
                var option = MarketData.OptionSymbol("XYZ", MarketData.Expiry(40), OptionType.Put, 95);
                // Loading an option instrument also loads its underlying, XYZ.
                host.Engine.LoadInstruments(new[] { option });
                Assert.NotNull(host[option]);
                Assert.NotNull(host["XYZ"]);

                // ABC is subscribed twice, so after one unsubscribe updates still reach the same
                // instrument object. After the second unsubscribe a last of 53 is ignored and Last
                // stays at 52.
                host.Engine.SubscribeInstruments(new[] { "ABC" });
                host.Engine.SubscribeInstruments(new[] { "ABC" });
                host.Provider.ChangeQuote("ABC", Values(CALField.Last, 51m));
                Assert.Equal(51, abc.Last.Value);

                host.Engine.UnsubscribeInstruments(new[] { "ABC" });
                host.Provider.ChangeQuote("ABC", Values(CALField.Last, 52m));
                Assert.Equal(52, abc.Last.Value);

                // Overwriting Bid shows that a reconnect refreshes subscribed instruments from the
                // service and restores ABC's bid of 49.99.
                abc.Bid.Value = -1;
                host.Provider.Connection.Reconnect();
                Assert.Equal(49.99, abc.Bid.Value, 9);

                host.Engine.UnsubscribeInstruments(new[] { "ABC" });
                host.Provider.ChangeQuote("ABC", Values(CALField.Last, 53m));
                Assert.Equal(52, abc.Last.Value);
            }
        }

        [Fact]
        public void TheConnectionStatusFollowsTheService()
        {
            using (var host = new EngineHost(Chain()))
            {
                var seen = new List<EngineConnectionStatus>();
                host.Engine.ConnectionStatus += (s, status) => seen.Add(status);
                Assert.Equal(EngineConnectionStatus.Connected, host.Engine.CurrentConnectionStatus);

                // While disconnected, LoadInstruments adds nothing, and after reconnecting the
                // same call loads ABC. The only events seen are Disconnected and then Online.
                host.Provider.Connection.Disconnect();
                Assert.Equal(EngineConnectionStatus.Disconnected, host.Engine.CurrentConnectionStatus);
                host.Engine.LoadInstruments(new[] { "ABC" });
                Assert.Null(host["ABC"]);

                host.Provider.Connection.Connect();
                host.Engine.LoadInstruments(new[] { "ABC" });
                Assert.NotNull(host["ABC"]);
                Assert.Equal(new[] { (int)EngineConnectionStatus.Disconnected, (int)EngineConnectionStatus.Online }, seen.Select(x => (int)x));
            }
        }

        [Fact]
        public void TheInterestRateComesFromTheTreasuryBillQuote()
        {
            using (var host = new EngineHost(Chain()))
            {
                double rate = double.NaN;
                host.Engine.RateCalculator.InterestRateChanged += r => rate = r;
                // The T-bill last of 45 gives a rate of 0.045 and an empty Status. A new last of
                // 50 followed by Calculate gives 0.05.
                EngineHost.WaitUntil(() => rate == 0.045);
                Assert.Equal("", host.Engine.RateCalculator.Status);

                host.Provider.ChangeQuote("$IRX.X", Values(CALField.Last, 50m));
                host.Engine.RateCalculator.Calculate();
                EngineHost.WaitUntil(() => rate == 0.05);
            }
            using (var host = new EngineHost(Chain(rate: false)))
            {
                // Without the $IRX.X quote, Calculate sets Status to the service's not-found text
                // and leaves Rate at double.MinValue.
                host.Engine.RateCalculator.Calculate();
                Assert.Equal("Symbol not found", host.Engine.RateCalculator.Status);
                Assert.Equal(double.MinValue, host.Engine.RateCalculator.Rate);
            }
        }

        [Fact]
        public void TheBarChartHoldsTheRealtimeBarsInTimeOrder()
        {
            using (var host = new EngineHost(Chain()))
            {
                // The chart uses one-second bars and keeps two of them. Of the bars opened at 101,
                // 111, 121 and 131, the 101 bar is pushed out by BarsBack and the 131 bar never
                // closes, which leaves 111 and 121.
                var chart = new BarChartProvider(host.Provider) { ChartResolutionSeconds = 1, BarsBack = 2 };
                chart.SubscribeBars("XYZ");
                uint volume = 100000;
                // four changes a second; the first change of the next second finishes the bar
                foreach (var open in new[] { 101m, 111m, 121m, 131m })
                {
                    // Waits for a new UTC second so that each group of four changes falls into its
                    // own bar.
                    var second = DateTime.UtcNow.Second;
                    EngineHost.WaitUntil(() => DateTime.UtcNow.Second != second);
                    // For open 111 the lasts are 111, 114, 109 and 112, giving high 114, low 109
                    // and close 112. Cumulative volume rises by 100 per change, so each bar's
                    // volume is 400.
                    foreach (var last in new[] { open, open + 3, open - 2, open + 1 })
                        host.Provider.ChangeQuote("XYZ", new Dictionary<CALField, object> { { CALField.Last, last }, { CALField.Volume, volume += 100 } });
                }
                Assert.Equal(new[] { 111.0, 121.0 }, chart.BarData.Select(b => b.Open));
                Assert.Equal(new[] { 114.0, 124.0 }, chart.BarData.Select(b => b.High));
                Assert.Equal(new[] { 109.0, 119.0 }, chart.BarData.Select(b => b.Low));
                Assert.Equal(new[] { 112.0, 122.0 }, chart.BarData.Select(b => b.Close));
                Assert.Equal(new[] { 400, 400 }, chart.BarData.Select(b => b.Volume));
                Assert.True(chart.BarData[0].Date < chart.BarData[1].Date);
                Assert.Equal("XYZ", chart.CurrentSymbol);

                // After unsubscribing, the bar list is cleared and later quotes no longer build
                // bars.
                chart.UnSubscribeBars();
                host.Provider.ChangeQuote("XYZ", Values(CALField.Last, 104m));
                Assert.Empty(chart.BarData);
            }
        }

        [Fact]
        public void AWatchedSymbolTicksTheFieldsThatChanged()
        {
            using (var host = new EngineHost(Chain()))
            {
                host.Engine.GetInstrument("ABC");
                host.Engine.SubscribeInstruments(new[] { "ABC" });
                // The reader raises DataTick for ABC with the watched fields, and ticks can arrive
                // on another thread, so every use of the list is locked.
                var reader = new MarketDataReader(host.DataSet.Instruments);
                var ticks = new List<DataTickEventArgs>();
                reader.DataTick += e => { lock (ticks) ticks.Add(e); };
                reader.AddField("Bid");
                reader.AddField("Last");
                reader.AddSymbol("ABC");
                try
                {
                    // The first tick carries the current Bid and Last, 49.99 and 50, in the order
                    // the fields were added.
                    EngineHost.WaitUntil(() => { lock (ticks) return ticks.Count == 1; });
                    Assert.Equal("ABC", ticks[0].Tag);
                    Assert.Equal(new object[] { 49.99, 50.0 }, ticks[0].Values.Select(v => v.Value));

                    // A bid change produces exactly one more tick, and the pause then shows that
                    // no repeat tick follows while the quote stays unchanged.
                    host.Provider.ChangeQuote("ABC", Values(CALField.Bid, 49.5m));
                    EngineHost.WaitUntil(() => { lock (ticks) return ticks.Count == 2; });
                    Assert.Equal(49.5, ticks[1].Values.Single(v => v.Field == "Bid").Value);
                    Thread.Sleep(500);
                    Assert.Equal(2, ticks.Count);
                }
                finally
                {
                    // Disposing in finally stops the reader's ticks even when an assert fails.
                    reader.Dispose();
                }
            }
        }
    }
}
