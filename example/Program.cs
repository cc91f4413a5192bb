// Plays the trading platform's part for the plug-in, and no more:
// dotnet run --project example -- <md addr> <td addr> <broker> <user> <password> <instrument>...
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Autofac;
using Neo.Api.Symbols;
using Neo.Common.App;
using Neo.Common.Entities;
using Neo.Common.Symbols;
using Neo.Plugin.Ctp.Helpers;
using Neo.Plugin.Ctp.Imp.Providers;
using Neo.Plugin.Ctp.Imp.Trading;
using Newtonsoft.Json;
using NLog;

// Five arguments are needed. The instruments after them are optional, so with exactly five the
// program connects and shows the account but subscribes to nothing.
if (args.Length < 5)
{
    Console.WriteLine("usage: <md addr> <td addr> <broker> <user> <password> <instrument>...");
    // Exit codes are 2 for bad usage, 1 for a failed connect and 0 after a normal disconnect.
    return 2;
}
LogManager.Setup().LoadConfiguration(c => c.ForLogger().FilterMinLevel(LogLevel.Info).WriteToConsole());
// This has to run before the provider is created. symbols.json is read from beside the built
// program, not from the current directory.
Platform.Start(Path.Combine(AppContext.BaseDirectory, "symbols.json"));

var provider = new CtpProvider(LogManager.GetLogger("Ctp"), new UserProviderEntity(), null)
{
    MdFrontAddr = args[0], TdFrontAddr = args[1], BrokerID = args[2], UserID = args[3], Password = args[4]
};
if (!await provider.Connect())
{
    Console.WriteLine("connect failed: the front is not there or refused the login (see the log above)");
    return 1;
}

var account = provider.MainTradingAccount;
// With no main account, each value prints empty instead of throwing.
Console.WriteLine($"account {account?.AccountCode}: equity {account?.Equity}, margins {account?.InitMargin}/{account?.MaintainMargin}");
if (account != null)
{
    // The account loads its orders, trades and positions a second after the connect: print each as it arrives.
    Show(account.PendingOrders_, o => $"pending order {o.Id} {o.Status} filled {o.Filled}");
    Show(account.HistoryOrders_, o => $"history order {o.Id} {o.Status} filled {o.Filled}");
    Show(account.Trades_, t => $"trade {t.Id} of order {t.OpenOrder?.Id}: {t.Direction} {t.Quantity} @ {t.OpenPrice}");
    // A position of any type other than CtpPosition prints an empty ID.
    Show(account.Positions_, p => $"position {(p as CtpPosition)?.ID}: {p.Direction} {p.Quantity} @ {p.AvgPrice}");
}

foreach (var code in args.Skip(5))
{
    // GetSymbol gives null for a code whose symbol info the provider does not hold, so that code
    // is reported and skipped.
    if (provider.GetSymbol(code.ToNeoSymbolContract(provider)) is not { } symbol)
    {
        Console.WriteLine($"unknown instrument {code}");
        continue;
    }
    // The handler is attached before the subscribe, so no tick pushed after it is missed. It reads
    // level 0 of both books, so a tick with an empty bid or ask array makes it throw.
    symbol.TickUpdated += (_, t) =>
        Console.WriteLine($"tick {t.SymbolInfo.Code} {t.Time:yyyy-MM-dd HH:mm:ss.fff} last {t.Last} bid {t.BidLevels[0].Price} ask {t.AskLevels[0].Price}");
    await provider.DoSubscribe(symbol);
}

Console.ReadLine();
await provider.Disconnect();
Console.WriteLine("disconnected");
return 0;

// Only arriving items are printed: a removal or a reset carries no NewItems, so nothing is printed
// for it.
static void Show<T>(ObservableCollection<T> items, Func<T, string> describe) =>
    items.CollectionChanged += (_, e) => e.NewItems?.Cast<T>().ToList().ForEach(item => Console.WriteLine(describe(item)));

public static class Platform
{
    /// <summary>Fills the platform's symbol manager from a symbols.json and registers it before a provider is created.</summary>
    public static void Start(string symbolsPath)
    {
        var manager = new SymbolManager();
        // A later entry with the same ProviderWideId, compared without case, replaces an earlier
        // one.
        foreach (var info in JsonConvert.DeserializeObject<SymbolInfo[]>(File.ReadAllText(symbolsPath)))
            manager.SymbolInfos[info.Contract.ProviderWideId] = info;
        var builder = new ContainerBuilder();
        builder.RegisterInstance(manager).As<ISymbolManager>();
        NeoAppCommon.Instance.Container = builder.Build();
    }
}
