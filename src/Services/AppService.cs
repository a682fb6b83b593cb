using System.Net.Http;
using System.Text.Json;

namespace ZalmeRa.App.Services;

/// <summary>
/// Member order fixes each value's number; reordering changes anything stored or compared
/// numerically.
/// </summary>
public enum ConnectionState { Disconnected, Connecting, Connected, Disconnecting }
public enum ThemeMode { System, Light, Dark }
public enum TunnelMode { Tun, Proxy }
