// Replacement of the CTP wrapper's field classes and enums: the fields the plug-in reads or sets, carried
// as JSON between stubs/NeoCtp and a front (stubs/CtpFront).
namespace NeoCtp;

/// <summary>
/// Enums and field classes that hold only public fields, so an unset field stays null, zero or enum
/// value 0; the only behaviour is the order field's two getters, which return the stored comb
/// flags.
/// </summary>
public enum TThostFtdcDirectionType { Buy, Sell }
public enum TThostFtdcPositionDateType { Today, History }
public enum TThostFtdcPosiDirectionType { TThostFtdcPosiDirectionType_Long, TThostFtdcPosiDirectionType_Short }
public enum TThostFtdcTimeConditionType { TThostFtdcTimeConditionType_IOC, TThostFtdcTimeConditionType_GFD, TThostFtdcTimeConditionType_GTC }
public enum TThostFtdcOrderSubmitStatusType { TThostFtdcOrderSubmitStatusType_InsertSubmitted }
public enum TThostFtdcOrderStatusType
{
    TThostFtdcOrderStatusType_Unknown,
    TThostFtdcOrderStatusType_AllTraded,
    TThostFtdcOrderStatusType_PartTradedQueueing,
    TThostFtdcOrderStatusType_NoTradeQueueing,
    TThostFtdcOrderStatusType_Canceled,
    TThostFtdcOrderStatusType_PartTradedNotQueueing,
    TThostFtdcOrderStatusType_NoTradeNotQueueing
}
public enum TThostFtdcOffsetFlagType { TThostFtdcOffsetFlagType_Open, TThostFtdcOffsetFlagType_Close }
public enum TThostFtdcHedgeFlagType { TThostFtdcHedgeFlagType_Speculation }
public enum TThostFtdcOrderPriceTypeType { TThostFtdcOrderPriceTypeType_LimitPrice, TThostFtdcOrderPriceTypeType_AnyPrice }
public enum TThostFtdcVolumeConditionType { TThostFtdcVolumeConditionType_AV, TThostFtdcVolumeConditionType_CV }
public enum TThostFtdcContingentConditionType { TThostFtdcContingentConditionType_Immediately }
public enum TThostFtdcForceCloseReasonType { TThostFtdcForceCloseReasonType_NotForceClose }
public enum TThostFtdcCombOffsetFlagType { }
public enum TThostFtdcCombHedgeFlagType { }
public enum TThostFtdcOrderTypeType { }
public enum TThostFtdcOrderSourceType { }
public enum TThostFtdcTradeTypeType { }
public enum TThostFtdcPriceSourceType { }
public enum TThostFtdcTradeSourceType { }

public class CThostFtdcOrderField
{
    public string InstrumentID, OrderSysID, TraderID, OrderRef, OrderLocalID, TradingDay, GTDDate, BusinessUnit,
        InsertDate, InsertTime, ActiveTime, SuspendTime, UpdateTime, CancelTime, StatusMsg;
    public int FrontID, SessionID, RequestID, MinVolume, IsAutoSuspend, VolumeTraded, VolumeTotalOriginal;
    public double LimitPrice, StopPrice;
    public TThostFtdcDirectionType Direction;
    public TThostFtdcCombOffsetFlagType CombOffsetFlag;
    public TThostFtdcCombHedgeFlagType CombHedgeFlag;
    public TThostFtdcOrderTypeType OrderType;
    public TThostFtdcOrderPriceTypeType OrderPriceType;
    public TThostFtdcVolumeConditionType VolumeCondition;
    public TThostFtdcContingentConditionType ContingentCondition;
    public TThostFtdcForceCloseReasonType ForceCloseReason;
    public TThostFtdcOrderSourceType OrderSource;
    public TThostFtdcOrderSubmitStatusType OrderSubmitStatus;
    public TThostFtdcOrderStatusType OrderStatus;
    public TThostFtdcTimeConditionType TimeCondition;

    public TThostFtdcCombOffsetFlagType GetCombOffsetFlag() => CombOffsetFlag;
    public TThostFtdcCombHedgeFlagType GetCombHedgeFlag() => CombHedgeFlag;
}

public class CThostFtdcTradeField
{
    public string InstrumentID, TradeID, OrderSysID, TraderID, OrderRef, OrderLocalID, BrokerID, TradeDate, TradingDay, TradeTime;
    public int SequenceNo, BrokerOrderSeq, Volume;
    public double Price;
    public TThostFtdcDirectionType Direction;
    public TThostFtdcOffsetFlagType OffsetFlag;
    public TThostFtdcHedgeFlagType HedgeFlag;
    public TThostFtdcTradeTypeType TradeType;
    public TThostFtdcPriceSourceType PriceSource;
    public TThostFtdcTradeSourceType TradeSource;
}

public class CThostFtdcInvestorPositionDetailField
{
    public string InstrumentID, TradeID, OpenDate, TradingDay, CombInstrumentID, InvestUnitID;
    public int SettlementID, CloseVolume, TimeFirstVolume, Volume;
    public double OpenPrice, Margin, ExchMargin, MarginRateByMoney, MarginRateByVolume, LastSettlementPrice, SettlementPrice,
        CloseAmount, CloseProfitByDate, CloseProfitByTrade, PositionProfitByDate, PositionProfitByTrade;
    public char SpecPosiType;
    public TThostFtdcDirectionType Direction;
    public TThostFtdcHedgeFlagType HedgeFlag;
    public TThostFtdcTradeTypeType TradeType;
}

public class CThostFtdcTradingAccountField
{
    public string AccountID;
    public double Balance, ExchangeMargin;
}

public class CThostFtdcDepthMarketDataField
{
    public string InstrumentID, TradingDay, ActionDay, UpdateTime;
    public int UpdateMillisec, Volume, BidVolume1, BidVolume2, BidVolume3, BidVolume4, BidVolume5,
        AskVolume1, AskVolume2, AskVolume3, AskVolume4, AskVolume5;
    public double LastPrice, Turnover, AveragePrice, PreClosePrice, OpenPrice, HighestPrice, LowestPrice, ClosePrice,
        PreOpenInterest, OpenInterest, PreSettlementPrice, SettlementPrice, UpperLimitPrice, LowerLimitPrice,
        BidPrice1, BidPrice2, BidPrice3, BidPrice4, BidPrice5, AskPrice1, AskPrice2, AskPrice3, AskPrice4, AskPrice5;
}

public class CThostFtdcInputOrderField
{
    public string InstrumentID;
    public int VolumeTotalOriginal, MinVolume, IsAutoSuspend, UserForceClose;
    public double LimitPrice;
    public TThostFtdcDirectionType Direction;
    public TThostFtdcOffsetFlagType CombOffsetFlag;
    public TThostFtdcHedgeFlagType CombHedgeFlag;
    public TThostFtdcTimeConditionType TimeCondition;
    public TThostFtdcOrderPriceTypeType OrderPriceType;
    public TThostFtdcVolumeConditionType VolumeCondition;
    public TThostFtdcContingentConditionType ContingentCondition;
    public TThostFtdcForceCloseReasonType ForceCloseReason;
}

public class CThostFtdcOrderActionField { }

/// <summary>
/// Empty in this stub, whereas the CTP response-info field carries an error ID and an error
/// message.
/// </summary>
public class CThostFtdcRspInfoField { }
