// Stand-in for the trading platform's API (Neo.Api*): the members the plug-in calls, no more.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Neo.Api.Symbols;

namespace Neo.Api
{
    public enum ECurrency { CNY }
    public enum EExchange { Unknown, SHFE, DCE, CZCE, CFFEX, INE }
    public enum ESymbolType { Future }
    public enum ETradeDirection { Long, Short }
    public enum ETIF { IOC, FOK, Day }
    public enum EOrderStatus { Created, Running, Filled, Cancelled }
    public enum EOpenClose { Open, Close }
    public enum EOrderType { Limit, Market }
}

namespace Neo.Api.Common
{
    public interface IInstance { string Id { get; } }
}

namespace Neo.Api.Entities
{
    public interface IWithEntity { }
}

namespace Neo.Api.Configs
{
    internal class Config { }
}

namespace Neo.Api.Attributes
{
    /// <summary>A setting the platform shows for the user to edit.</summary>
    public class ParameterAttribute : Attribute { }
    /// <summary>A figure the platform shows beside an order, trade or position.</summary>
    public class StatAttribute : Attribute { }
}

namespace Neo.Api.Providers
{
    public enum EConnectionState { Disconnected, Connecting, Connected, Disconnecting }

    public interface IProvider : INotifyPropertyChanged
    {
        string Name { get; }
        EConnectionState ConnectionState { get; }
    }

    public class ProviderAttribute : Attribute
    {
        public string ProviderName { get; set; }
        public string Desc { get; set; }
        public string IconPath { get; set; }
    }
}

namespace Neo.Api.MarketData
{
    public record MarketLevel(double Price, double Volume, double Orders);
}

namespace Neo.Api.Symbols
{
    public class SymbolContract
    {
        public SymbolContract(ESymbolType type, string code, string detail, EExchange exchange, ECurrency currency, string providerName, string providerId)
        {
            Code = code;
            Exchange = exchange;
            // Names the symbol whichever provider asks; the code's case is ignored where it is looked up.
            ProviderWideId = $"{type}.{exchange}.{code}";
        }
        public string Code { get; }
        public EExchange Exchange { get; }
        public string ProviderWideId { get; }
    }

    public class SymbolInfo
    {
        public string Code { get; set; }
        public EExchange Exchange { get; set; }
        public ESymbolType SymbolType { get; set; }
        public int Digits { get; set; }
        public SymbolContract Contract => new(SymbolType, Code, null, Exchange, ECurrency.CNY, null, null);
    }

    public interface ISymbolManager
    {
        IDictionary<string, SymbolInfo> SymbolInfos { get; }
        SymbolInfo GetSymbolInfo(SymbolContract contract);
    }

    public interface ISymbolCommon { SymbolContract Contract { get; } }

    public interface ISymbol : ISymbolCommon { EExchange Exchange { get; } }
}

namespace Neo.Api.Trading
{
    public interface ITradingAccount
    {
        string AccountCode { get; }
        IEnumerable<Order> AllOrders { get; }
    }

    public class OrderInfo
    {
        public SymbolContract Contract { get; set; }
        public EOpenClose OpenClose { get; set; }
        public double Quantity { get; set; }
        public ETradeDirection Direction { get; set; }
        public ETIF Tif { get; set; }
        public EOrderType OrderType { get; set; }
    }

    public class LimitOrderInfo : OrderInfo
    {
        public double Price { get; set; }
    }

    public class Order
    {
        public Order(ITradingAccount account, string id, ISymbol symbol) => Id = id;
        public string Id { get; }
        public EOrderStatus Status { get; set; }
        public bool IsFinished { get; set; }
        public double Filled { get; set; }
        public double Price { get; set; }
        public double Stop { get; set; }
        public double OriginalQuantity { get; set; }
        public ETIF Tif { get; set; }
        public ETradeDirection Direction { get; set; }
        public DateTime CreateTime { get; set; }
        public virtual bool CheckIsFinished() => Status is EOrderStatus.Filled or EOrderStatus.Cancelled;
    }
}
