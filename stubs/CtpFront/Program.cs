// Stand-in for a broker's CTP fronts: `dotnet run --project stubs/CtpFront -- stubs/CtpFront/front.json`.
// Each line on standard input is an order or a trade report as JSON, stored and pushed to the trading clients.
using System;
using System.IO;
using System.Threading;
using CtpFront;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

var front = new Front(JObject.Parse(File.ReadAllText(args[0])));
front.Start();
Console.WriteLine($"md front {front.MdFrontAddr}, td front {front.TdFrontAddr}; type an order or a trade report as one JSON line");
string line;
while ((line = Console.ReadLine()) != null)
{
    try
    {
        front.Report(JObject.Parse(line));
    }
    catch (JsonException e)
    {
        Console.WriteLine(e.Message);
    }
}
Thread.Sleep(Timeout.Infinite);
