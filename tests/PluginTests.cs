/*
 * Unit tests of the plug-in's conversions between CTP fields and the platform's types (order
 * status, time condition, action time, ticks and input orders), and of its demo-server address
 * setting, exchange lookup and symbol registration. No front is involved: each test builds the
 * fields or a CtpProvider directly. The constructor starts the platform from symbols.json for
 * every test instance, so instruments such as rb2405, SR409 and if2406 can be resolved.
 */
using System;
using System.IO;
using System.Linq;
using Neo.Api;
using Neo.Api.Trading;
using Neo.Common.Entities;
using Neo.Plugin.Ctp.Api.Providers;
using Neo.Plugin.Ctp.Helpers;
using Neo.Plugin.Ctp.Imp.Providers;
using NeoCtp;
using Xunit;

namespace Neo.Plugin.Ctp.Tests;

public class PluginTests
{
    public PluginTests() => Platform.Start(Path.Combine(AppContext.BaseDirectory, "symbols.json"));

    [Fact]
    public void Order_status_maps_four_statuses_and_unknown_only_while_insert_submitted()
    {
        // Only InsertSubmitted is accepted as the submit status; the cast value 1 has no member in
        // this enum and throws, as does order status 99. Unknown maps to Created.
        var submitted = TThostFtdcOrderSubmitStatusType.TThostFtdcOrderSubmitStatusType_InsertSubmitted;
        Assert.Equal(EOrderStatus.Filled, submitted.ToNeo(TThostFtdcOrderStatusType.TThostFtdcOrderStatusType_AllTraded));
        Assert.Equal(EOrderStatus.Running, submitted.ToNeo(TThostFtdcOrderStatusType.TThostFtdcOrderStatusType_PartTradedQueueing));
        // NoTradeQueueing gives Created, not Running; Running is expected only once some volume
        // has traded.
        Assert.Equal(EOrderStatus.Created, submitted.ToNeo(TThostFtdcOrderStatusType.TThostFtdcOrderStatusType_NoTradeQueueing));
        Assert.Equal(EOrderStatus.Cancelled, submitted.ToNeo(TThostFtdcOrderStatusType.TThostFtdcOrderStatusType_Canceled));
        Assert.Equal(EOrderStatus.Created, submitted.ToNeo(TThostFtdcOrderStatusType.TThostFtdcOrderStatusType_Unknown));
        Assert.Throws<ArgumentException>(() => ((TThostFtdcOrderSubmitStatusType)1).ToNeo(TThostFtdcOrderStatusType.TThostFtdcOrderStatusType_Unknown));
        Assert.Throws<ArgumentException>(() => submitted.ToNeo((TThostFtdcOrderStatusType)99));
    }

    [Fact]
    public void Time_condition_reads_back_as_sent()
    {
        // FOK is left out because it is sent as IOC with the CV volume condition (see the
        // input-order test), so the time condition alone cannot tell it from IOC.
        foreach (var tif in new[] { ETIF.IOC, ETIF.Day })
            Assert.Equal(tif, tif.ToCtp().ToNeo());
    }

    [Fact]
    public void Action_datetime_joins_day_time_and_milliseconds_and_rejects_a_malformed_day()
    {
        // For SHFE the first day argument is used as it is, even though the second is the
        // following Monday; when milliseconds are left out, as in the next call, they are 0.
        Assert.Equal(new DateTime(2024, 1, 5, 21, 30, 15, 500), CtpHelper.ToActionDatetime(EExchange.SHFE, "20240105", "20240108", "21:30:15", 500));
        // DCE gives the trading day as the action day at night: Monday's night session ran on Friday.
        Assert.Equal(new DateTime(2024, 1, 5, 21, 30, 15), CtpHelper.ToActionDatetime(EExchange.DCE, "20240108", "20240108", "21:30:15"));
        // A day written with dashes throws FormatException, so days must be in yyyyMMdd digits.
        Assert.Throws<FormatException>(() => CtpHelper.ToActionDatetime(EExchange.SHFE, "2024-01-05", "20240105", "21:30:15"));
    }

    [Fact]
    public void Tick_prices_are_rounded_to_the_symbol_digits_with_five_levels_or_one()
    {
        var provider = new CtpProvider();
        var field = new CThostFtdcDepthMarketDataField
        {
            InstrumentID = "if2406", ActionDay = "20240105", TradingDay = "20240105", UpdateTime = "09:45:01", UpdateMillisec = 200,
            LastPrice = 3521.24, BidPrice1 = 3521.16, BidPrice2 = 3521, BidPrice5 = 3520.44, AskPrice1 = 3521.38
        };
        // Prices are rounded to if2406's one decimal: 3521.24 to 3521.2, 3520.44 to 3520.4,
        // 3521.38 to 3521.4, and bid 3521.16 to 3521.2.
        var tick = field.ToNeo(provider);
        Assert.Equal(EExchange.CFFEX, tick.SymbolInfo.Exchange);
        Assert.Equal(new DateTime(2024, 1, 5, 9, 45, 1, 200), tick.Time);
        Assert.Equal(3521.2, tick.Last);
        // Five bid levels are expected even though levels 3 and 4 are left at 0.
        Assert.Equal(5, tick.BidLevels.Length);
        Assert.Equal(3520.4, tick.BidLevels[4].Price);
        Assert.Equal(3521.4, tick.AskLevels[0].Price);

        // Setting only BidPrice2 to double.MaxValue leaves one level on both sides, bids and asks
        // alike.
        field.BidPrice2 = double.MaxValue;
        tick = field.ToNeo(provider);
        Assert.Equal(1, tick.BidDepth);
        Assert.Equal(3521.2, Assert.Single(tick.BidLevels).Price);
        Assert.Single(tick.AskLevels);
    }

