// Stand-in for a broker's CTP fronts, market data and trading: serves the data of front.json to the CTP
// wrapper replacement (stubs/NeoCtp), one JSON object a line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CtpFront;

/// <summary>
/// A real CTP front speaks its own binary protocol, which this JSON-lines server does not. Only the
/// replacement wrapper in stubs/NeoCtp can talk to it.
/// </summary>
public class Front(JObject data)
{
    readonly List<Session> sessions_ = new();
    readonly List<TcpListener> listeners_ = new();

    public string MdFrontAddr { get; private set; }
    public string TdFrontAddr { get; private set; }

    public int SessionCount
    {
        get { lock (sessions_) return sessions_.Count; }
    }

    /// <summary>Listens at both addresses of the data; port 0 takes a free one, which the properties then show.</summary>
    public void Start()
    {
        MdFrontAddr = Listen((string)data["MdFrontAddr"], false);
        TdFrontAddr = Listen((string)data["TdFrontAddr"], true);
    }

    /// <summary>Stops listening and drops every connection.</summary>
    public void Stop()
    {
        listeners_.ForEach(l => l.Stop());
        lock (sessions_) sessions_.ForEach(s => s.Client.Dispose());
    }

    /// <summary>Stores an order (replacing the one with its OrderSysID) or a trade, and pushes it to each logged-in trading client.</summary>
    public void Report(JObject report)
    {
        var trade = report["TradeID"] != null;
        lock (data)
        {
            var list = (JArray)data[trade ? "Trades" : "Orders"];
            if (!trade) list.Where(o => (string)o["OrderSysID"] == (string)report["OrderSysID"]).ToList().ForEach(o => o.Remove());
            list.Add(report);
        }
        lock (sessions_)
            sessions_.Where(s => s.Trading && s.Logined).ToList().ForEach(s => s.Push(trade ? "Trade" : "Order", report));
    }

    string Listen(string addr, bool trading)
    {
        var uri = new Uri(addr);
        var listener = new TcpListener(IPAddress.Parse(uri.Host), uri.Port);
        listener.Start();
        listeners_.Add(listener);
        _ = AcceptAsync(listener, trading);
        return $"tcp://{uri.Host}:{((IPEndPoint)listener.LocalEndpoint).Port}";
    }

    async Task AcceptAsync(TcpListener listener, bool trading)
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync();
            }
            catch (Exception e) when (e is SocketException or ObjectDisposedException)
            {
                return;
            }
            _ = ServeAsync(new Session(client, trading));
        }
    }

    async Task ServeAsync(Session session)
    {
        lock (sessions_) sessions_.Add(session);
        if (!session.Trading) _ = PushTicksAsync(session);
        try
        {
            var reader = new StreamReader(session.Client.GetStream());
            string line;
            while ((line = await reader.ReadLineAsync()) != null) session.Send(Answer(session, JObject.Parse(line)));
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException) { }
        lock (sessions_) sessions_.Remove(session);
        session.Closed = true;
        session.Client.Dispose();
        Console.WriteLine($"{(session.Trading ? "td" : "md")} client left");
    }

    JObject Answer(Session session, JObject request)
    {
        var req = (string)request["Req"];
        var answer = new JObject { ["Id"] = request["Id"], ["ErrorID"] = 0 };
        if (req == "Login")
        {
            session.Logined = new[] { "BrokerID", "UserID", "Password" }.All(k => (string)request[k] == (string)data[k]);
            Console.WriteLine($"{(session.Trading ? "td" : "md")} login of {request["UserID"]}: {(session.Logined ? "ok" : "refused")}");
            return session.Logined ? answer : Error(answer, 3, "wrong broker, user or password");
        }
        if (!session.Logined) return Error(answer, 4, "not logged in");
        if (req is "Sub" or "UnSub")
        {
            lock (session.Instruments)
                foreach (var instrument in request["Instruments"].Values<string>())
                    _ = req == "Sub" ? session.Instruments.Add(instrument) : session.Instruments.Remove(instrument);
            return answer;
        }
        var key = req switch
        {
            "QryTradingAccount" => "TradingAccount",
            "QryOrder" => "Orders",
            "QryTrade" => "Trades",
            "QryInvestorPositionDetail" => "PositionDetails",
            _ => null
        };
        if (key != null)
            lock (data) answer["Data"] = data[key].DeepClone();
        else if (req != "SettlementInfoConfirm")
            return Error(answer, 5, $"unknown request {req}");
        return answer;
    }

    static JObject Error(JObject answer, int id, string message)
    {
        answer["ErrorID"] = id;
        answer["ErrorMsg"] = message;
        return answer;
    }

    /// <summary>Once a second, each instrument the client subscribes gets its next tick, going round its ticks.</summary>
    async Task PushTicksAsync(Session session)
    {
        // A real market-data front pushes quotes as the exchange publishes them. This one only
        // replays the ticks in the data, so times and prices repeat.
        var next = new Dictionary<string, int>();
        while (!session.Closed)
        {
            await Task.Delay(1000);
            string[] instruments;
            lock (session.Instruments) instruments = session.Instruments.ToArray();
            foreach (var instrument in instruments)
            {
                var ticks = data["Ticks"].Where(t => (string)t["InstrumentID"] == instrument).ToList();
                if (ticks.Count == 0) continue;
                var n = next.GetValueOrDefault(instrument);
                next[instrument] = n + 1;
                session.Push("Tick", ticks[n % ticks.Count]);
            }
        }
    }

    class Session(TcpClient client, bool trading)
    {
        readonly StreamWriter writer_ = new(client.GetStream()) { AutoFlush = true };

        public TcpClient Client => client;
        public bool Trading => trading;
        public bool Logined { get; set; }
        public bool Closed { get; set; }
        public HashSet<string> Instruments { get; } = new();

        public void Push(string push, JToken data) => Send(new JObject { ["Push"] = push, ["Data"] = data });

        public void Send(JObject message)
        {
            try
            {
                lock (writer_) writer_.WriteLine(message.ToString(Formatting.None));
            }
            catch (Exception e) when (e is IOException or ObjectDisposedException) { }
        }
    }
}
