/*
 * Keeps one CTP trading account's balance, orders, fills and position details in step with the
 * trading front. The constructor copies the account fields and hooks the order-error events of the
 * provider's Td. When the provider reports Connected, it loads orders, trades and position details
 * in that order, each after a one-second wait, and repeats a failed load while still connected.
 * Live order and trade returns, forwarded by CtpProvider on the main thread, change the same
 * collections. Orders are matched by OrderSysID and fills by TradeID, so query results and live
 * returns do not duplicate each other.
 */
using Neo.Api.Providers;
using Neo.Api.Symbols;
using Neo.Api.Trading;
using Neo.Common.Symbols;
using Neo.Common.Trading;
using Neo.Plugin.Ctp.Helpers;
using Neo.Plugin.Ctp.Imp.Providers;
using NeoCtp;
using RLib.Base;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Neo.Plugin.Ctp.Imp.Trading
{
    /// <summary>
    /// Ctp交易账户
    /// </summary>
    public class CtpTradingAccount : TradingAccount
    {
        #region Ctp接口访问

        /// <summary>
        /// Ctp交易接口
        /// </summary>
        public ICtpTdApi Td => (Provider as CtpProvider).Td;

        #endregion

        #region 访问自Provider

        /// <summary>
        /// 具体持仓类型
        /// </summary>
        public override Type PositionType => typeof(CtpPosition);
        /// <summary>
        /// 具体委托类型
        /// </summary>
        public override Type OrderType => typeof(CtpOrder);
        /// <summary>
        /// 具体组合持仓类型
        /// </summary>
        public override Type CompositePositionType => typeof(CompositePosition);
        /// <summary>
        /// 具体成交类型
        /// </summary>
        public override Type TradeType => typeof(CtpTrade);

        #endregion

        #region 账户数据

        /// <summary>
        /// Ctp账户数据
        /// </summary>
        public CThostFtdcTradingAccountField Source_ { get; protected set; }

        #endregion

        #region 构造方法

        /// <summary>
        /// 构造方法
        /// </summary>
        /// <param name="provider"></param>
        /// <param name="field"></param>
        public CtpTradingAccount(IProvider provider, CThostFtdcTradingAccountField field) : base(provider, field.AccountID)
        {
            // Td is read through the provider, so the provider must have created Td first.
            // CtpProvider builds accounts only after the trading login.
            Update_(field);
            Td.OnErrRtnOrderInsertEvent  += Td_OnErrRtnOrderInsertEvent;
            Td.OnErrRtnOrderActionEvent += Td_OnErrRtnOrderActionEvent;
        }

        private void Td_OnErrRtnOrderInsertEvent(object sender, Tuple<CThostFtdcInputOrderField, CThostFtdcRspInfoField> e)
        {
        }

        private void Td_OnErrRtnOrderActionEvent(object sender, Tuple<CThostFtdcOrderActionField, CThostFtdcRspInfoField> e)
        {
        }

        #endregion

        #region 刷新账户信息

        /// <summary>
        /// 获取所有历史成交
        /// </summary>
        protected async Task GetTrades_()
        {
            try
            {
                await Task.Delay(1000);
                foreach (var field in (await Td.ReqQryTradeAsync()).Rsp2)
                {
                    // Fills are matched by Id against TradeID. Only fills not already held as a
                    // CtpTrade are added, so loading again on reconnect adds nothing twice.
                    var item = Trades_.FirstOrDefault(p => p.Id == field.TradeID);
                    if (item is not CtpTrade)
                    {
                        var trade = new CtpTrade(this, (Provider as CtpProvider).GetSymbol(field.InstrumentID.ToNeoSymbolContract(Provider as CtpProvider)), field);
                        Trades_.Add(trade);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error(e.ToString());
                // On failure the whole load runs again, including the one-second wait, for as long
                // as the provider stays Connected.
                if (Provider.ConnectionState == EConnectionState.Connected)
                {
                    await GetTrades_();
                }
            }
        }

        /// <summary>
        /// 获取所有委托
        /// </summary>
        protected async Task GetAllOrders_()
        {
            try
            {
                await Task.Delay(1000);
                foreach (var field in (await Td.ReqQryOrderAsync()).Rsp2)
                {
                    // An order already held is updated in place. It moves from pending to history
                    // once CheckIsFinished reports it finished.
                    if (AllOrders.FirstOrDefault(p => p.Id == field.OrderSysID) is CtpOrder order)
                    {
                        order.Update_(field);

                        if (PendingOrders.Any(p => p.Id == order.OrderSysID) && order.CheckIsFinished())
                        {
                            HistoryOrders_.Add(order);
                            PendingOrders_.Remove(order);
                        }
                    }
                    else
                    {
                        // A newly seen order goes to history or to pending according to
                        // IsFinished.
                        var item = new CtpOrder(this, (Provider as CtpProvider).GetSymbol(field.InstrumentID.ToNeoSymbolContract(Provider as CtpProvider)), field);
                        if (item.IsFinished)
                        {
                            HistoryOrders_.Add(item);
                        }
                        else
                        {
                            PendingOrders_.Add(item);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error(e.ToString());
                if (Provider.ConnectionState == EConnectionState.Connected)
                {
                    // Retried under the same rule as the trade load: only while the provider is
                    // still Connected.
                    await GetAllOrders_();
                }
            }
        }

        /// <summary>
        /// Composite positions are not loaded. The method completes at once.
        /// </summary>
        protected async Task GetCompositePositions_() { }
        protected async Task GetPositionDetails_()
        {
            IEnumerable<CtpPosition> delPositions = null;
            IEnumerable<CThostFtdcInvestorPositionDetailField> addPositions = null;
            try
            {
                await Task.Delay(1000);
                var ret = await Td.ReqQryInvestorPositionDetailAsync();
                // Position details are matched by TradeID and volume: local details absent from the
                // reply, or whose volume has changed, are removed, and reply entries not held
                // locally are added.
                delPositions = Positions.OfType<CtpPosition>().Where(p => !ret.Rsp2.Any(n => p.TradeID == n.TradeID && p.Quantity == n.Volume));
                addPositions = ret.Rsp2.Where(p => !Positions.OfType<CtpPosition>().Any(n => n.TradeID == p.TradeID && n.Quantity == p.Volume));

                // The two queries are evaluated when used, here and in the loop. For example, a
                // local detail with TradeID T1 and quantity 2 and a reply entry T1 with volume 1
                // do not match. The local detail is removed, and a new one with quantity 1 is
                // added.
                Positions_.RemoveRange(delPositions);
                foreach(var item in addPositions)
                {
                    // Reply entries with volume 0 are skipped, so closed details do not become
                    // positions.
                    if(item.Volume != 0)
                    {
                        var detail = new CtpPosition(this, (Provider as CtpProvider).GetSymbol(item.InstrumentID.ToNeoSymbolContract(Provider as CtpProvider)), item);
                        Positions_.Add(detail);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error(e.ToString());
                if (Provider.ConnectionState == EConnectionState.Connected)
                {
                    // Retried while the provider is still Connected, like the order and trade
                    // loads.
                    await GetPositionDetails_();
                }
            }
        }

        #endregion

        #region 回调响应

        public void OnRtnOrderEvent_(object sender, CThostFtdcOrderField e)
        {
            // Live order returns are matched by OrderSysID against all orders, pending and
            // history.
            if (AllOrders.FirstOrDefault(p => p.Id == e.OrderSysID) is CtpOrder order)
            {
                order.Update_(e);
                // The move to history happens only for an order still in the pending list, so a
                // finished order is never added to history twice.
                if (PendingOrders_.Contains(order) && order.CheckIsFinished())
                {
                    PendingOrders_.Remove(order);
                    HistoryOrders_.Add(order);
                }
            }
            else if (e.OrderSysID.Any())
            {
                var item = new CtpOrder(this, (Provider as CtpProvider).GetSymbol(e.GetNeoSymbolContract(Provider as CtpProvider)), e);
                // A newly seen order goes to history or to pending according to IsFinished.
                if (item.IsFinished)
                {
                    HistoryOrders_.Add(item);
                }
                else
                {
                    PendingOrders_.Add(item);
                }
            }

            // Every return is logged as indented JSON. This includes one with an empty OrderSysID,
            // which neither matched an order nor created one.
            Logger.Info(e.ToJson(Formatting.Indented));
        }

        public async void OnRtnTradeEvent_(object sender, CThostFtdcTradeField e)
        {
            // A fill already held, e.g. loaded by the query, is not added again.
            if (!Trades_.Any(p => p.Id == e.TradeID))
                Trades_.Add(new CtpTrade(this, (Provider as CtpProvider).GetSymbol(e.InstrumentID.ToNeoSymbolContract(Provider as CtpProvider)), e));

            Logger.Info(e.ToJson(Formatting.Indented));
        }

        public void Update_(CThostFtdcTradingAccountField field)
        {
            // The raw field is kept as Source_. The currency is always CNY, Equity comes from
            // Balance, and both margins come from ExchangeMargin.
            Source_ = field;

            Currency = Neo.Api.ECurrency.CNY;
            Equity = field.Balance;
            InitMargin = field.ExchangeMargin;
            MaintainMargin = field.ExchangeMargin;
        }

        #endregion

        protected override async void Con_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.Con_PropertyChanged(sender, e);
            // Only a change of ConnectionState to Connected triggers the loads, after the base
            // handler has run.
            if (e.PropertyName == nameof(Provider.ConnectionState) && Provider.ConnectionState == EConnectionState.Connected)
            {
                // Loads run one after another, so trades and position details are queried only
                // after the order load, and its retries, have finished.
                await GetAllOrders_();
                await GetTrades_();
                await GetPositionDetails_();
                await GetCompositePositions_();
            }
        }
    }
}
