// Replacement of the CTP wrapper's API: CtpMdApi and CtpTdApi connect to a front at tcp://host:port
// (stubs/CtpFront) and talk to it, one JSON object a line. Requests carry "Req" and "Id"; answers carry
// the same "Id", "ErrorID", "ErrorMsg" and "Data"; pushes carry "Push" and "Data".
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using NeoCtp.Api;
using NeoCtp.Enums;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;

namespace NeoCtp.Enums
{
    public enum EFrontDisconnectedReason { ReadFailed }
}

namespace NeoCtp.Api
{
    public class CtpRsp
    {
        public int ErrorID { get; set; }
        public string ErrorMsg { get; set; }
        public override string ToString() => $"ErrorID: {ErrorID}, ErrorMsg: {ErrorMsg}";
    }

    public class CtpRsp<T> : CtpRsp
    {
        [JsonProperty("Data")]
        public T Rsp2 { get; set; }
    }
}

namespace NeoCtp
{
    public interface ICtpApi
    {
        event EventHandler<CtpRsp> OnRspErrorEvent;
        event EventHandler<int> OnHeartBeatWarningEvent;
        event EventHandler<EFrontDisconnectedReason> OnFrontDisconnectedEvent;
        bool IsLogined { get; }
        Task<bool> ConnectAsync(string frontAddr);
        Task<CtpRsp> ReqUserLoginAsync(string brokerID, string userID, string password);
        Task DisconnectAsync();
    }

    public interface ICtpMdApi : ICtpApi
    {
        event EventHandler<CThostFtdcDepthMarketDataField> OnRtnDepthMarketDataEvent;
        Task<CtpRsp> SubMarketDataAsync(string[] instruments);
        Task<CtpRsp> UnSubMarketDataAsync(string[] instruments);
    }

    public interface ICtpTdApi : ICtpApi
    {
        event EventHandler<CThostFtdcOrderField> OnRtnOrderEvent;
        event EventHandler<CThostFtdcTradeField> OnRtnTradeEvent;
        event EventHandler<Tuple<CThostFtdcInputOrderField, CThostFtdcRspInfoField>> OnErrRtnOrderInsertEvent;
        event EventHandler<Tuple<CThostFtdcOrderActionField, CThostFtdcRspInfoField>> OnErrRtnOrderActionEvent;
        Task<CtpRsp> ReqSettlementInfoConfirmAsync();
        Task<CtpRsp<CThostFtdcTradingAccountField>> ReqQryTradingAccountAsync();
        Task<CtpRsp<List<CThostFtdcOrderField>>> ReqQryOrderAsync();
        Task<CtpRsp<List<CThostFtdcTradeField>>> ReqQryTradeAsync();
        Task<CtpRsp<List<CThostFtdcInvestorPositionDetailField>>> ReqQryInvestorPositionDetailAsync();
    }
}

namespace NeoCtp.Imp
{
    /// <summary>What the market-data and the trading API share: the connection, requests and login.</summary>
    public abstract class CtpApi(ILogger logger) : ICtpApi
    {
        readonly ConcurrentDictionary<int, TaskCompletionSource<JObject>> requests_ = new();
        TcpClient client_;
        StreamWriter writer_;
        int requestId_;

        public int TimeoutMilliseconds { get; set; } = 10000;
        public bool IsLogined { get; private set; }
        public event EventHandler<CtpRsp> OnRspErrorEvent;
#pragma warning disable CS0067 // the front sends no heartbeat
        public event EventHandler<int> OnHeartBeatWarningEvent;
#pragma warning restore CS0067
        public event EventHandler<EFrontDisconnectedReason> OnFrontDisconnectedEvent;

        /// <summary>False when nothing listens at the address.</summary>
        public async Task<bool> ConnectAsync(string frontAddr)
        {
            var uri = new Uri(frontAddr);
            var client = new TcpClient();
            try
            {
                await client.ConnectAsync(uri.Host, uri.Port);
            }
            catch (SocketException)
            {
                client.Dispose();
                return false;
            }
            await DisconnectAsync();
            client_ = client;
            writer_ = new StreamWriter(client.GetStream()) { AutoFlush = true };
            _ = ReadAsync(client);
            return true;
        }

        public async Task<CtpRsp> ReqUserLoginAsync(string brokerID, string userID, string password)
        {
            var rsp = await RequestAsync<object>("Login", new { BrokerID = brokerID, UserID = userID, Password = password });
            IsLogined = rsp.ErrorID == 0;
            return rsp;
        }

        public Task DisconnectAsync()
        {
            var client = client_;
            client_ = null;
            IsLogined = false;
            client?.Dispose();
            return Task.CompletedTask;
        }

