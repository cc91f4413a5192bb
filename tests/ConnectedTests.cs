/*
 * Tests that connect a real CtpProvider over loopback to a Front built from front.json, after the
 * platform has been started from symbols.json. They cover the account load on connect, a
 * reconnect, tick subscriptions, live order and trade reports, failed connects and a disconnect.
 * The parsed JSON is the state the test and the front share: tests edit it, or pass copies of its
 * entries to Report, and then wait for the account to change. The account changes asynchronously,
 * so every check on it goes through Until, which polls on the platform's main thread. xUnit builds
 * a new instance for each test, so each test gets fresh data and its own front, which Dispose
 * stops.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CtpFront;
using Neo.Api.Providers;
using Neo.Common.App;
using Neo.Common.Entities;
using Neo.Common.MarketData;
using Neo.Plugin.Ctp.Imp.Providers;
using Neo.Plugin.Ctp.Imp.Trading;
using Newtonsoft.Json.Linq;
using NLog;
using Xunit;

namespace Neo.Plugin.Ctp.Tests;

/// <summary>CtpProvider as the platform joins it, against the front stand-in on free loopback ports.</summary>
public sealed class ConnectedTests : IDisposable
{
    /// <summary>
    /// The same JObject is passed to the Front, so later edits to it, such as the position volumes
    /// or the appended tick, change what the front serves on the next query.
    /// </summary>
    readonly JObject data_ = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "front.json")));
    readonly Front front_;

    public ConnectedTests()
    {
        Platform.Start(Path.Combine(AppContext.BaseDirectory, "symbols.json"));
        // Port 0 only asks for any free port, so NewProvider takes the addresses from the started
        // front rather than from this JSON.
        data_["MdFrontAddr"] = data_["TdFrontAddr"] = "tcp://127.0.0.1:0";
        front_ = new Front(data_);
        front_.Start();
    }

    public void Dispose() => front_.Stop();

    /// <summary>
    /// Builds a provider that is not yet connected. BrokerID and UserID are fixed; only the
    /// password varies, and the wrong-password test overrides it.
    /// </summary>
    CtpProvider NewProvider(string password = "secret") => new(LogManager.GetLogger("test"), new UserProviderEntity(), null)
    {
        MdFrontAddr = front_.MdFrontAddr, TdFrontAddr = front_.TdFrontAddr, BrokerID = "9999", UserID = "123456", Password = password
    };

    /// <summary>Polls the condition on the platform's main thread, where live reports change the account.</summary>
    static async Task Until(Func<bool> condition)
    {
        // Checks first, then waits 50 ms between checks; the deadline assert can only fail after a
        // check has come out false more than 20 seconds in.
        for (var deadline = DateTime.UtcNow.AddSeconds(20); ; await Task.Delay(50))
        {
            var holds = false;
            NeoAppCommon.Instance.ExecuteInMainThread(() => holds = condition());
            if (holds) return;
            Assert.True(DateTime.UtcNow < deadline, "timed out");
        }
    }

    async Task<CtpTradingAccount> ConnectAndLoad(CtpProvider provider)
    {
        Assert.True(await provider.Connect());
        var account = (CtpTradingAccount)provider.MainTradingAccount;
        // Connect can return before the positions arrive, so the count of two (lots 20240104-T0
        // and 20240105-T1) serves as the sign that the load has finished.
        await Until(() => account.Positions.Count() == 2);
        return account;
    }

    [Fact]
    public async Task Connect_loads_the_account_orders_trades_and_position_details()
    {
        var provider = NewProvider();
        var account = await ConnectAndLoad(provider);
        Assert.Equal((1000250.5, 52300.0, 52300.0), (account.Equity, account.InitMargin, account.MaintainMargin));
        Assert.Equal(new[] { "1001" }, account.PendingOrders.Select(o => o.Id));
        Assert.Equal(new[] { "1002", "1003" }, account.HistoryOrders_.Select(o => o.Id));
        // Both loaded trades are linked to history order 1002, not just listed, so the
        // trade-to-order lookup works on the initial query.
        Assert.All(account.Trades_, t => Assert.Equal("1002", t.OpenOrder.Id));
        Assert.Equal(new[] { "T1", "T2" }, account.Trades_.Select(t => t.Id));
        // Position IDs join the open date and the trade ID, as in "20240104-T0".
        Assert.Equal(new[] { "20240104-T0", "20240105-T1" }, account.Positions.Cast<CtpPosition>().Select(p => p.ID));

        // A reconnect keeps the account, drops the lot closed since and takes the partly closed one's new volume.
        data_["PositionDetails"][0]["Volume"] = 0;
        data_["PositionDetails"][1]["Volume"] = 1;
        await provider.Disconnect();
        Assert.True(await provider.Connect());
        Assert.Same(account, provider.MainTradingAccount);
        // Waits for both the lot's removal and the other lot's new quantity of 1, since the reload
        // after the reconnect lands asynchronously.
        await Until(() => account.Positions.Count() == 1 && account.Positions.Single().Quantity == 1);
        Assert.Equal("20240105-T1", ((CtpPosition)account.Positions.Single()).ID);
        // The reconnect queries the trades again, yet T1 and T2 are not added twice.
        Assert.Equal(2, account.Trades_.Count);
    }

    [Fact]
    public async Task Subscribed_symbol_gets_rounded_ticks_until_unsubscribed_and_unknown_ones_are_dropped()
    {
        var provider = NewProvider();
        Assert.True(await provider.Connect());
        // zz2412 is not among the registered symbols; subscribing to it directly on Md makes the
        // front send its tick, which the provider must drop rather than fail on.
        data_["Ticks"].Last.AddAfterSelf(new JObject { ["InstrumentID"] = "zz2412", ["ActionDay"] = "20240105", ["UpdateTime"] = "09:45:01" });
        await provider.Md.SubMarketDataAsync(new[] { "zz2412" });
        var symbol = provider.GetSymbol(provider.SymbolInfos_.Values.Single(s => s.Code == "RB2405").Contract);
        var ticks = new List<Tick>();
        symbol.TickUpdated += (_, tick) => { lock (ticks) ticks.Add(tick); };

        await provider.DoSubscribe(symbol);
        await Until(() => ticks.Count >= 2);
        // The time joins ActionDay, UpdateTime and UpdateMillisec, here 2024-01-05 09:45:01 plus
        // 500 ms.
        Assert.Equal(new DateTime(2024, 1, 5, 9, 45, 1, 500), ticks[0].Time);
        Assert.Equal((3521.0, 3521.0, 3522.0), (ticks[0].Last, ticks[0].BidLevels[0].Price, ticks[0].AskLevels[0].Price));
        // Only one book level is expected, so depth beyond the first level is not filled from an
        // absent second level.
        Assert.Equal(1, ticks[0].BidDepth);
        Assert.Equal(3523, ticks[1].Last);

        await provider.DoSubscribe(symbol, false);
        // The 300 ms lets ticks already in flight arrive; after that, no new tick during 2.2 s
        // shows that the unsubscribe stopped the feed.
        await Task.Delay(300);
        var count = ticks.Count;
        await Task.Delay(2200);
        Assert.Equal(count, ticks.Count);
    }

    [Fact]
    public async Task Order_and_trade_reports_reach_the_account()
    {
        var account = await ConnectAndLoad(NewProvider());
        var order = (JObject)data_["Orders"][0].DeepClone();
        // Reporting pending order 1001 again as AllTraded with 2 lots traded must move it from the
        // pending list to the history list, as Filled and finished.
        order["OrderStatus"] = "TThostFtdcOrderStatusType_AllTraded";
        order["VolumeTraded"] = 2;
        front_.Report(order);
        await Until(() => account.HistoryOrders_.Any(o => o.Id == "1001"));
        Assert.Empty(account.PendingOrders);
        var filled = account.HistoryOrders_.Single(o => o.Id == "1001");
        Assert.Equal((Neo.Api.EOrderStatus.Filled, 2.0, true), (filled.Status, filled.Filled, filled.IsFinished));

        // The same JSON is sent again under a new OrderSysID, so 1004 arrives as a new order that
        // is still queueing and stays pending.
        order["OrderSysID"] = "1004";
        order["OrderStatus"] = "TThostFtdcOrderStatusType_PartTradedQueueing";
        front_.Report(order);
        // First seen already filled, and fill-or-kill.
        order["OrderSysID"] = "1005";
        order["OrderStatus"] = "TThostFtdcOrderStatusType_AllTraded";
        order["TimeCondition"] = "TThostFtdcTimeConditionType_IOC";
        order["VolumeCondition"] = "TThostFtdcVolumeConditionType_CV";
        front_.Report(order);
        // Five orders: 1001, 1002 and 1003 from the load, plus 1004 and 1005.
        await Until(() => account.AllOrders.Count() == 5);
        Assert.Equal("1004", account.PendingOrders.Single().Id);
        // IOC together with the CV volume condition reads back as FOK, which is the inverse of how
        // an FOK order is sent.
        Assert.Equal(Neo.Api.ETIF.FOK, account.HistoryOrders_.Single(o => o.Id == "1005").Tif);

        // T1 came with the query; its report again adds nothing.
        front_.Report((JObject)data_["Trades"][0]);

        // T3 names order 1001 by OrderSysID and must be linked to it.
        front_.Report(new JObject
        {
            ["TradeID"] = "T3", ["OrderSysID"] = "1001", ["InstrumentID"] = "rb2405", ["Volume"] = 2, ["Price"] = 3500,
            ["TradeDate"] = "20240105", ["TradingDay"] = "20240105", ["TradeTime"] = "09:50:00"
        });
        await Until(() => account.Trades_.Any(t => t.Id == "T3"));
        // Assert.Single proves that the repeated T1 report left a single T1.
        Assert.Single(account.Trades_, t => t.Id == "T1");
        Assert.Equal("1001", account.Trades_.Single(t => t.Id == "T3").OpenOrder.Id);
    }

    [Fact]
    public async Task Wrong_password_or_a_missing_front_fails_the_connect()
    {
        var provider = NewProvider("wrong");
        // A failed login leaves the provider Disconnected and the market-data side not logged in.
        Assert.False(await provider.Connect());
        Assert.Equal(EConnectionState.Disconnected, provider.ConnectionState);
        Assert.False(provider.Md.IsLogined);

        provider = NewProvider();
        front_.Stop();
        // With no front listening, Connect must return false.
        Assert.False(await provider.Connect());
    }

    [Fact]
    public async Task Disconnect_closes_both_fronts()
    {
        var provider = NewProvider();
        Assert.True(await provider.Connect());
        // Two sessions, one market-data and one trading. The front sees them open and close
        // asynchronously, so both counts are polled.
        await Until(() => front_.SessionCount == 2);
        await provider.Disconnect();
        Assert.Equal(EConnectionState.Disconnected, provider.ConnectionState);
        await Until(() => front_.SessionCount == 0);
    }
}
