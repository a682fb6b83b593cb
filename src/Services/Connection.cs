/*
 * Declares enumerations for connection lifecycle state, tunnelling mode and theme preference.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using CommunityToolkit.Mvvm.ComponentModel;
using ZalmeRa.App.Models;

namespace ZalmeRa.App.Services;

public enum ConnectionState { Disconnected, Connecting, Connected, Disconnecting }

public enum TunnelMode { Tun, Proxy }
public enum ThemeMode { System, Light, Dark }