        /// <summary>Sends a request and waits TimeoutMilliseconds at most for its answer.</summary>
        protected async Task<CtpRsp<T>> RequestAsync<T>(string request, object args = null)
        {
            var id = Interlocked.Increment(ref requestId_);
            var answer = requests_[id] = new TaskCompletionSource<JObject>(TaskCreationOptions.RunContinuationsAsynchronously);
            var message = args == null ? new JObject() : JObject.FromObject(args);
            message["Req"] = request;
            message["Id"] = id;
            try
            {
                lock (requests_) writer_.WriteLine(message.ToString(Formatting.None));
                var rsp = (await answer.Task.WaitAsync(TimeSpan.FromMilliseconds(TimeoutMilliseconds))).ToObject<CtpRsp<T>>();
                if (rsp.ErrorID != 0) OnRspErrorEvent?.Invoke(this, rsp);
                return rsp;
            }
            finally
            {
                requests_.TryRemove(id, out _);
            }
        }

        protected abstract void OnPush(string push, JToken data);

        async Task ReadAsync(TcpClient client)
        {
            try
            {
                var reader = new StreamReader(client.GetStream());
                string line;
                while ((line = await reader.ReadLineAsync()) != null)
                {
                    var message = JObject.Parse(line);
                    if (message["Push"] != null) OnPush((string)message["Push"], message["Data"]);
                    else if (requests_.TryGetValue((int)message["Id"], out var answer)) answer.TrySetResult(message);
                }
            }
            catch (Exception e) when (e is IOException or ObjectDisposedException) { }
            // A connection closed by DisconnectAsync is not the front's doing.
            if (client != client_) return;
            IsLogined = false;
            logger?.Warn("Ctp front disconnected");
            // Every drop is reported as ReadFailed, and nothing reconnects afterwards. The CTP API
            // tells read, write and heartbeat failures apart and keeps retrying the front by
            // itself after a disconnect.
            OnFrontDisconnectedEvent?.Invoke(this, EFrontDisconnectedReason.ReadFailed);
        }
    }

    public class CtpMdApi : CtpApi, ICtpMdApi
    {
        /// <summary>
        /// Only the logger is kept: the address and credentials must be given again to ConnectAsync
        /// and ReqUserLoginAsync. The CTP API keeps its flow files under flowPath, but this class
        /// writes no files and ignores isUsingUdp.
        /// </summary>
        public CtpMdApi(string front, string brokerID, string userID, string password, ILogger logger, string flowPath, bool isUsingUdp) : base(logger) { }

        public event EventHandler<CThostFtdcDepthMarketDataField> OnRtnDepthMarketDataEvent;

        public async Task<CtpRsp> SubMarketDataAsync(string[] instruments) => await RequestAsync<object>("Sub", new { Instruments = instruments });

        public async Task<CtpRsp> UnSubMarketDataAsync(string[] instruments) => await RequestAsync<object>("UnSub", new { Instruments = instruments });

        protected override void OnPush(string push, JToken data) =>
            OnRtnDepthMarketDataEvent?.Invoke(this, data.ToObject<CThostFtdcDepthMarketDataField>());
    }

    public class CtpTdApi : CtpApi, ICtpTdApi
    {
        /// <summary>
        /// As for the market-data API, only the logger is used, and nothing is written under
        /// flowPath.
        /// </summary>
        public CtpTdApi(string front, string brokerID, string userID, string password, ILogger logger, string flowPath) : base(logger) { }

        public event EventHandler<CThostFtdcOrderField> OnRtnOrderEvent;
        public event EventHandler<CThostFtdcTradeField> OnRtnTradeEvent;
#pragma warning disable CS0067 // this replacement sends no order, so none is refused
        public event EventHandler<Tuple<CThostFtdcInputOrderField, CThostFtdcRspInfoField>> OnErrRtnOrderInsertEvent;
        public event EventHandler<Tuple<CThostFtdcOrderActionField, CThostFtdcRspInfoField>> OnErrRtnOrderActionEvent;
#pragma warning restore CS0067

        public async Task<CtpRsp> ReqSettlementInfoConfirmAsync() => await RequestAsync<object>("SettlementInfoConfirm");

        public Task<CtpRsp<CThostFtdcTradingAccountField>> ReqQryTradingAccountAsync() => RequestAsync<CThostFtdcTradingAccountField>("QryTradingAccount");

        public Task<CtpRsp<List<CThostFtdcOrderField>>> ReqQryOrderAsync() => RequestAsync<List<CThostFtdcOrderField>>("QryOrder");

        public Task<CtpRsp<List<CThostFtdcTradeField>>> ReqQryTradeAsync() => RequestAsync<List<CThostFtdcTradeField>>("QryTrade");

        public Task<CtpRsp<List<CThostFtdcInvestorPositionDetailField>>> ReqQryInvestorPositionDetailAsync() =>
            RequestAsync<List<CThostFtdcInvestorPositionDetailField>>("QryInvestorPositionDetail");

        protected override void OnPush(string push, JToken data)
        {
            if (push == "Order") OnRtnOrderEvent?.Invoke(this, data.ToObject<CThostFtdcOrderField>());
            else if (push == "Trade") OnRtnTradeEvent?.Invoke(this, data.ToObject<CThostFtdcTradeField>());
        }
    }
}