    [Fact]
    public void Order_info_becomes_an_input_order_in_the_exchange_case_price_type_and_time_condition()
    {
        var provider = new CtpProvider();
        var order = new LimitOrderInfo
        {
            Contract = "RB2405".ToNeoSymbolContract(provider), OpenClose = EOpenClose.Close, Quantity = 3,
            Direction = ETradeDirection.Short, Tif = ETIF.FOK, OrderType = EOrderType.Limit, Price = 3525
        }.ToCtp();
        // RB2405 is sent lower-case as rb2405, while SR409 below keeps its upper case, so the
        // instrument's case depends on the exchange. Short becomes Sell, and FOK becomes IOC with
        // CV.
        Assert.Equal("rb2405", order.InstrumentID);
        Assert.Equal(3525, order.LimitPrice);
        Assert.Equal(3, order.VolumeTotalOriginal);
        Assert.Equal(TThostFtdcDirectionType.Sell, order.Direction);
        Assert.Equal(TThostFtdcOffsetFlagType.TThostFtdcOffsetFlagType_Close, order.CombOffsetFlag);
        Assert.Equal(TThostFtdcTimeConditionType.TThostFtdcTimeConditionType_IOC, order.TimeCondition);
        Assert.Equal(TThostFtdcVolumeConditionType.TThostFtdcVolumeConditionType_CV, order.VolumeCondition);
        Assert.Equal(TThostFtdcOrderPriceTypeType.TThostFtdcOrderPriceTypeType_LimitPrice, order.OrderPriceType);

        order = new OrderInfo
        {
            Contract = "SR409".ToNeoSymbolContract(provider), Quantity = 1, Tif = ETIF.Day, OrderType = EOrderType.Market
        }.ToCtp();
        Assert.Equal("SR409", order.InstrumentID);
        // A market order is sent with AnyPrice, and a Day order with the AV volume condition.
        Assert.Equal(TThostFtdcOrderPriceTypeType.TThostFtdcOrderPriceTypeType_AnyPrice, order.OrderPriceType);
        Assert.Equal(TThostFtdcVolumeConditionType.TThostFtdcVolumeConditionType_AV, order.VolumeCondition);
    }

    [Fact]
    public void Demo_server_fills_both_addresses_once_and_No_keeps_them()
    {
        var provider = new CtpProvider { MdFrontAddr = "tcp://127.0.0.1:41213", TdFrontAddr = "tcp://127.0.0.1:41205" };
        // Choosing Demo1 replaces both hand-set addresses with two different ones, and choosing
        // Demo24 replaces them again.
        provider.DemoServer = ECtpDemoServer.Demo1;
        var (md1, td1) = (provider.MdFrontAddr, provider.TdFrontAddr);
        Assert.NotEqual("tcp://127.0.0.1:41213", md1);
        Assert.NotEqual(md1, td1);
        provider.DemoServer = ECtpDemoServer.Demo24;
        Assert.NotEqual(md1, provider.MdFrontAddr);
        Assert.NotEqual(td1, provider.TdFrontAddr);

        provider.MdFrontAddr = "tcp://127.0.0.1:41213";
        // Choosing Demo24 again after the Md address was set by hand leaves that address alone,
        // and No overwrites neither address.
        provider.DemoServer = ECtpDemoServer.Demo24;
        Assert.Equal("tcp://127.0.0.1:41213", provider.MdFrontAddr);
        provider.TdFrontAddr = "tcp://127.0.0.1:41205";
        provider.DemoServer = ECtpDemoServer.No;
        Assert.Equal(("tcp://127.0.0.1:41213", "tcp://127.0.0.1:41205"), (provider.MdFrontAddr, provider.TdFrontAddr));
    }

    [Fact]
    public void Exchange_is_found_whatever_the_case_and_Unknown_otherwise()
    {
        var provider = new CtpProvider();
        // The lookup ignores case (rb2405 lower-case, SR409 upper-case); an instrument that is not
        // registered gives Unknown.
        Assert.Equal(EExchange.SHFE, provider.GetExchangeByInstrument("rb2405"));
        Assert.Equal(EExchange.CZCE, provider.GetExchangeByInstrument("SR409"));
        Assert.Equal(EExchange.Unknown, provider.GetExchangeByInstrument("zz9999"));
    }

    [Fact]
    public void Creating_the_provider_registers_only_the_SHFE_to_INE_futures()
    {
        var provider = new CtpProvider(null, new UserProviderEntity(), null);
        // Order() sorts the codes, so the order in which the symbols were registered does not
        // matter; the five expected codes are all upper-case.
        Assert.Equal(new[] { "IF2406", "M2409", "RB2405", "SC2406", "SR409" }, provider.SymbolInfos_.Values.Select(s => s.Code).Order());
    }
}
