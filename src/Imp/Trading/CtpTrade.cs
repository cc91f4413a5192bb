/*
 * Wraps a CTP trade report as a Neo trade. The constructor copies the volume, price, direction and
 * time into the base trade. It links the trade to its order by matching the report's OrderSysID
 * against the account's known orders. The [Stat] properties forward to the stored report.
 */
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Neo.Api;
using Neo.Api.Attributes;
using Neo.Api.Configs;
using Neo.Api.Symbols;
using Neo.Api.Trading;
using Neo.Common.Trading;
using Neo.Plugin.Ctp.Helpers;
using NeoCtp;

namespace Neo.Plugin.Ctp.Imp.Trading;

public class CtpTrade : Trade
{
    public CThostFtdcTradeField Source { get; protected set; }

    [Stat]
    [Display(Name = "Ctp TraderID")]
    public string TraderID => Source.TraderID!;

    [Stat]
    [Display(Name = "Ctp OrderRef")]
    public string OrderRef => Source.OrderRef!;

    [Stat]
    [Display(Name = "Ctp OrderLocalID")]
    public string OrderLocalID => Source.OrderLocalID!;

    [Stat]
    [Display(Name = "Ctp OrderSysID")]
    public string OrderSysID => Source.OrderSysID!;

    [Stat]
    [Display(Name = "Ctp开平标志")]
    public TThostFtdcOffsetFlagType OffsetFlag => Source.OffsetFlag;

    [Stat]
    [Display(Name = "Ctp投机套保标志")]
    public TThostFtdcHedgeFlagType HedgeFlag => Source.HedgeFlag;

    [Stat]
    [Display(Name = "Ctp SequenceNo")]
    public int SequenceNo => Source.SequenceNo;

    [Stat]
    [Display(Name = "Ctp 成交类型")]
    public TThostFtdcTradeTypeType TradeType => Source.TradeType;

    [Stat]
    [Display(Name = "Ctp 成交价类型")]
    public TThostFtdcPriceSourceType PriceSource => Source.PriceSource;

    [Stat]
    [Display(Name = "Ctp 成交来源")]
    public TThostFtdcTradeSourceType TradeSource => Source.TradeSource;

    [Stat]
    [Display(Name = "Ctp BrokerID")]
    public string BrokerID => Source.BrokerID!;

    [Stat]
    [Display(Name = "Ctp BrokerOrderSeq")]
    public int BrokerOrderSeq => Source.BrokerOrderSeq;


    /// <summary>
    /// The base trade Id is the report's TradeID.
    /// </summary>
    public CtpTrade(ITradingAccount acc, ISymbol s, CThostFtdcTradeField field)
        : base(acc, s, field.TradeID)
    {
        Source = field;
        Direction = Source.Direction.ToNeo();
        Quantity = field.Volume;
        OpenPrice = field.Price;
        // The fill time is built from the exchange together with the trade date, trading day and
        // trade time.
        OpenTime = CtpHelper.ToActionDatetime(s.Exchange, Source.TradeDate, Source.TradingDay, Source.TradeTime);
        // This matches against Order.Id, which CtpOrder sets from OrderSysID. OpenOrder stays null
        // when no order with that Id is in AllOrders yet, for example when the trade arrives
        // before its order.
        OpenOrder = acc.AllOrders.FirstOrDefault(p => p.Id == field.OrderSysID);
    }
}
