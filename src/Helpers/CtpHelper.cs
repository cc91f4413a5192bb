/*
 * Translates between the CTP API's enums and structs and Neo's trading and market-data types,
 * mostly as extension methods. Each conversion that needs an exchange or symbol identity takes an
 * ICtpProvider, whose GetExchangeByInstrument, Name and Id are passed into every SymbolContract
 * built here. Tick conversion chains several of these helpers: it builds the contract, resolves
 * symbol info from the application container, and stamps the time through ToActionDatetime. Order
 * conversion likewise combines the direction, offset, time-in-force and instrument-casing helpers
 * into one CTP input-order struct.
 */
using System;
using System.Runtime.CompilerServices;
using NeoCtp;
using Neo.Api;
using Neo.Api.Common;
using Neo.Api.MarketData;
using Neo.Api.Trading;
using Neo.Api.Symbols;
using Neo.Common;
using Neo.Common.App;
using Neo.Common.MarketData;
using Neo.Plugin.Ctp.Api.Providers;
using RLib.Base;
using Autofac;
using System.Globalization;

namespace Neo.Plugin.Ctp.Helpers;

public static class CtpHelper
{
    /// <summary>
    /// Only Buy and Sell are mapped; any other value throws SwitchExpressionException carrying that
    /// value.
    /// </summary>
    public static ETradeDirection ToNeo(this TThostFtdcDirectionType dir) => dir switch
    {
        TThostFtdcDirectionType.Buy => ETradeDirection.Long,
        TThostFtdcDirectionType.Sell => ETradeDirection.Short,
        _ => throw new SwitchExpressionException(dir)
    };
    public static TThostFtdcDirectionType ToCtp(this ETradeDirection dir) => dir switch
    {
        ETradeDirection.Long => TThostFtdcDirectionType.Buy,
        ETradeDirection.Short => TThostFtdcDirectionType.Sell,
        _ => throw new SwitchExpressionException(dir)
    };

    /// <summary>
    /// IOC and Day read back as sent. FOK goes out as IOC with the complete-volume condition (see
    /// ToCtp of an order), and CtpOrder reads it back from that condition.
    /// </summary>
    public static ETIF ToNeo(this TThostFtdcTimeConditionType tif) => tif switch
    {
        TThostFtdcTimeConditionType.TThostFtdcTimeConditionType_IOC => ETIF.IOC,
        TThostFtdcTimeConditionType.TThostFtdcTimeConditionType_GTC => ETIF.FOK,
        TThostFtdcTimeConditionType.TThostFtdcTimeConditionType_GFD => ETIF.Day,
        _ => throw new ArgumentException()
    };

    /// <summary>
    /// FOK and IOC both go out as the IOC time condition. The difference between them is carried
    /// only by the VolumeCondition that ToCtp of an OrderInfo sets.
    /// </summary>
    public static TThostFtdcTimeConditionType ToCtp(this ETIF tif) => tif switch
    {
        ETIF.IOC => TThostFtdcTimeConditionType.TThostFtdcTimeConditionType_IOC,
        ETIF.FOK => TThostFtdcTimeConditionType.TThostFtdcTimeConditionType_IOC,
        ETIF.Day => TThostFtdcTimeConditionType.TThostFtdcTimeConditionType_GFD,
        _ => throw new ArgumentException()
    };

    /// <summary>
    /// Only Long and Short position directions are accepted; anything else throws
    /// ArgumentException.
    /// </summary>
    public static ETradeDirection ToNeoDirection(this TThostFtdcPosiDirectionType dir) => dir switch
    {
        TThostFtdcPosiDirectionType.TThostFtdcPosiDirectionType_Long => ETradeDirection.Long,
        TThostFtdcPosiDirectionType.TThostFtdcPosiDirectionType_Short => ETradeDirection.Short,
        _ => throw new ArgumentException()
    };

    /// <summary>
    /// Unknown is accepted only together with InsertSubmitted, which maps to Created; any other
    /// submit status with Unknown throws. For known statuses, both not-queueing states map to
    /// Cancelled whether or not anything traded, since the order is no longer working.
    /// </summary>
    public static EOrderStatus ToNeo(this TThostFtdcOrderSubmitStatusType submitStatus, TThostFtdcOrderStatusType orderStatus)
    {
        if (orderStatus == TThostFtdcOrderStatusType.TThostFtdcOrderStatusType_Unknown)
        {
            if (submitStatus == TThostFtdcOrderSubmitStatusType.TThostFtdcOrderSubmitStatusType_InsertSubmitted)
                return EOrderStatus.Created;

            throw new ArgumentException();
        }

        return orderStatus switch
        {
            TThostFtdcOrderStatusType.TThostFtdcOrderStatusType_AllTraded => EOrderStatus.Filled,
            TThostFtdcOrderStatusType.TThostFtdcOrderStatusType_PartTradedQueueing => EOrderStatus.Running,
            TThostFtdcOrderStatusType.TThostFtdcOrderStatusType_NoTradeQueueing => EOrderStatus.Created,
            TThostFtdcOrderStatusType.TThostFtdcOrderStatusType_Canceled => EOrderStatus.Cancelled,
            TThostFtdcOrderStatusType.TThostFtdcOrderStatusType_PartTradedNotQueueing => EOrderStatus.Cancelled,
            TThostFtdcOrderStatusType.TThostFtdcOrderStatusType_NoTradeNotQueueing => EOrderStatus.Cancelled,
            _ => throw new ArgumentException()
        };
    }


