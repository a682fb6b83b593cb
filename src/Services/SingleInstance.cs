using System.Net.Sockets;

namespace ZalmeRa.App.Services;

/// <summary>
/// One running instance per user: the first start listens on a Unix socket in the config folder;
/// a later start connects to it, which asks the first to show its window.
/// </summary>
public static class SingleInstance
{
    private static readonly string SocketPath = Path.Combine(AppPrefs.Dir, "instance.sock");

    private static Socket? _listener;

    /// <summary>Raised on a listener thread when a second start asks for the window.</summary>
    public static event Action? ShowRequested;

    public static bool TryBecomePrimary()
    {
        Directory.CreateDirectory(AppPrefs.Dir);
        if (File.Exists(SocketPath))
        {
            if (CanConnect()) return false;
            // Nobody answers: a socket left behind by a crash.
            File.Delete(SocketPath);
        }
        try
        {
            _listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            _listener.Bind(new UnixDomainSocketEndPoint(SocketPath));
            _listener.Listen(4);
        }
        catch (SocketException ex)
        {
            // Another start won the race to the socket.
            Logger.Warn("SingleInstance: " + ex.Message);
            return false;
        }
        new Thread(AcceptLoop) { IsBackground = true, Name = "SingleInstance" }.Start();
        return true;
    }

    public static void SignalPrimary()
    {
        try
        {
            using var s = Connect();
            s.Send("show\n"u8);
        }
        catch (SocketException ex) { Logger.Warn("SingleInstance.SignalPrimary: " + ex.Message); }
    }

    private static Socket Connect()
    {
        var s = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        try { s.Connect(new UnixDomainSocketEndPoint(SocketPath)); }
        catch { s.Dispose(); throw; }
        return s;
    }

    private static bool CanConnect()
    {
        try { using var s = Connect(); return true; }
        catch (SocketException) { return false; }
    }

    private static void AcceptLoop()
    {
        while (true)
        {
            try
            {
                using var client = _listener!.Accept();
                var buffer = new byte[16];
                if (client.Receive(buffer) > 0) ShowRequested?.Invoke();
            }
            catch (Exception ex)
            {
                Logger.Warn("SingleInstance: " + ex.Message);
                return;
            }
        }
    }
}
