/*
 * Keeps a set of spreads keyed by ID and a set of field handlers keyed by field name, and on each
 * refresh runs every active handler over every spread, storing the resulting name/value pairs on
 * the spread and raising tick events with the ones that changed. A static registry of live
 * calculators lets the static Tick refresh each enabled instance. Static events let other
 * listeners follow spread additions and removals. Refresh brackets each pass with batch begin and
 * end notifications posted to the synchronization context captured at construction. Handler
 * overrides can be saved to and restored from a binary file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Threading.Tasks;
using AnalyzerInterface;

namespace MarketDataEngine
{
    public class MarketDataSpreadCalculator
    {
        public delegate void OnBatchEventHandler(object sender, bool begin);

        /// <summary>
        /// Raised with true before a refresh pass and false after it, always posted to the output
        /// synchronization context rather than raised inline.
        /// </summary>
        public event OnBatchEventHandler OnBatch;
        public event DataTickEventHandler SpreadTick;
        /// <summary>
        /// Invoked directly on whichever thread is refreshing, which can be a Parallel.ForEach
        /// worker, whereas SpreadTick is marshalled to the output thread when needed.
        /// </summary>
        public event DataTickEventHandler SpreadTickAsync;

        /// <summary>
        /// These static events are shared by every calculator; the instance methods raise the
        /// spread ones only when auto-subscribe is enabled.
        /// </summary>
        public static event SpreadEventHandler SpreadAdded;
        public static event SpreadEventHandler SpreadRemoving;
        public static event SpreadsEventHandler AllSpreadsRemoving;

        public static event SpreadsEventHandler SubscribeAllSymbols;
        public static event SpreadsEventHandler UnsubscribeAllSymbols;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~MarketDataSpreadCalculator()
        {
            Dispose(false);
        }

        /// <summary>
        /// Removes this instance from the static registry so Tick stops refreshing it; it is
        /// reached from both Dispose() and the finalizer.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            lock (sListAllCalcs)
            {
                sListAllCalcs.Remove(this);
            }
        }

        private System.Threading.SynchronizationContext m_outputSynchContext;

        public System.Threading.SynchronizationContext OutputSynchContext
        {
            get { return m_outputSynchContext; }
            set { m_outputSynchContext = value; }
        }
        /// <summary>
        /// Managed thread ID of the constructing thread; FireUpdate compares it with the current
        /// thread to choose between raising SpreadTick inline and posting it.
        /// </summary>
        private int _outputThreadID;


        /// <summary>
        /// Spreads keyed by SpreadID; a second AddSpread with the same ID keeps the existing entry
        /// and its values.
        /// </summary>
        private Dictionary<int, ISpreadWithValues> m_lstSpreads = 
                    new Dictionary<int, ISpreadWithValues>();
        /// <summary>
        /// Handlers keyed by FieldName, which is also the key used in each spread's Values
        /// dictionary and in the serialized overrides.
        /// </summary>
        private Dictionary<string, HandlerBase> m_lstHandlers = 
                    new Dictionary<string, HandlerBase>();

        public List<HandlerBase> Handlers => m_lstHandlers.Values.ToList();

        /// <summary>
        /// When false, AddSpread, RemoveSpread and RemoveAllSpreads raise none of the static spread
        /// notifications.
        /// </summary>
        public bool _autoSubscribeSpreads = true;

        private static List<MarketDataSpreadCalculator> sListAllCalcs = new List<MarketDataSpreadCalculator>();
        /// <summary>
        /// Boxed bool that is read and written only while holding _enabledLock.
        /// </summary>
        private object bEnabled = false;
        private readonly object _enabledLock = new object();
        private string _serializationFile;
        private bool _forceRefresh;

        /// <summary>
        /// Captures the current synchronization context, or a default one whose Post queues work to
        /// the thread pool, then enables the instance and adds it to the static registry.
        /// </summary>
        public MarketDataSpreadCalculator(bool AutoSubscribeSpreads = true, string SerializationFile = null)
        {
            _autoSubscribeSpreads = AutoSubscribeSpreads;
            _serializationFile = SerializationFile;

            m_outputSynchContext = SynchronizationContext.Current ?? new SynchronizationContext();
            _outputThreadID = Thread.CurrentThread.ManagedThreadId;

            Start();

            lock (sListAllCalcs)
            {
                sListAllCalcs.Add(this);
            }
        }

        /// <summary>
        /// Holds the registry lock for the whole pass, so calculators cannot be added or disposed
        /// while it runs; the enabled flag is read under its own lock, but Refresh runs after that
        /// lock is released.
        /// </summary>
        public static void Tick()
        {
            lock (sListAllCalcs)
            {
                foreach (MarketDataSpreadCalculator calc in sListAllCalcs)
                {
                    lock (calc._enabledLock)
                    {
                        if (!(bool) calc.bEnabled)
                            continue;
                    }
                    calc.Refresh();
                }
            }
        }

        /// <summary>
        /// Writes the flag to every registered calculator; each handler implementing IUseMidPrice
        /// picks up the new value at the start of the next per-spread refresh.
        /// </summary>
        public static bool UseMidPointGlobal
        {
            set
            {
                lock (sListAllCalcs)
                {
                    foreach (MarketDataSpreadCalculator calc in sListAllCalcs)
                    {
                        lock (calc)
                        {
                            calc.UseMidPoint = value;
                        }
                    }
                }
            }
        }

        public bool UseMidPoint { get; set; } = false;

        /// <summary>
        /// Writes one Overrides dictionary per handler as an array, creating the target directory
        /// if needed; with no file configured it does nothing, and failures are logged rather than
        /// thrown.
        /// </summary>
        public void Serialize()
        {
            if (String.IsNullOrEmpty(_serializationFile))
                return;

            try
            {
                var path = Path.GetDirectoryName(_serializationFile);
                if (!string.IsNullOrEmpty(path) && !Directory.Exists(path))
                    Directory.CreateDirectory(path);

                using (FileStream stream = new FileStream(_serializationFile, FileMode.Create))
                {
                    BinaryFormatter bin = new BinaryFormatter();
                    IDictionary<string, object>[] toSerial = m_lstHandlers.Values.Select(h => h.Overrides).ToArray();
                    bin.Serialize(stream, toSerial);
                }
            }
            catch (Exception e)
            {
                LogHelper.For(this).Error("Exception serializing indicator properties", e);
            }
        }

        /// <summary>
        /// Each stored dictionary is matched to a handler through its "FieldName" entry;
        /// dictionaries lacking that key or naming an unknown field are skipped. For example
        /// {FieldName: "X", Period: 5} sets Overrides["Period"] on handler "X" and calls
        /// PropertyUpdated("Period").
        /// </summary>
        public void Deserialize()
        {
            if (String.IsNullOrEmpty(_serializationFile))
                return;

            if (!File.Exists(_serializationFile))
                return;

            try
            {
                IDictionary<string, object>[] deserialized;
                using (FileStream stream = new FileStream(_serializationFile, FileMode.Open))
                {
                    BinaryFormatter bin = new BinaryFormatter();
                    deserialized = (IDictionary<string, object>[])bin.Deserialize(stream);
                }

                foreach(var dict in deserialized)
                {
                    if (dict.ContainsKey("FieldName"))
                    {
                        var fieldName = (string) dict["FieldName"];
                        if (m_lstHandlers.ContainsKey(fieldName))
                        {
                            foreach(var kvp in dict)
                            {
                                if (kvp.Key != "FieldName")
                                {
                                    m_lstHandlers[fieldName].Overrides[kvp.Key] = kvp.Value;
                                    m_lstHandlers[fieldName].PropertyUpdated(kvp.Key);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogHelper.For(this).Error("Exception deserializing indicator properties", e);
            }
        }

        /// <summary>
        /// The begin flag reaches the handler through the lambda's capture; the state argument
        /// passed to Post is not read.
        /// </summary>
        protected void FireOnBatch(bool begin)
        {
            if (OnBatch == null)
                return;

            m_outputSynchContext.Post((state) =>
            {
                OnBatch(this, begin);
            }
            , begin);
        }

        /// <summary>
        /// Only dirty values are cloned, so listeners receive a snapshot of what changed that later
        /// refresh passes cannot alter.
        /// </summary>
        protected void FireUpdate(ISpreadWithValues s)
        {
            var copy = s.Values.Values.Where(nvp => nvp.Dirty).Select(nvp => nvp.Clone()).ToList();

            if (SpreadTick != null)
            {
                // Already on the output thread, the event is raised synchronously; otherwise it is
                // posted and raised later on the output context.
                if (_outputThreadID == System.Threading.Thread.CurrentThread.ManagedThreadId)
                {
                    if (SpreadTick != null)
                        SpreadTick(new DataTickEventArgs(s.Spread.SpreadID, copy));
                }
                else
                {
                    m_outputSynchContext.Post((state) =>
                    {
                        if (SpreadTick != null)
                            SpreadTick(new DataTickEventArgs(s.Spread.SpreadID, copy));
                    }
                            , s);
                }
            }

            if (SpreadTickAsync != null)
            {
                SpreadTickAsync(new DataTickEventArgs(s.Spread.SpreadID, copy));
            }

        }

        public void Start()
        {
            lock (_enabledLock)
            {
                bEnabled = true;
            }
        }

        public void Stop()
        {
            lock (_enabledLock)
            {
                bEnabled = false;
            }
        }

        public IList<ISpreadWithValues> GetSpreads()
        {
            return m_lstSpreads.Values.ToList();
        }

        public List<Tuple<string, string>> GetFields()
        {
            return
                m_lstHandlers.Values.Select(
                    h =>
                    new Tuple<string, string>(h.FieldName, h.Caption))
                    .ToList();
        }

        public List<Tuple<string, string>> GetActiveFields()
        {
            return
                m_lstHandlers.Values.Where(h => h.Active).Select(
                    h =>
                    new Tuple<string, string>(h.FieldName, h.Caption))
                .ToList();
        }

        public string GetCaption(string fieldName)
        {
            HandlerBase value;
            if (m_lstHandlers.TryGetValue(fieldName, out value))
            {
                return value.Caption;
            }

            return "";
        }

        public HandlerBase GetIndicator(string fieldName)
        {
            HandlerBase value;
            if (m_lstHandlers.TryGetValue(fieldName, out value))
            {
                return value;
            }

            return null;
        }

        /// <summary>
        /// Active is set before insertion; a duplicate field name throws inside Add and is
        /// swallowed, so the first handler registered under that name stays in place.
        /// </summary>
        public void AddHandler(HandlerBase fh, bool bActive = false)
        {
            fh.Active = bActive;

            lock (m_lstHandlers)
            {
                try
                {
                    m_lstHandlers.Add(fh.FieldName, fh);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Only an actual change of state sets _forceRefresh, which makes the next refresh pass
        /// mark every computed value dirty so listeners receive the full set of fields again.
        /// </summary>
        public void ActivateField(string fieldName, bool activate)
        {
            HandlerBase value;

            if (m_lstHandlers.TryGetValue(fieldName, out value) && (value.Active != activate))
            {
                value.Active = activate;
                _forceRefresh = true;
            }
        }

        /// <summary>
        /// SpreadAdded is raised even when the ID was already present and nothing new was stored.
        /// </summary>
        public void AddSpread(ISpread s)
        {
            lock (m_lstSpreads)
            {
                if (!m_lstSpreads.ContainsKey(s.SpreadID))
                    m_lstSpreads.Add(s.SpreadID, new SpreadWithValues(s));

                //Notify other interested calculators of spread additions
                //but allow a way to turn it off since circular references will
                //cause problems
                if (_autoSubscribeSpreads && (SpreadAdded != null))
                    SpreadAdded(this, new SpreadEventArgs(s));
            }
        }

        /// <summary>
        /// Listeners are told before removal, and only if the ID exists, so they can still read the
        /// spread being removed.
        /// </summary>
        public void RemoveSpread(int spreadID)
        {
            lock (m_lstSpreads)
            {
                ISpreadWithValues removed;
                if (_autoSubscribeSpreads && (SpreadRemoving != null) && m_lstSpreads.TryGetValue(spreadID, out removed))
                    SpreadRemoving(this, new SpreadEventArgs(removed.Spread));
                m_lstSpreads.Remove(spreadID);
            }
        }

        /// <summary>
        /// An empty collection returns early, so AllSpreadsRemoving is not raised when there is
        /// nothing to remove.
        /// </summary>
        public void RemoveAllSpreads()
        {
            if (m_lstSpreads.Count == 0)
                return;

            lock (m_lstSpreads)
            {
                if ((_autoSubscribeSpreads) && (AllSpreadsRemoving != null))
                    AllSpreadsRemoving(this);

                m_lstSpreads.Clear();
            }
        }

        public void SubscribeSymbols()
        {
            if (SubscribeAllSymbols != null)
                SubscribeAllSymbols(this);
        }

        public void UnsubscribeSymbols()
        {
            if (UnsubscribeAllSymbols != null)
                UnsubscribeAllSymbols(this);
        }

        public ISpreadWithValues GetSpread(int SpreadID)
        {
            lock (m_lstSpreads)
            {
                if (m_lstSpreads.ContainsKey(SpreadID))
                {
                    return m_lstSpreads[SpreadID];
                }
            }

            return null;
        }

        /// <summary>
        /// With no spreads nothing runs and no batch events are sent. A forced refresh processes
        /// spreads one at a time with every value marked dirty; otherwise spreads are processed in
        /// parallel while both collection locks are held. The finally block clears the force flag
        /// and sends batch end even after an exception.
        /// </summary>
        public void Refresh(bool ForceRefresh = false)
        {
            if (m_lstSpreads.Count() == 0)
                return;

            try
            {
                if (ForceRefresh)
                    _forceRefresh = true;

                FireOnBatch(true);

                lock (m_lstSpreads)
                {
                    lock (m_lstHandlers)
                    {
                        if(ForceRefresh)
                        { 
                            foreach (var s in m_lstSpreads.Values)
                            {
                                Refresh(s);
                            }
                        }
                        else
                        { 
                            Parallel.ForEach(m_lstSpreads.Values,
                                (s) =>
                                {
                                    Refresh(s);
                                });
                        }
                    }
                }                
            }
            catch (Exception e)
            {
                LogHelper.For(this).Error("Exception", e);
            }
            finally
            {
                _forceRefresh = false;
                FireOnBatch(false);
            }
        }

        /// <summary>
        /// The UseMidPoint default is synced on every IUseMidPrice handler, inactive ones included,
        /// because that check comes before the Active test. FireUpdate is called at most once per
        /// spread, after all handlers have run.
        /// </summary>
        public void Refresh(ISpreadWithValues s)
        {
            bool Updated = false;
            foreach (var h in m_lstHandlers.Values)
            {
                if ((h is IUseMidPrice) && (this.UseMidPoint != h.GetDefault<bool>("UseMidPoint")))
                {
                    h.SetDefault<bool>("UseMidPoint", this.UseMidPoint);
                }

                if (!h.Active)
                    continue;

                try
                {
                    NVP newValue = h.Process(s);

                    NVP lastValue;
                    if (s.Values.TryGetValue(h.FieldName, out lastValue))
                    {
                        // Dirty is cleared before Assign so that, unless the pass is forced, it
                        // reflects only what Assign sets for this pass.
                        lastValue.Dirty = false;
                        lastValue.Assign(newValue);

                        if (_forceRefresh)
                            lastValue.Dirty = true;

                        if (lastValue.Dirty)
                            Updated = true;
                    }
                    else
                    {
                        lock (s.Values)
                        {
                            // A field computed for the first time is stored as a new entry and
                            // always counts as an update, whatever its Dirty flag.
                            s.Values[h.FieldName] = newValue;
                            Updated = true;
                        }
                    }
                }
                catch (Exception e)
                {
                   // A failing handler leaves a null value under its field name and still triggers
                   // an update, so listeners see the field cleared rather than stale.
                   s.Values[h.FieldName] = new NVP(h.FieldName, null);
                   Updated = true;
                   LogHelper.For(this).Error("Exception in Market Data", e);
                }
            }

            if (Updated)
                FireUpdate(s);
        }
    }
}