    /// <summary>
    /// c结构体转化为Neo
    /// </summary>
    public static SymbolContract GetNeoSymbolContract(this CThostFtdcOrderField t, ICtpProvider provider)
    {
        // Every contract is built as a CNY future with a null third argument. Only the exchange
        // varies, and it comes from the provider's lookup of the instrument ID.
        return new SymbolContract(ESymbolType.Future, t.InstrumentID, null, 
            provider.GetExchangeByInstrument(t.InstrumentID), ECurrency.CNY, provider.Name, provider.Id);
    }

    /// <summary>
    /// CZCE and CFFEX list instruments in upper case, the other exchanges in lower case.
    /// </summary>
    public static string ToCtpInstrumentID(this SymbolContract contract) =>
        contract.Exchange is EExchange.CZCE or EExchange.CFFEX ? contract.Code.ToUpper() : contract.Code.ToLower();

    /// <summary>
    /// Builds the same future contract as the order-field overload, starting from a bare instrument
    /// ID.
    /// </summary>
    public static SymbolContract ToNeoSymbolContract(this string instrumentID, ICtpProvider provider)
    {
        return new SymbolContract(ESymbolType.Future, instrumentID, null,
                provider.GetExchangeByInstrument(instrumentID), ECurrency.CNY, provider.Name, provider.Id);
    }


    /// <summary>
    /// c结构体转化为Neo
    /// </summary>
    public static SymbolContract GetNeoSymbolContract(this CThostFtdcDepthMarketDataField t, ICtpProvider provider)
    {
        // Delegates to the string overload so both market-data and order paths build contracts
        // identically.
        return t.InstrumentID.ToNeoSymbolContract(provider);
    }

    public static DateTime ToCtpDate(this string date)
    {
        // Expects exactly eight digits such as a CTP trading day. Any other form makes ParseExact
        // throw FormatException.
        return DateTime.ParseExact(date, "yyyyMMdd", CultureInfo.InvariantCulture);
    }


    /// <summary>
    /// Example: on DCE, a tick at 21:05:00 whose trading day falls on a Monday becomes the
    /// preceding Friday at 21:05. A tick whose trading day falls on a Wednesday becomes Tuesday at
    /// 21:05. Other exchanges and DCE ticks before 20:00 keep the action day as reported.
    /// </summary>
    public static DateTime ToActionDatetime(EExchange exchange, string actionDay, string tradingDay, string time, int milisec = 0)
    {
        DateTime dt = DateTime.ParseExact(actionDay + "-" + time,
            "yyyyMMdd-HH:mm:ss", CultureInfo.InvariantCulture);
        // DCE reports the trading day as the action day in the night session, so a night tick
        // takes the weekday before the trading day.
        if (exchange == EExchange.DCE && dt.Hour >= 20)
        {
            var day = tradingDay.ToCtpDate();
            dt = day.AddDays(day.DayOfWeek == DayOfWeek.Monday ? -3 : -1) + dt.TimeOfDay;
        }

        // Milliseconds are added after any DCE day shift, because the shift rebuilds the value
        // from the date plus TimeOfDay.
        dt = dt.AddMilliseconds(milisec);
        return dt;
    }

