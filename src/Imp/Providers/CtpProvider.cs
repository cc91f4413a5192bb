/*
 * Connects the CTP market-data front and trading front and logs in to both, then confirms
 * settlement and loads the trading account. Market ticks are routed to symbols, and order and
 * trade returns go to the main trading account. OnConnecting creates Md and Td only once and must
 * succeed before OnConnected runs, because that method uses Td without a null check. Every event
 * handler is removed and then added again, so repeated connects leave exactly one subscription of
 * each. Callback data is converted on the CTP callback thread, and symbols and accounts are
 * changed only inside ExecuteInMainThread.
 */
using Autofac;
using Neo.Api;
using Neo.Api.Common;
using Neo.Api.MarketData;
using Neo.Api.Providers;
using Neo.Api.Symbols;
using Neo.Api.Trading;
using Neo.Common.App;
using Neo.Common.Entities;
using Neo.Common.Providers;
using Neo.Common.Symbols;
using Neo.Plugin.Ctp.Api.Providers;
using Neo.Plugin.Ctp.Helpers;
using Neo.Plugin.Ctp.Imp.Trading;
using NeoCtp;
using NeoCtp.Enums;
using NeoCtp.Imp;
using Newtonsoft.Json;
using RLib.Base;
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;


namespace Neo.Plugin.Ctp.Imp.Providers
{
    /// <summary>
    /// Ctp接口
    /// </summary>
    [Neo.Api.Providers.Provider(ProviderName = "Ctp", Desc = "Ctp Provider", IconPath = "pack://application:,,,/Neo.Plugin.Ctp;component/Resources/Images/ctp.png")]
    public class CtpProvider : Provider, ICtpProvider
    {
        /// <summary>
        /// 模拟服务器
        /// </summary>
        protected ECtpDemoServer DemoServer_;
        /// <summary>
        /// 行情端口
        /// </summary>
        [Neo.Api.Attributes.Parameter]
        [Display(Name = "MdFrontAddr", Description = "行情端口", GroupName = "设置")]
        public string MdFrontAddr { get; set; }
        /// <summary>
        /// 交易端口
        /// </summary>
        [Neo.Api.Attributes.Parameter]
        [Display(Name = "TdFrontAddr", Description = "交易端口", GroupName = "设置")]
        public string TdFrontAddr { get; set; }
        /// <summary>
        /// 模拟服务器
        /// </summary>
        [Neo.Api.Attributes.Parameter]
        [Display(Name = "DemoServer", Description = "模拟服务器", GroupName = "设置")]
        public ECtpDemoServer DemoServer
        {
            // Returns the backing field, which the setter updates only after the front addresses
            // are set.
            get => DemoServer_;
            set
            {
                // Setting the current value returns early, so addresses the user edited by hand
                // are not overwritten and no change notification is raised.
                if (value == DemoServer)
                {
                    return;
                }

                // Only Demo1 and Demo24 fill in both front addresses. Any other value keeps the
                // addresses already entered but is still stored and notified.
                switch (value)
                {
                    case ECtpDemoServer.Demo1:
                        MdFrontAddr = "tcp://180.168.146.187:10211"; TdFrontAddr = "tcp://180.168.146.187:10201";
                        break;
                    case ECtpDemoServer.Demo24:
                        MdFrontAddr = "tcp://180.168.146.187:10131"; TdFrontAddr = "tcp://180.168.146.187:10130";
                        break;
                    default:
                        break;
                }

                // The field is stored after the addresses, so listeners to the notification
                // already see the matching MdFrontAddr and TdFrontAddr.
                DemoServer_ = value;
                OnPropertyChanged(nameof(DemoServer));
            }
        }
        /// <summary>
        /// 行情接口
        /// </summary>
        public ICtpMdApi Md { get; protected set; }
        /// <summary>
        /// 交易接口
        /// </summary>
        public ICtpTdApi Td { get; protected set; }
        /// <summary>
        /// 券商ID
        /// </summary>
        [Neo.Api.Attributes.Parameter]
        [Display(Name = "BrokerID", Description = "券商ID", GroupName = "设置")]
        [DefaultValue("9999")]
        public string BrokerID { get; set; }
        /// <summary>
        /// 用户ID
        /// </summary>
        [Neo.Api.Attributes.Parameter]
        [Display(Name = "UserID", Description = "账号", GroupName = "设置")]
        [DefaultValue("000000")]
        public string UserID { get; set; }
        /// <summary>
        /// 密码
        /// </summary>
        [Neo.Api.Attributes.Parameter]
        [Display(Name = "Password", Description = "密码", GroupName = "设置")]
        [DefaultValue("<password>")]
        public string Password { get; set; }

