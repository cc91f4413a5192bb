// Stand-in for the trading platform's runtime (Neo.Common*): the members the plug-in calls, and the few the
// example needs to play the platform (connect, disconnect, a symbol manager).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Neo.Api;
using Neo.Api.Common;
using Neo.Api.Entities;
using Neo.Api.MarketData;
using Neo.Api.Providers;
using Neo.Api.Symbols;
using Neo.Api.Trading;
using Neo.Common.Entities;
using Neo.Common.MarketData;
using Neo.Common.Symbols;
using Neo.Common.Trading;
using NLog;

namespace Neo.Common.App
{
    public class NeoAppCommon
    {
        readonly object mainThread_ = new();

        public static NeoAppCommon Instance { get; } = new();

        /// <summary>Built by the platform before it creates a provider.</summary>
        public Autofac.IContainer Container { get; set; }

        /// <summary>Runs the action at once, one at a time.</summary>
        public void ExecuteInMainThread(Action action)
        {
            lock (mainThread_) action();
        }
    }
}

namespace Neo.Common.Entities
{
    public class UserProviderEntity { }
}

namespace Neo.Common.MarketData
{
    public class Tick
    {
        public SymbolInfo SymbolInfo;
        public DateTime Time;
        public double Last, LastVolume, LastTurnover, TotalVolume, TotalTurnover, AveragePrice, PreClose, Open, High, Low, Close,
            PreOpenInterest, OpenInterest, PreSettlement, Settlement, UpperLimit, LowerLimit;
        public int BidDepth, AskDepth;
        public MarketLevel[] BidLevels, AskLevels;
    }
}

namespace Neo.Common.Symbols
{
    public class Symbol(SymbolInfo info) : ISymbol
    {
        public SymbolInfo SymbolInfo => info;
        public SymbolContract Contract => info.Contract;
        public EExchange Exchange => info.Exchange;
        public Tick LastTick { get; private set; }
        public event EventHandler<Tick> TickUpdated;

        public void UpdateByTick_(Tick tick, bool realtime, bool notify)
        {
            LastTick = tick;
            if (notify) TickUpdated?.Invoke(this, tick);
        }
    }

    /// <summary>The platform's symbol list, keyed by ProviderWideId whatever the code's case.</summary>
    public class SymbolManager : ISymbolManager
    {
        public IDictionary<string, SymbolInfo> SymbolInfos { get; } = new Dictionary<string, SymbolInfo>(StringComparer.OrdinalIgnoreCase);

        public SymbolInfo GetSymbolInfo(SymbolContract contract) => SymbolInfos.TryGetValue(contract.ProviderWideId, out var info) ? info : null;
    }
}

namespace Neo.Common.Providers
{
    public abstract class Provider : IProvider, IInstance, IWithEntity
    {
        EConnectionState connectionState_;
        readonly Dictionary<SymbolInfo, Symbol> symbols_ = new();

        protected Provider() => Name = GetType().GetCustomAttribute<ProviderAttribute>()?.ProviderName;

        protected Provider(ILogger logger, UserProviderEntity entity, object manager) : this() => Logger = logger;

        public string Name { get; }
        public string Id { get; set; }
        public ILogger Logger { get; }
        public bool HasHistoryData { get; set; }
        public bool HasRealtimeData { get; set; }
        public bool IsTradeable { get; set; }
        public List<TradingAccount> TradingAccounts_ { get; } = new();
        public TradingAccount MainTradingAccount { get; set; }
        public Dictionary<string, SymbolInfo> SymbolInfos_ { get; } = new(StringComparer.OrdinalIgnoreCase);

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        public EConnectionState ConnectionState
        {
            get => connectionState_;
            protected set
            {
                connectionState_ = value;
                OnPropertyChanged(nameof(ConnectionState));
            }
        }

        /// <summary>One Symbol for each symbol info this provider holds; null for any other contract.</summary>
        public Symbol GetSymbol(SymbolContract contract)
        {
            if (!SymbolInfos_.TryGetValue(contract.ProviderWideId, out var info)) return null;
            lock (symbols_)
                return symbols_.TryGetValue(info, out var symbol) ? symbol : symbols_[info] = new Symbol(info);
        }

        public async Task<bool> Connect()
        {
            ConnectionState = EConnectionState.Connecting;
            if (!await OnConnecting())
            {
                ConnectionState = EConnectionState.Disconnected;
                return false;
            }
            await OnConnected();
            ConnectionState = EConnectionState.Connected;
            return true;
        }

        public async Task Disconnect()
        {
            ConnectionState = EConnectionState.Disconnecting;
            await OnDisConnecting();
            ConnectionState = EConnectionState.Disconnected;
            await OnDisConnected();
        }

        protected abstract Task<bool> OnConnecting();
        protected abstract Task OnConnected();
        protected abstract Task OnDisConnecting();
        protected abstract Task OnDisConnected();
        public abstract Task<bool> DoSubscribe(ISymbolCommon symbol, bool sub = true);
    }
}

namespace Neo.Common.Trading
{
    public class TradingAccount : ITradingAccount
    {
        public TradingAccount(IProvider provider, string accountCode)
        {
            Provider = provider;
            AccountCode = accountCode;
            Logger = (provider as Providers.Provider)?.Logger;
            provider.PropertyChanged += Con_PropertyChanged;
        }

        public IProvider Provider { get; }
        public string AccountCode { get; }
        public ILogger Logger { get; }
        public virtual Type PositionType => typeof(Position);
        public virtual Type OrderType => typeof(Order);
        public virtual Type CompositePositionType => typeof(CompositePosition);
        public virtual Type TradeType => typeof(Trade);
        public ECurrency Currency { get; set; }
        public double Equity { get; set; }
        public double InitMargin { get; set; }
        public double MaintainMargin { get; set; }
        public ObservableCollection<Order> PendingOrders_ { get; } = new();
        public ObservableCollection<Order> HistoryOrders_ { get; } = new();
        public ObservableCollection<Trade> Trades_ { get; } = new();
        public ObservableCollection<Position> Positions_ { get; } = new();
        public IEnumerable<Order> PendingOrders => PendingOrders_;
        public IEnumerable<Position> Positions => Positions_;
        public IEnumerable<Order> AllOrders => PendingOrders_.Concat(HistoryOrders_);

        protected virtual void Con_PropertyChanged(object sender, PropertyChangedEventArgs e) { }
    }

    public class Trade
    {
        public Trade(ITradingAccount account, ISymbol symbol, string id) => Id = id;
        public string Id { get; }
        public ETradeDirection Direction { get; set; }
        public double Quantity { get; set; }
        public double OpenPrice { get; set; }
        public DateTime OpenTime { get; set; }
        public Order OpenOrder { get; set; }
    }

    public class Position
    {
        public Position(ITradingAccount account, ISymbol symbol) { }
        public ETradeDirection Direction { get; set; }
        public double Quantity { get; set; }
        public double AvgPrice { get; set; }
        public double Margin { get; set; }
        public DateTime OpenDateTime { get; set; }

        /// <summary>Where the platform works out what follows from the fields set; the stand-in has nothing to work out.</summary>
        public void Update_() { }
    }

    public class CompositePosition { }
}
