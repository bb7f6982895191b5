/*
 * Plugs a web stock checker into the host's module system. ModuleMain builds one StockChecker over
 * the host data store in Init and gives that same instance to WebMethods, while a do-nothing
 * AppWrapper fills the application slot. Each Tick then calls ProcessTasks. For every stored
 * StockCheckTask, the checker downloads the task's page and scrapes product articles into
 * StockCheckItem objects. It matches each one to the task's stored items by vendor id, then by
 * description. Every result becomes a StockCheckHistory row with HistoryEvent flags, and entries
 * with a non-zero flag are raised through StockStatusChange.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using HtmlAgilityPack;
using ModuleShared;
using SQLite;
using SQLiteNetExtensions.Attributes;

namespace ProductStockCheckerModule
{
    /// <summary>
    /// Fills the host's application interfaces without any process behind them: every lifecycle and
    /// console method throws NotSupportedException, and the user list stays empty with MaxUsers
    /// fixed at 0.
    /// </summary>
    public class AppWrapper : AppServerBase, IApplicationWrapper, IHasReadableConsole, IHasSimpleUserList, IHasWriteableConsole
    {
        public string ApplicationName => "Product Stock Checker";
        public string ModuleName => "PSCMonitor";
        public override string ModuleAuthor => "CaldaNix Limited";
        public string BaseDirectory { get; set; }

        public AppWrapper() : base(null)
        {
        }

        public void Kill()
        {
            throw new NotSupportedException();
        }

        public void Restart()
        {
            throw new NotSupportedException();
        }

        public ActionResult Sleep()
        {
            throw new NotSupportedException();
        }

        public ActionResult Start()
        {
            throw new NotSupportedException();
        }

        public void Stop()
        {
            throw new NotSupportedException();
        }

        public RunningTask Update()
        {
            throw new NotSupportedException();
        }

        public void WriteLine(string message)
        {
            throw new NotSupportedException();
        }

        public event EventHandler<UserEventArgs> UserJoins;
        public event EventHandler<UserEventArgs> UserLeaves;
        public int MaxUsers => 0;
        public List<SimpleUser> Users { get; } = new List<SimpleUser>();
    }

    /// <summary>
    /// Host entry point. The constructor only stores the injected services, and the checker does
    /// not exist until Init runs.
    /// </summary>
    public class ModuleMain : AppModule, IUpdateInterval
    {
        private readonly ILogger log;
        private readonly IConfigSerializer config;
        private readonly SupportedOS currentPlatform;
        private readonly IRunningTasksManager taskManager;
        public override bool HasFrontendContent => false;
        private readonly IDataStoreProvider datastore;

        public override IEnumerable<SettingStore> SettingStores { get; } = Enumerable.Empty<SettingStore>();

        private StockChecker sc;

        public IPluginMessagePusher Message { get; }
        public IFeatureManager Features { get; }


        public ModuleMain(ILogger log, IConfigSerializer config, SupportedOS currentPlatform,
            IRunningTasksManager taskManager,
            IPluginMessagePusher Message,
            IFeatureManager Features,
            IDataStoreProvider datastore)
        {
            this.log = log;
            this.config = config;
            this.currentPlatform = currentPlatform;
            this.taskManager = taskManager;
            this.Message = Message;
            this.Features = Features;
            this.datastore = datastore;
        }

        /// <summary>
        /// One StockChecker is shared by the timer path (Tick) and the web API. Its constructor
        /// registers the record types before any task is read.
        /// </summary>
        public override void Init(out IApplicationWrapper Application, out WebMethodsBase APIMethods)
        {
            sc = new StockChecker(datastore, log, Message);
            Application = new AppWrapper();
            APIMethods = new WebMethods(sc);
        }

        public override void PostInit()
        {
        }


        /// <summary>
        /// The null-conditional call makes a tick that arrives before Init a no-op. Otherwise the
        /// tick lasts until ProcessTasks returns.
        /// </summary>
        public void Tick(object sender, EventArgs e)
        {
            sc?.ProcessTasks();
        }
    }

    /// <summary>
    /// One product listing found on a task's page. The Last* properties hold the values from the
    /// most recent scrape and are what the next check compares against.
    /// </summary>
    [Serializable]
    [Table("StockCheckItems")]
    public class StockCheckItem
    {
        [PrimaryKey]
        [AutoIncrement]
        public int Id { get; set; }

        public string VendorProductId { get; set; }

        public string Descripton { get; set; }

        public string ProductURL { get; set; }

        public string ImageURL { get; set; }

        public decimal LastPrice { get; set; }

        public DateTime? LastChecked { get; set; }

        /// <summary>
        /// Only moves forward on checks that find the item available, so it keeps the time of the
        /// last available sighting, or null if the item was never seen available.
        /// </summary>
        public DateTime? LastSeenAvailable { get; set; }

        public int LastQuantityAvailable { get; set; }

        public bool LastAvailability { get; set; }

        [OneToMany] public List<StockCheckHistory> History { get; set; }

        [ForeignKey(typeof(StockCheckTask))] public int TaskId { get; set; }

        [ManyToOne] public StockCheckTask Task { get; set; }

        public override string ToString()
        {
            return Descripton;
        }
    }

    /// <summary>
    /// Written once per listing per successful check, including checks where nothing changed. The
    /// Old* properties stay 0/false for a newly created item.
    /// </summary>
    [Serializable]
    [Table("StockCheckHistory")]
    public class StockCheckHistory
    {
        [PrimaryKey]
        [AutoIncrement]
        public int Id { get; set; }

        public DateTime? Timestamp { get; set; }

        public int QuantityAvailable { get; set; }

        public int OldQuantity { get; set; }

        public bool Available { get; set; }

        public bool OldAvailable { get; set; }

        public decimal Price { get; set; }

        public decimal OldPrice { get; set; }

        /// <summary>
        /// Shared by every entry produced by the same task run, because it is measured once per
        /// page.
        /// </summary>
        public int CheckTimeMs { get; set; }

        public HistoryEvent Event { get; set; }

        [ForeignKey(typeof(StockCheckItem))] public int ItemId { get; set; }

        [ManyToOne] public StockCheckItem Item { get; set; }
    }

    /// <summary>
    /// A page to scrape. CultureCode is passed to GetCultureInfo for price parsing, so a name it
    /// cannot resolve makes the task's run end in the catch and produce no entries.
    /// </summary>
    [Serializable]
    [Table("StockCheckTasks")]
    public class StockCheckTask
    {
        [PrimaryKey]
        [AutoIncrement]
        public int Id { get; set; }

        public string Description { get; set; }
        public StockCheckSources Source { get; set; }
        public string StockCheckURL { get; set; }
        public string CultureCode { get; set; }
        public int MaxPrice { get; set; }
        public string RequireKeywords { get; set; }
        public string IgnoreKeywords { get; set; }

        public DateTime? LastChecked { get; set; }
        public DateTime? LastInStock { get; set; }
        public int LastStatus { get; set; }

        [OneToMany] public List<StockCheckItem> Items { get; set; }
    }

    public class StockChecker
    {
        private readonly IDataStoreProvider datastore;
        private readonly ILogger log;
        private readonly IPluginMessagePusher messages;
        private readonly HttpClient client;

        /// <summary>
        /// Queries the data store on every access rather than caching the task list.
        /// </summary>
        private IEnumerable<StockCheckTask> Tasks => datastore.Get<StockCheckTask>();

        public event EventHandler<EventArgs<StockCheckHistory>> StockStatusChange;

        public StockChecker(IDataStoreProvider datastore, ILogger log, IPluginMessagePusher messages)
        {
            datastore.RegisterRecordType<StockCheckTask>();
            datastore.RegisterRecordType<StockCheckItem>();
            datastore.RegisterRecordType<StockCheckHistory>();
            this.datastore = datastore;
            this.log = log;
            this.messages = messages;
            this.client = new HttpClient();
        }

        /// <summary>
        /// Tasks run concurrently. Each iteration unwraps its ProcessTask result with UnwrapTask
        /// and passes the entries to ProcessChanges on that same worker.
        /// </summary>
        public void ProcessTasks()
        {
            lock (Tasks)
            {
                Parallel.ForEach(Tasks, t => { ProcessChanges(ProcessTask(t).UnwrapTask()); });
            }
        }

        private void ProcessChanges(IEnumerable<StockCheckHistory> changes)
        {
            // Create is 1, so newly found items pass this filter alongside price, availability and
            // stock-level changes. Only NoChange (0) entries are held back.
            foreach (var e in changes.Where(c => c.Event != HistoryEvent.NoChange))
            {
                StockStatusChange?.InvokeSafe(this, new EventArgs<StockCheckHistory>(e));
            }
        }

        private async Task<IEnumerable<StockCheckHistory>> ProcessTask(StockCheckTask t)
        {
            try
            {
                // The timestamp is taken before the request so that requestTime below can be
                // measured from it.
                t.LastChecked = DateTime.UtcNow;
                var result = await client.GetStringAsync(t.StockCheckURL);

                // GetAllListings is an iterator, so no HTML is loaded or parsed until the foreach
                // below enumerates it.
                var foundItems = GetAllListings(result, t);
                // Because of that deferral, this covers roughly the download alone. For example, a
                // start at 12:00:00.000 and this line at 12:00:01.250 gives 1250.
                var requestTime = (int) DateTime.UtcNow.Subtract(t.LastChecked.Value).TotalMilliseconds;
                var rv = new List<StockCheckHistory>();
                foreach (var item in foundItems)
                {
                    // Vendor id is tried first and description second. If t.Items is null, every
                    // listing is treated as new.
                    var storedItem = t.Items?.FirstOrDefault(e => e.VendorProductId == item.VendorProductId) ??
                                     t.Items?.FirstOrDefault(e => e.Descripton == item.Descripton);

                    // Starts as Create and is reset to NoChange for a matched item before the
                    // change flags are OR-ed in. For example, price 199.99→179.99 together with
                    // availability false→true gives PriceChange|AvailabilityChange = 6.
                    HistoryEvent events = HistoryEvent.Create;
                    int oldQuantity = 0;
                    decimal oldPrice = 0;
                    bool oldAvailable = false;

                    if (storedItem != null)
                    {
                        events = HistoryEvent.NoChange;
                        oldQuantity = storedItem.LastQuantityAvailable;
                        oldPrice = storedItem.LastPrice;
                        oldAvailable = storedItem.LastAvailability;

                        if (storedItem.LastPrice != item.LastPrice)
                        {
                            events |= HistoryEvent.PriceChange;
                        }

                        if (storedItem.LastAvailability != item.LastAvailability)
                        {
                            events |= HistoryEvent.AvailabilityChange;
                        }

                        if (storedItem.LastQuantityAvailable != item.LastQuantityAvailable)
                        {
                            events |= HistoryEvent.StockLevelChange;
                        }

                        storedItem.LastPrice = item.LastPrice;
                        storedItem.LastAvailability = item.LastAvailability;
                        storedItem.LastQuantityAvailable = item.LastQuantityAvailable;
                        storedItem.LastChecked = DateTime.UtcNow;
                        storedItem.LastSeenAvailable =
                            item.LastAvailability ? storedItem.LastChecked : storedItem.LastSeenAvailable;
                        storedItem.ImageURL = item.ImageURL;
                        // The description is overwritten with the scraped text, so a later
                        // description-based match uses the newest wording.
                        storedItem.Descripton = item.Descripton;

                        datastore.Update(storedItem);
                    }
                    else
                    {
                        // The scraped object itself is stored and linked to the task. The old
                        // values stay at their 0/false defaults.
                        storedItem = item;
                        storedItem.History = new List<StockCheckHistory>();
                        storedItem.TaskId = t.Id;
                        storedItem.Task = t;
                        datastore.Add(storedItem);
                    }

                    // Current values are read from storedItem after the update or insert above, so
                    // they equal the freshly scraped ones.
                    var historyEntry = new StockCheckHistory
                    {
                        Available = storedItem.LastAvailability,
                        OldAvailable = oldAvailable,
                        CheckTimeMs = requestTime,
                        Event = events,
                        Item = storedItem,
                        Price = storedItem.LastPrice,
                        OldPrice = oldPrice,
                        QuantityAvailable = storedItem.LastQuantityAvailable,
                        OldQuantity = oldQuantity,
                        Timestamp = DateTime.UtcNow
                    };
                    // Stored and returned whatever the flags are. Filtering happens only in
                    // ProcessChanges.
                    datastore.Add(historyEntry);
                    rv.Add(historyEntry);
                }

                return rv;
            }
            catch (System.Net.WebException)
            {
                // Any failure, whether in the download or in scraping, ends this task with no
                // entries and leaves the other parallel tasks running. Items and history rows
                // written earlier in the loop stay in the store.
                return Enumerable.Empty<StockCheckHistory>();
            }
            catch (Exception)
            {
                return Enumerable.Empty<StockCheckHistory>();
            }
        }


        /// <summary>
        /// Expects this markup: article.product, then div.productWrapper, then header.productTitle
        /// with a link. Prices sit in div.productPrices, holding strong.price, a div with
        /// data-productid, and ul.prd-channels. A listing missing one of these throws, which stops
        /// enumeration and sends ProcessTask to its catch.
        /// </summary>
        private IEnumerable<StockCheckItem> GetAllListings(string pageString, StockCheckTask task)
        {
            HtmlDocument document = new HtmlDocument();
            document.LoadHtml(pageString);
            // NumberStyles.Currency with this culture lets symbols and group separators parse. For
            // example, "£1,299.00" under en-GB becomes 1299.00.
            var culture = System.Globalization.CultureInfo.GetCultureInfo(task.CultureCode);
            foreach (var node in document.DocumentNode.Descendants("article").Where(d =>
                d.HasClass("product")))
            {
                var p = new StockCheckItem();
                var wrapper = node.Descendants("div").FirstOrDefault(d => d.HasClass("productWrapper"));
                var heading = wrapper.Descendants("header").FirstOrDefault(d => d.HasClass("productTitle"));
                p.ProductURL = heading.Descendants("a").FirstOrDefault()
                    .GetAttributeValue("href", "");
                // Line breaks and indentation inside the heading are collapsed to single spaces,
                // e.g. "Laptop\n    15 inch" becomes "Laptop 15 inch", which keeps description
                // matching stable.
                p.Descripton = heading.InnerText.Trim().RegexReplace(@"\s+", " ");
                // GetAttributeValue returns "" rather than null when the attribute is missing, so
                // the source/srcset fallback is only reached when no img element exists at all.
                p.ImageURL = (wrapper.Descendants("img").FirstOrDefault()?.GetAttributeValue("src", "") ??
                              wrapper.Descendants("source").FirstOrDefault()
                                  ?.GetAttributeValue("srcset", "")) ?? "";

                var prices = node.Descendants("div").FirstOrDefault(d => d.HasClass("productPrices"));
                // An unparsable price leaves LastPrice at 0. Against a stored non-zero price, that
                // is recorded as a PriceChange.
                if (decimal.TryParse(prices.Descendants("strong").FirstOrDefault(n => n.HasClass("price")).InnerText.Trim(),
                    System.Globalization.NumberStyles.Currency, culture, out decimal price))
                p.LastPrice = price;
                p.VendorProductId = prices.Descendants("div").FirstOrDefault(n => n.GetDataAttribute("productid") != null)
                    .GetDataAttribute("productid").Value;
                // Availability comes solely from whether the first li in the channel list carries
                // the "available" class.
                p.LastAvailability = prices.Descendants("ul").FirstOrDefault(n => n.HasClass("prd-channels"))
                    .Descendants("li").FirstOrDefault().HasClass("available");


                yield return p;
            }
        }
    }

    /// <summary>
    /// Values are distinct bits so one check can combine several changes. NoChange is the empty
    /// set.
    /// </summary>
    [Flags]
    public enum HistoryEvent
    {
        NoChange = 0,
        Create = 1,
        PriceChange = 2,
        AvailabilityChange = 4,
        StockLevelChange = 8,

        Delete = 64
    }

    public enum StockCheckSources
    {
        [EnumDisplayName("Currys UK", "", "")]
        CurrysUK = 0
    }

    /// <summary>
    /// Holds the same StockChecker instance that Init passes to it.
    /// </summary>
    class WebMethods : WebMethodsBase
    {
        private readonly StockChecker sc;

        public WebMethods(StockChecker sc)
        {
            this.sc = sc;
        } 
    }
}
