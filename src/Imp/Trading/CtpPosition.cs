/*
 * Wraps one CTP investor position detail record as a Neo position. The [Stat] properties forward
 * to the stored record. The constructor copies direction, volume, open price, margin and open date
 * into the base position and then runs the base Update_. ID and PositionDateType are built from
 * the record's open date, trade number and trading day.
 */
using System.ComponentModel.DataAnnotations;
using Neo.Api;
using Neo.Api.Attributes;
using Neo.Api.Configs;
using Neo.Api.Symbols;
using Neo.Api.Trading;
using Neo.Common.Trading;
using Neo.Plugin.Ctp.Helpers;
using NeoCtp;

namespace Neo.Plugin.Ctp.Imp.Trading;

public class CtpPosition : Position
{
    public CThostFtdcInvestorPositionDetailField Source { get; protected set; }

    /// <summary>
    /// This is the ID string set once in the constructor. It is the open date and trade number
    /// joined by a hyphen, so open date "d" with trade number "7" gives "d-7".
    /// </summary>
    [Stat]
    [Display(Name = "ID")]
    public string ID { get; protected set; }

    [Stat]
    [Display(Name = "Ctp 投机套保标志")]
    public TThostFtdcHedgeFlagType HedgeFlag => Source.HedgeFlag;

    [Stat]
    [Display(Name = "Ctp 开仓日期")]
    public string OpenDate => Source.OpenDate;

    [Stat]
    [Display(Name = "Ctp 成交编号")]
    public string TradeID => Source.TradeID!;

    [Stat]
    [Display(Name = "Ctp 交易日")]
    public string TradingDay => Source.TradingDay!;

    [Stat]
    [Display(Name = "Ctp 结算编号")]
    public int SettlementID => Source.SettlementID;

    [Stat]
    [Display(Name = "Ctp 成交类型")]
    public TThostFtdcTradeTypeType TradeType => Source.TradeType;

    [Stat]
    [Display(Name = "Ctp 组合合约代码")]
    public string CombInstrumentID => Source.CombInstrumentID!;

    [Stat]
    [Display(Name = "Ctp 逐日盯市平仓盈亏")]
    public double CloseProfitByDate => Source.CloseProfitByDate;

    [Stat]
    [Display(Name = "Ctp 逐笔对冲平仓盈亏")]
    public double CloseProfitByTrade => Source.CloseProfitByTrade;

    [Stat]
    [Display(Name = "Ctp 逐日盯市持仓盈亏")]
    public double PositionProfitByDate => Source.PositionProfitByDate;

    [Stat]
    [Display(Name = "Ctp 逐笔对冲持仓盈亏")]
    public double PositionProfitByTrade => Source.PositionProfitByTrade;

    [Stat]
    [Display(Name = "Ctp 交易所保证金")]
    public double ExchMargin => Source.ExchMargin;

    [Stat]
    [Display(Name = "Ctp 保证金率")]
    public double MarginRateByMoney => Source.MarginRateByMoney;

    [Stat]
    [Display(Name = "Ctp 保证金率(按手数)")]
    public double MarginRateByVolume => Source.MarginRateByVolume;

    [Stat]
    [Display(Name = "Ctp 昨结算价")]
    public double LastSettlementPrice => Source.LastSettlementPrice;

    [Stat]
    [Display(Name = "Ctp 本次结算价")]
    public double SettlementPrice => Source.SettlementPrice;

    [Stat]
    [Display(Name = "Ctp 平仓量")]
    public int CloseVolume => Source.CloseVolume;

    [Stat]
    [Display(Name = "Ctp 平仓金额")]
    public double CloseAmount => Source.CloseAmount;

    [Stat]
    [Display(Name = "Ctp 时间顺序平仓笔数")]
    public int TimeFirstVolume => Source.TimeFirstVolume;

    [Stat]
    [Display(Name = "Ctp 投资单元代码")]
    public string InvestUnitID => Source.InvestUnitID!;

    [Stat]
    [Display(Name = "Ctp 特殊持仓标志")]
    public char SpecPosiType => Source.SpecPosiType;

    /// <summary>
    /// This is Today only when the record's trading day string equals its open date string exactly.
    /// Any difference, including in format, gives History.
    /// </summary>
    [Stat]
    [Display(Name = "Ctp 持仓日期类型")]
    public TThostFtdcPositionDateType PositionDateType =>
        TradingDay == OpenDate ? TThostFtdcPositionDateType.Today : TThostFtdcPositionDateType.History;

    public CtpPosition(ITradingAccount account, ISymbol symbol, CThostFtdcInvestorPositionDetailField position)
        : base(account, symbol)
    {
        // Source must be set first, because ID, Direction and OpenDateTime below all read it
        // through the forwarding properties.
        Source = position;
        ID = OpenDate + "-" + TradeID;
        Direction = Source.Direction.ToNeo();
        Quantity = Source.Volume;
        AvgPrice = Source.OpenPrice;
        Margin = Source.Margin;
        OpenDateTime = OpenDate.ToCtpDate();

        // This is called last, after quantity, price and margin are filled in, so it sees the
        // copied values.
        Update_();
    }
}
