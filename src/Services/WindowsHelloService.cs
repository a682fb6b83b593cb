namespace ZalmeRa.App.Services;

/// <summary>Windows Hello exists only on Windows; this Linux build has no app lock to offer.</summary>
public static class WindowsHelloService
{
    public static Task<bool> IsAvailableAsync() => Task.FromResult(false);
}
