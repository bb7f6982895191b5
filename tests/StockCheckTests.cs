/*
 * xUnit tests that drive the module or its checker against a local HTTP server that stands in for
 * the shop, with a temporary SQLite file as the store. xUnit builds a new instance of the class
 * for each test, so each test gets its own database, listener and copy of the page. Each test adds
 * tasks pointing at the server, runs a pass with Tick or ProcessTasks, then edits the page field
 * and runs another pass to check how changes are recorded. Dispose stops the listener and deletes
 * the database file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using ModuleShared;
using ProductStockCheckerModule;
using Xunit;

public class StockCheckTests : IDisposable
{
    /// <summary>
    /// GetTempFileName creates an empty file, which SQLite opens as a fresh database.
    /// </summary>
    private readonly string dbPath = Path.GetTempFileName();
    private readonly SQLiteDataStore store;
    private readonly HttpListener shop = new HttpListener();
    private readonly string url;
    /// <summary>
    /// Not readonly: tests replace text in it between passes, and the server reads the field on
    /// each request, so the next fetch sees the edit.
    /// </summary>
    private string page = File.ReadAllText("listing.html");

    public StockCheckTests()
    {
        store = new SQLiteDataStore(dbPath);
        // Port 0 lets the OS pick a free port; that listener is stopped at once so HttpListener
        // can bind the same port.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        url = $"http://localhost:{((IPEndPoint)free.LocalEndpoint).Port}/";
        free.Stop();
        shop.Prefixes.Add(url);
        shop.Start();
        // Answers every request with the current page, whatever path is asked for.
        Task.Run(async () =>
        {
            while (shop.IsListening)
            {
                var context = await shop.GetContextAsync();
                context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(page));
                context.Response.Close();
            }
        });
    }

    public void Dispose()
    {
        shop.Stop();
        File.Delete(dbPath);
    }

    private ModuleMain Load(out IApplicationWrapper application, out WebMethodsBase api)
    {
        var module = new ModuleMain(null, null, default, null, null, null, store);
        module.Init(out application, out api);
        module.PostInit();
        return module;
    }

    private void AddTask(string taskUrl)
    {
        // No Source is set, so the task keeps the enum's default value.
        store.Add(new StockCheckTask { StockCheckURL = taskUrl, Description = taskUrl, CultureCode = "en-GB" });
    }

    private Dictionary<string, StockCheckHistory> LatestHistory()
    {
        // Keyed by description, so two items with the same description would make ToDictionary
        // throw; Last takes the final entry of each item's history list.
        return store.Get<StockCheckItem>().ToDictionary(i => i.Descripton, i => i.History.Last());
    }

    [Fact]
    public void InitHandsBackTheApplicationAndRegistersTheRecords()
    {
        Load(out var application, out var api);

        var app = Assert.IsType<AppWrapper>(application);
        Assert.Equal(("Product Stock Checker", "PSCMonitor"), (app.ApplicationName, app.ModuleName));
        Assert.Equal("WebMethods", api.GetType().Name);
        // Reading the history table succeeds only if the module registered it, and it must still
        // be empty before any Tick.
        Assert.Empty(store.Get<StockCheckHistory>());
    }

    [Fact]
    public void TickStoresTheListedProductsThenRecordsTheirChanges()
    {
        var module = Load(out _, out _);
        AddTask(url);

        module.Tick(null, EventArgs.Empty);
        // Each item becomes one string so whole rows compare at once; Single also asserts exactly
        // one history entry per item after the first pass.
        var items = store.Get<StockCheckItem>().Select(i =>
            $"{i.VendorProductId}|{i.Descripton}|{i.ProductURL}|{i.ImageURL}|{i.LastPrice:0.00}|{i.LastAvailability}|{i.History.Single().Event}");
        Assert.Equal(new[]
        {
            "10001|SAMSUNG 55 inch QLED TV|/products/samsung-qled-10001.html|/img/10001.jpg|499.00|True|Create",
            "10002|LG 65 inch OLED TV|/products/lg-oled-10002.html|/img/10002.webp|1299.99|False|Create"
        }, items);

        // After these edits the test expects a PriceChange from 499 to 449 for the Samsung and an
        // AvailabilityChange from false to true for the LG.
        page = page.Replace("£499.00", "£449.00").Replace("class=\"unavailable\"", "class=\"available\"");
        module.Tick(null, EventArgs.Empty);
        // The second pass must update the two existing items, not add new ones.
        Assert.Equal(2, store.Get<StockCheckItem>().Count());
        var history = LatestHistory();
        var priced = history["SAMSUNG 55 inch QLED TV"];
        Assert.Equal((HistoryEvent.PriceChange, 499m, 449m), (priced.Event, priced.OldPrice, priced.Price));
        var restocked = history["LG 65 inch OLED TV"];
        Assert.Equal((HistoryEvent.AvailabilityChange, false, true),
            (restocked.Event, restocked.OldAvailable, restocked.Available));
    }

    [Fact]
    public void StockStatusChangeIsRaisedOnceForEachChangeAndNotForNoChange()
    {
        var checker = new StockChecker(store, null, null);
        AddTask(url);
        var raised = new List<StockCheckHistory>();
        // This handler throws before the next one runs, so the count below also shows that one
        // failing subscriber does not stop the others.
        checker.StockStatusChange += (sender, e) => throw new InvalidOperationException();
        checker.StockStatusChange += (sender, e) => raised.Add(e.Value);

        checker.ProcessTasks();
        Assert.Equal(2, raised.Count);

        raised.Clear();
        page = page.Replace("£499.00", "£449.00");
        checker.ProcessTasks();
        var change = Assert.Single(raised);
        Assert.Equal(("10001", HistoryEvent.PriceChange), (change.Item.VendorProductId, change.Event));
        // The unchanged product still gets a NoChange history entry, but no event is raised for
        // it.
        Assert.Equal(HistoryEvent.NoChange, LatestHistory()["LG 65 inch OLED TV"].Event);
    }

    [Fact]
    public void AProductUnderANewIdWithTheSameDescriptionIsMatched()
    {
        var module = Load(out _, out _);
        AddTask(url);
        module.Tick(null, EventArgs.Empty);

        // Only the id changes; the count staying at 2 and the NoChange entry show the product is
        // matched by its description.
        page = page.Replace("\"10001\"", "\"20001\"");
        module.Tick(null, EventArgs.Empty);

        Assert.Equal(2, store.Get<StockCheckItem>().Count());
        Assert.Equal(HistoryEvent.NoChange, LatestHistory()["SAMSUNG 55 inch QLED TV"].Event);
    }

    [Fact]
    public void ATaskWhosePageCannotBeFetchedIsSkippedAndTheOthersAreChecked()
    {
        var module = Load(out _, out _);
        // Port 1 on localhost is an address where the test expects no server to answer.
        AddTask("http://localhost:1/listing.html");
        AddTask(url);

        module.Tick(null, EventArgs.Empty);

        var checkedTask = store.Get<StockCheckTask>().Single(t => t.StockCheckURL == url);
        // Both stored items belong to the reachable task, so the failed fetch added nothing and
        // did not stop the next task.
        Assert.Equal(new[] { checkedTask.Id, checkedTask.Id }, store.Get<StockCheckItem>().Select(i => i.TaskId));
    }
}