        /// <summary>
        /// 刷新账户信息
        /// </summary>
        protected async Task RefreshAccountInfo_()
        {
            try
            {
                // Rsp2 holds the account field. An account whose AccountID is already listed is
                // not added again, so repeated refreshes keep one entry per account.
                var ret = await Td.ReqQryTradingAccountAsync();
                if (!TradingAccounts_.Any(p => p.AccountCode == ret.Rsp2.AccountID))
                {
                    TradingAccounts_.Add(new CtpTradingAccount(this, ret.Rsp2));
                }
            }
            catch (Exception e)
            {
                // A failed query is only logged. The method still picks a main account and hooks
                // the order and trade events.
                Logger?.Error(e);
            }

            // The first listed account becomes the main one, or null when none was loaded. In that
            // case the order and trade callbacks do nothing because of their `as ... ?.` calls.
            MainTradingAccount = TradingAccounts_.FirstOrDefault();

            // Removing the handler before adding it keeps exactly one subscription per handler
            // across reconnects.
            Td.OnRtnOrderEvent -= Td_OnRtnOrderEvent;
            Td.OnRtnOrderEvent += Td_OnRtnOrderEvent;
            Td.OnRtnTradeEvent -= Td_OnRtnTradeEvent;
            Td.OnRtnTradeEvent += Td_OnRtnTradeEvent;
        }

        /// <summary>
        /// 连接
        /// </summary>
        /// <returns></returns>
        protected override async Task<bool> OnConnecting()
        {
            try
            {
                // Md is built once and reused on later connects. Its requests time out after 10000
                // ms.
                if (Md == null)
                {
                    Md = new CtpMdApi(MdFrontAddr, BrokerID, UserID, Password, Logger, $"CtpMdFlow/", false)
                    {
                        TimeoutMilliseconds = 10000
                    };
                }

                Md.OnRspErrorEvent -= Md_OnRspErrorEvent;
                Md.OnRspErrorEvent += Md_OnRspErrorEvent;
                Md.OnHeartBeatWarningEvent -= Md_OnHeartBeatWarningEvent;
                Md.OnHeartBeatWarningEvent += Md_OnHeartBeatWarningEvent;
                Md.OnFrontDisconnectedEvent -= Md_OnFrontDisconnectedEvent;
                Md.OnFrontDisconnectedEvent += Md_OnFrontDisconnectedEvent;
                Md.OnRtnDepthMarketDataEvent -= Md_OnRtnDepthMarketDataEvent;
                Md.OnRtnDepthMarketDataEvent += Md_OnRtnDepthMarketDataEvent;
                // A failed market-data connect returns false before Td is created or touched. The
                // trading front is only tried once market data is up.
                if (!await Md.ConnectAsync(MdFrontAddr))
                {
                    return false;
                }

                // Login is requested only when not already logged in. IsLogined is checked again
                // after the request, and false stops the connect.
                if (!Md.IsLogined)
                {
                    await Md.ReqUserLoginAsync(BrokerID, UserID, Password);
                    if (!Md.IsLogined)
                    {
                        return false;
                    }
                }

                if (Td == null)
                {
                    // Td is built once, like Md, but no timeout is set on it here.
                    Td = new CtpTdApi(TdFrontAddr, BrokerID, UserID, Password, Logger, $"CtpTdFlow/");
                }

                Td.OnRspErrorEvent -= Td_OnRspErrorEvent;
                Td.OnRspErrorEvent += Td_OnRspErrorEvent;
                Td.OnHeartBeatWarningEvent -= Td_OnHeartBeatWarningEvent;
                Td.OnHeartBeatWarningEvent += Td_OnHeartBeatWarningEvent;
                Td.OnFrontDisconnectedEvent -= Td_OnFrontDisconnectedEvent;
                Td.OnFrontDisconnectedEvent += Td_OnFrontDisconnectedEvent;
                if (!await Td.ConnectAsync(TdFrontAddr))
                {
                    return false;
                }

                if (!Td.IsLogined)
                {
                    await Td.ReqUserLoginAsync(BrokerID, UserID, Password);
                    if (!Td.IsLogined)
                    {
                        return false;
                    }
                }

                // True only when both fronts are connected and logged in. Any exception along the
                // way is logged and yields false.
                return true;
            }
            catch (Exception e)
            {
                Logger.Error(e.ToString());
                return false;
            }
        }

        #region Td Callback

        private void Td_OnRtnTradeEvent(object sender, CThostFtdcTradeField e)
        {
            // Fills are forwarded only to the main account, on the main thread, where they change
            // its trade list.
            NeoAppCommon.Instance.ExecuteInMainThread(() =>
            {
                (MainTradingAccount as CtpTradingAccount)?.OnRtnTradeEvent_(sender, e);
            });
        }

        private void Td_OnRtnOrderEvent(object sender, CThostFtdcOrderField e)
        {
            // Order returns take the same path as fills: main thread, main account only.
            NeoAppCommon.Instance.ExecuteInMainThread(() =>
            {
                (MainTradingAccount as CtpTradingAccount)?.OnRtnOrderEvent_(sender, e);
            });
        }

