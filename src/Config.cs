using System;

namespace BraroVo;

public static class Config
{
    public const string Version = "3.1.0";

    /// <summary>
    /// Base address of the school directory. The BRAROVO_DIRECTORY_URL environment variable
    /// replaces it, so a run can point it at this machine.
    /// </summary>
    public static string DirectoryUrl
    {
        get
        {
            var v = (Environment.GetEnvironmentVariable("BRAROVO_DIRECTORY_URL") ?? "").Trim().TrimEnd('/');
            return v != "" ? v : "https://directory.example";
        }
    }
}
