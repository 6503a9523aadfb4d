/*
 * Holds the installer's own version string.
 */
namespace YQWorkSetup
{
    /// <summary>
    /// 安装器自身版本号。
    /// </summary>
    public static class AppVersion
    {
        public const string Value = "0.3.11";
    }
}
