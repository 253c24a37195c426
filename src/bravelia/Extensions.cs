/*
 * Exposes the assembly's name and version string for display.
 */
namespace bravelia.Helpers
{
    public static class Extensions
    {
        public static string AppName => typeof(Extensions).Assembly.GetName().Name;
        public static string AppVersion => typeof(Extensions).Assembly.GetName().Version.ToString();
    }
}
