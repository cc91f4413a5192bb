using System.ComponentModel;
using Neo.Api;
using Neo.Api.Common;
using Neo.Api.Entities;
using Neo.Api.Providers;

namespace Neo.Plugin.Ctp.Api.Providers;

/// <summary>
/// 简易测试通，现已没有，无意义了
/// </summary>
public enum ECtpDemoServer
{
    No,
    Demo1,
    Demo24
}

/// <summary>
/// Gateway connection settings. Market data and trading use separate front addresses.
/// </summary>
public interface ICtpProvider : IProvider, INotifyPropertyChanged, IInstance, IWithEntity
{
    /// <summary>
    /// 行情前置机地址
    /// </summary>
    string MdFrontAddr {get;set;}

    /// <summary>
    /// 交易前置机地址
    /// </summary>
    string TdFrontAddr { get; set; }

    /// <summary>
    /// 简易测试服务器
    /// </summary>
    ECtpDemoServer DemoServer { get; set; }

    /// <summary>
    /// 经纪公司代码
    /// </summary>
    string BrokerID { get; set; }

    /// <summary>
    /// 账号
    /// </summary>
    string UserID { get; set; }

    /// <summary>
    /// 密码
    /// </summary>
    string Password { get; set; }
    /// <summary>
    /// Resolves the exchange for an instrument ID. Contract and tick conversion call this for every
    /// record.
    /// </summary>
    EExchange GetExchangeByInstrument(string instrument);
}
