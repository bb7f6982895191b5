// The start: does the host's part for the module (load, Init, PostInit, Tick every 30 seconds) and no more.
using System;
using System.Linq;
using System.Threading;
using ModuleShared;
using ProductStockCheckerModule;

if (args.Length == 0)
{
    Console.WriteLine("usage: <database file> [<listing page URL> <culture code>]");
    return;
}

var store = new SQLiteDataStore(args[0]);
// Every constructor argument except the data store is null or default, so the module here gets
// only the SQLite store to work with.
var module = new ModuleMain(null, null, default, null, null, null, store);
module.Init(out var application, out _);
module.PostInit();
Console.WriteLine(application.ApplicationName);

// A task is added only when both a URL and a culture code follow the database file; with just the
// file, Tick checks whatever tasks the file already holds.
if (args.Length > 2)
{
    // The source is always CurrysUK here, and the URL doubles as the task's description.
    store.Add(new StockCheckTask
    {
        Source = StockCheckSources.CurrysUK, StockCheckURL = args[1], Description = args[1], CultureCode = args[2]
    });
}

while (true)
{
    module.Tick(null, EventArgs.Empty);
    // Every stored item is printed on each pass, changed or not, with its newest history event.
    foreach (var item in store.Get<StockCheckItem>())
    {
        Console.WriteLine($"{item.VendorProductId}  {item.Descripton}  {item.LastPrice:0.00}  " +
                          $"{(item.LastAvailability ? "available" : "not available")}  {item.History.Last().Event}");
    }

    Thread.Sleep(TimeSpan.FromSeconds(30));
}