        private void Td_OnFrontDisconnectedEvent(object sender, EFrontDisconnectedReason e)
        {
        }

        private void Td_OnHeartBeatWarningEvent(object sender, int e)
        {
        }

        /// <summary>
        /// Trading-front error responses are only logged. No retry or state change follows.
        /// </summary>
        private void Td_OnRspErrorEvent(object sender, NeoCtp.Api.CtpRsp e)
        {
            Logger.Error(e.ToString());
        }

        #endregion

        #region Md Callback

        private void Md_OnRtnDepthMarketDataEvent(object sender, CThostFtdcDepthMarketDataField e)
        {
            // Ticks for instruments that map to no symbol in this provider are dropped before any
            // conversion.
            if (GetSymbol(e.GetNeoSymbolContract(this)) is not Symbol symbol)
            {
                return;
            }
            // The tick is converted on the callback thread. Only the symbol update runs on the
            // main thread.
            var ret = e.ToNeo(this);

            NeoAppCommon.Instance.ExecuteInMainThread(() =>
            {
                symbol.UpdateByTick_(ret, true, true);
            });
        }

        private void Md_OnFrontDisconnectedEvent(object sender, EFrontDisconnectedReason e)
        {
        }

        private void Md_OnHeartBeatWarningEvent(object sender, int e)
        {
            // The heartbeat value is logged as received, as an error-level entry.
            Logger.Error($"Ctp Heartbeat Warn:{e}");
        }

        private void Md_OnRspErrorEvent(object sender, NeoCtp.Api.CtpRsp e)
        {
            Logger.Error(e.ToString);
        }

        #endregion

        /// <summary>
        /// 连接后执行
        /// </summary>
        /// <returns></returns>
        protected override async Task OnConnected()
        {
            #region 交易设置
            // Settlement information is confirmed before the account is refreshed. Both calls rely
            // on Td created and logged in by OnConnecting.
            await Td.ReqSettlementInfoConfirmAsync();
            await RefreshAccountInfo_();
            #endregion
        }

        /// <summary>
        /// 正在断开连接
        /// </summary>
        /// <returns></returns>
        protected override async Task OnDisConnecting()
        {
            // Market data is disconnected before trading. Both calls assume OnConnecting already
            // created Md and Td.
            await Md.DisconnectAsync();
            await Td.DisconnectAsync();
        }

        /// <summary>
        /// 已断开连接
        /// </summary>
        /// <returns></returns>
        protected override Task OnDisConnected()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// 添加或移除品种监听
        /// </summary>
        /// <param name="symbol"></param>
        /// <param name="sub"></param>
        /// <returns></returns>
        public async override Task<bool> DoSubscribe(ISymbolCommon symbol, bool sub = true)
        {
            // `sub` selects subscribe or unsubscribe for the one instrument ID from
            // ToCtpInstrumentID. True is returned whatever the request reports.
            if (sub)
            {
                await Md.SubMarketDataAsync(new[] { symbol.Contract.ToCtpInstrumentID() });
                return true;
            }

            await Md.UnSubMarketDataAsync(new[] { symbol.Contract.ToCtpInstrumentID() });
            return true;
        }

        public EExchange GetExchangeByInstrument(string instrument)
        {
            // The instrument is upper-cased and compared with Code over all known symbol infos, so
            // a lower-case ID still matches an upper-case code. The first match's exchange is
            // returned, or Unknown when nothing matches.
            var ins = instrument.ToUpper();
            var ret = NeoAppCommon.Instance.Container.Resolve<ISymbolManager>().SymbolInfos.Values.FirstOrDefault(p => p.Code == ins)?.Exchange;
            return ret ?? EExchange.Unknown;
        }

        /// <summary>
        /// Creates a provider with base defaults. No capability flags are set and no symbol infos
        /// are registered.
        /// </summary>
        public CtpProvider() { }

        /// <summary>
        /// 构造方法
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="entity"></param>
        /// <param name="manager"></param>
        public CtpProvider(NLog.ILogger logger, UserProviderEntity entity, object manager) : base(logger, entity, manager)
        {
            // Capability flags: no history data, but realtime data and trading.
            HasHistoryData = false;
            HasRealtimeData = true;
            IsTradeable = true;
            // Only futures whose exchange lies between SHFE and INE in EExchange's declared order,
            // both included, are registered. Each is keyed by its ProviderWideId, so a later entry
            // with the same ID replaces the earlier one.
            foreach(var item in NeoAppCommon.Instance.Container.Resolve<ISymbolManager>().SymbolInfos.Values.Where(p => p.SymbolType == ESymbolType.Future && p.Exchange >= EExchange.SHFE && p.Exchange <= EExchange.INE))
                SymbolInfos_[item.Contract.ProviderWideId] = item;
        }
    }
}