    public static Tick ToNeo(this CThostFtdcDepthMarketDataField t, ICtpProvider provider)
    {
        var exchange = provider.GetExchangeByInstrument(t.InstrumentID);


        var time = ToActionDatetime(exchange, t.ActionDay, t.TradingDay,
            t.UpdateTime, t.UpdateMillisec);

        var symbol = t.GetNeoSymbolContract(provider);
        // The symbol manager is resolved from the global container on every tick. The returned
        // info's Digits sets the rounding for every price field below.
        var symbolData = NeoAppCommon.Instance.Container.Resolve<ISymbolManager>().GetSymbolInfo(symbol);

        var digit = symbolData.Digits;

        // LastVolume and LastTurnover are set to NaN, and only the cumulative Volume and Turnover
        // are copied from the struct.
        var tick = new Tick()
        {
            SymbolInfo = symbolData,
            Time = time,
            Last = t.LastPrice.Round(digit),
            LastVolume = double.NaN,
            LastTurnover = double.NaN,
            TotalVolume = t.Volume,
            TotalTurnover = t.Turnover,
            AveragePrice = t.AveragePrice.Round(digit),
            PreClose = t.PreClosePrice.Round(digit),
            Open = t.OpenPrice.Round(digit),
            High = t.HighestPrice.Round(digit),
            Low = t.LowestPrice.Round(digit),
            Close = t.ClosePrice.Round(digit),
            PreOpenInterest = t.PreOpenInterest,
            OpenInterest = t.OpenInterest,
            PreSettlement = t.PreSettlementPrice.Round(digit),
            Settlement = t.SettlementPrice.Round(digit),
            UpperLimit = t.UpperLimitPrice.Round(digit),
            LowerLimit = t.LowerLimitPrice.Round(digit)
        };

        //盘口数据
        if (!t.BidPrice2.NearlyEqual(double.MaxValue))
        {
            // A second bid price equal to double.MaxValue is read as "no deeper book". In that
            // case only level one is kept on each side; otherwise all five bid and ask levels are
            // filled.
            tick.BidDepth = 5;
            tick.BidLevels = new MarketLevel[]
            {
                new MarketLevel(t.BidPrice1.Round(digit), t.BidVolume1, double.NaN),
                new MarketLevel(t.BidPrice2.Round(digit), t.BidVolume2, double.NaN),
                new MarketLevel(t.BidPrice3.Round(digit), t.BidVolume3, double.NaN),
                new MarketLevel(t.BidPrice4.Round(digit), t.BidVolume4, double.NaN),
                new MarketLevel(t.BidPrice5.Round(digit), t.BidVolume5, double.NaN)
            };
            tick.AskDepth = 5;
            tick.AskLevels = new MarketLevel[]
            {
                new MarketLevel(t.AskPrice1.Round(digit), t.AskVolume1, double.NaN),
                new MarketLevel(t.AskPrice2.Round(digit), t.AskVolume2, double.NaN),
                new MarketLevel(t.AskPrice3.Round(digit), t.AskVolume3, double.NaN),
                new MarketLevel(t.AskPrice4.Round(digit), t.AskVolume4, double.NaN),
                new MarketLevel(t.AskPrice5.Round(digit), t.AskVolume5, double.NaN)
            };
        }
        else
        {
            tick.BidDepth = 1;
            tick.BidLevels = new MarketLevel[]
            {
                new MarketLevel(t.BidPrice1.Round(digit), t.BidVolume1, double.NaN)
            };
            tick.AskDepth = 1;
            tick.AskLevels = new MarketLevel[]
            {
                new MarketLevel(t.AskPrice1.Round(digit), t.AskVolume1, double.NaN)
            };
        }
        return tick;
    }

    /// <summary>
    /// Only Open and Close are mapped; any other offset value throws NotImplementedException.
    /// </summary>
    public static TThostFtdcOffsetFlagType ToCtp(this EOpenClose oc) => oc switch
    {
        EOpenClose.Open => TThostFtdcOffsetFlagType.TThostFtdcOffsetFlagType_Open,
        EOpenClose.Close => TThostFtdcOffsetFlagType.TThostFtdcOffsetFlagType_Close,
        _ => throw new NotImplementedException()
    };

    /// <summary>
    /// Builds a speculative, immediately triggered order that is never auto-suspended. FOK becomes
    /// the IOC time condition with the complete-volume condition, while every other time-in-force
    /// uses any-volume with a minimum of one lot. Convert.ToInt32 throws OverflowException if the
    /// quantity is outside the int range.
    /// </summary>
    public static CThostFtdcInputOrderField ToCtp(this OrderInfo info)
    {
        var t = new CThostFtdcInputOrderField()
        {
            InstrumentID = info.Contract.ToCtpInstrumentID(),
            CombOffsetFlag = info.OpenClose.ToCtp(),
            VolumeTotalOriginal = Convert.ToInt32(info.Quantity),
            Direction = info.Direction.ToCtp(),
            TimeCondition = info.Tif.ToCtp(),
            OrderPriceType = TThostFtdcOrderPriceTypeType.TThostFtdcOrderPriceTypeType_LimitPrice,
            VolumeCondition = info.Tif == ETIF.FOK ? TThostFtdcVolumeConditionType.TThostFtdcVolumeConditionType_CV : TThostFtdcVolumeConditionType.TThostFtdcVolumeConditionType_AV,
            MinVolume = 1,
            ContingentCondition = TThostFtdcContingentConditionType.TThostFtdcContingentConditionType_Immediately,
            ForceCloseReason = TThostFtdcForceCloseReasonType.TThostFtdcForceCloseReasonType_NotForceClose,
            IsAutoSuspend = 0,
            UserForceClose = 0,
            CombHedgeFlag = TThostFtdcHedgeFlagType.TThostFtdcHedgeFlagType_Speculation
        };

        // The initializer defaults to a limit order. This switch sets the limit price for Limit
        // orders and switches Market orders to any-price.
        switch (info.OrderType)
        {
            case EOrderType.Limit:
                // The Limit case reads its price through a cast to LimitOrderInfo.
                var lmtInfo = info as LimitOrderInfo;
                t.LimitPrice = lmtInfo.Price;
                break;
            case EOrderType.Market:
                // Market orders keep the initializer's time and volume conditions, and their
                // LimitPrice is left at its default.
                t.OrderPriceType = TThostFtdcOrderPriceTypeType.TThostFtdcOrderPriceTypeType_AnyPrice;
                break;
        }
        return t;
    }
}
