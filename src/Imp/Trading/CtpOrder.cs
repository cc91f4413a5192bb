/*
 * Wraps a CTP order report as a Neo order. Every [Stat] property reads straight from the stored
 * report. The constructor sets the fields that come only from the first report and then calls
 * Update_. Each later report passed to Update_ replaces Source and recomputes the status, finished
 * flag, filled volume, price, time-in-force and stop price. Source must be set before any
 * forwarding property is read, because those properties dereference it.
 */
using System.ComponentModel.DataAnnotations;
using Neo.Api;
using Neo.Api.Attributes;
using Neo.Api.Configs;
using Neo.Api.Symbols;
using Neo.Api.Trading;
using Neo.Plugin.Ctp.Helpers;
using NeoCtp;

namespace Neo.Plugin.Ctp.Imp.Trading;

public class CtpOrder : Order
{
    [Stat]
    [Display(Name = "Ctp FrontID")]
    public int FrontID => Source.FrontID;

    [Stat]
    [Display(Name = "Ctp SessionID")]
    public int SessionID => Source.SessionID;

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
    [Display(Name = "Ctp RequestID")]
    public int RequestID => Source.RequestID;

    [Stat]
    [Display(Name = "Ctp组合开平标志")]
    public TThostFtdcCombOffsetFlagType CombOffsetFlag => Source.GetCombOffsetFlag();

    [Stat]
    [Display(Name = "Ctp组合套保标志")]
    public TThostFtdcCombHedgeFlagType CombHedgeFlag => Source.GetCombHedgeFlag();

    /// <summary>
    /// OrderSubmitStatus and OrderStatus are copied out of the report in Update_ rather than
    /// forwarded, and CheckIsFinished and the Neo status are computed from these copies.
    /// </summary>
    [Stat]
    [Display(Name = "Ctp订单提交状态")]
    public TThostFtdcOrderSubmitStatusType OrderSubmitStatus { get; set; }

    [Stat]
    [Display(Name = "Ctp订单状态")]
    public TThostFtdcOrderStatusType OrderStatus { get; set; }

    [Stat]
    [Display(Name = "Ctp 交易日")]
    public string TradingDay => Source.TradingDay!;

    [Stat]
    [Display(Name = "Ctp订单类型")]
    public TThostFtdcOrderTypeType CtpOrderType => Source.OrderType;

    [Stat]
    [Display(Name = "Ctp报单价格条件")]
    public TThostFtdcOrderPriceTypeType OrderPriceType => Source.OrderPriceType;

    [Stat]
    [Display(Name = "Ctp成交量类型")]
    public TThostFtdcVolumeConditionType VolumeCondition => Source.VolumeCondition;

    [Stat]
    [Display(Name = "Ctp最小成交量")]
    public int MinVolume => Source.MinVolume;

    [Stat]
    [Display(Name = "Ctp触发条件")]
    public TThostFtdcContingentConditionType ContingentCondition => Source.ContingentCondition;

    [Stat]
    [Display(Name = "Ctp强平原因")]
    public TThostFtdcForceCloseReasonType ForceCloseReason => Source.ForceCloseReason;

    [Stat]
    [Display(Name = "Ctp自动挂起标志")]
    public int IsAutoSuspend => Source.IsAutoSuspend;

    [Stat]
    [Display(Name = "Ctp GTD日期")]
    public string GTDDate => Source.GTDDate!;

    [Stat]
    [Display(Name = "Ctp 业务单元")]
    public string BusinessUnit => Source.BusinessUnit!;

    [Stat]
    [Display(Name = "Ctp 报单来源")]
    public TThostFtdcOrderSourceType OrderSource => Source.OrderSource;

    [Stat]
    [Display(Name = "Ctp 今成交数量")]
    public int VolumeTraded => Source.VolumeTraded;

    [Stat]
    [Display(Name = "Ctp ActiveTime")]
    public string CtpActiveTime => Source.ActiveTime!;

    [Stat]
    [Display(Name = "Ctp SuspendTime")]
    public string CtpSuspendTime => Source.SuspendTime!;

    [Stat]
    [Display(Name = "Ctp UpdateTime")]
    public string CtpUpdateTime => Source.UpdateTime!;

    [Stat]
    [Display(Name = "Ctp CancelTime")]
    public string CtpCancelTime => Source.CancelTime!;

    [Stat]
    [Display(Name = "Ctp StatusMsg")]
    public string CtpStatusMsg => Source.StatusMsg!;


    /// <summary>
    /// AllTraded, Canceled and the two not-queueing statuses count as finished; every other broker
    /// status leaves the order open.
    /// </summary>
    public override bool CheckIsFinished() =>
        OrderStatus == TThostFtdcOrderStatusType.TThostFtdcOrderStatusType_AllTraded || OrderStatus == TThostFtdcOrderStatusType.TThostFtdcOrderStatusType_Canceled
        || OrderStatus == TThostFtdcOrderStatusType.TThostFtdcOrderStatusType_PartTradedNotQueueing || OrderStatus == TThostFtdcOrderStatusType.TThostFtdcOrderStatusType_NoTradeNotQueueing;

    /// <summary>
    /// Takes a later report for the same order. It overwrites the mutable state, so the last report
    /// applied wins.
    /// </summary>
    public void Update_(CThostFtdcOrderField field)
    {
        Source = field;

        OrderSubmitStatus = field.OrderSubmitStatus;
        OrderStatus = field.OrderStatus;
        // The Neo status is derived from both the submit status and the order status together, so
        // both copies must be assigned first.
        Status = OrderSubmitStatus.ToNeo(OrderStatus);

        // This must run after OrderStatus is assigned, since CheckIsFinished reads that property.
        IsFinished = CheckIsFinished();

        // 报单回报这两个值都是比较总的
        Filled = Source.VolumeTraded;
        Price = field.LimitPrice;

        // A volume condition of CV always maps to FOK, whatever the time condition is. For
        // example, a CV report carrying an IOC time condition still yields FOK. Any other volume
        // condition falls back to mapping TimeCondition.
        Tif = Source.VolumeCondition == TThostFtdcVolumeConditionType.TThostFtdcVolumeConditionType_CV ? ETIF.FOK : Source.TimeCondition.ToNeo();

        Stop = Source.StopPrice;
    }

    /// <summary>
    /// The order's base Id is the report's OrderSysID. CtpTrade looks up its opening order by this
    /// key.
    /// </summary>
    public CtpOrder(ITradingAccount acc, ISymbol s, CThostFtdcOrderField order)
        : base(acc, order.OrderSysID, s)
    {
        Source = order;

        // Direction, original quantity and create time are set only here. Update_ never changes
        // them, so later reports cannot alter them.
        Direction = Source.Direction.ToNeo();
        OriginalQuantity = Source.VolumeTotalOriginal;
        CreateTime = CtpHelper.ToActionDatetime(s.Exchange, Source.InsertDate, Source.InsertDate, Source.InsertTime);

        // Update_ stores the same report again in Source and fills the remaining state, so
        // construction and later updates share one path.
        Update_(order);
    }

    /// <summary>
    /// This is the latest order report. Each call to Update_ replaces it, so every forwarding
    /// property reflects the most recent report.
    /// </summary>
    public CThostFtdcOrderField Source { get; protected set; }

    public CThostFtdcInputOrderField InputOrder { get; protected set; }

    public CThostFtdcOrderActionField OrderAction { get; protected set; }
}
