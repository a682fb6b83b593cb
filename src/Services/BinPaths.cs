namespace ZalmeRa.App.Services;

/// <summary>Finds the helper programs: beside the app first, then on PATH.</summary>
public static class BinPaths
{
    /// <summary>The helper's path; when it is nowhere, the path beside the app, which does not exist.</summary>
    public static string Resolve(string name)
    {
        var beside = Path.Combine(AppContext.BaseDirectory, name);
        if (File.Exists(beside)) return beside;
        return (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(':', StringSplitOptions.RemoveEmptyEntries)
            .Select(dir => Path.Combine(dir, name))
            .FirstOrDefault(File.Exists) ?? beside;
    }
}
