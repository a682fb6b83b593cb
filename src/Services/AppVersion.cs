using System.Reflection;

namespace ZalmeRa.App.Services;

public static class AppVersion
{
    /// <summary>Major.Minor.Build of the executing assembly's version, or an empty
    /// string when the version is unavailable.</summary>
    public static string DisplayVersion
    {
        get
        {
            var v = Assembly.GetExecutingAssembly().GetName().Version;
            return v is not null ? $"{v.Major}.{v.Minor}.{v.Build}" : "";
        }
    }
}
