namespace SlideStudio;

// What net48 (Mono's framework) lacks of the newer framework calls the files make, beside what
// the Polyfill package covers.
static class Compat
{
    /// <summary>
    /// Elsewhere Mono's WinForms, libgdiplus and the system's libraries stand behind the framework.
    /// </summary>
    internal static bool Windows => Environment.OSVersion.Platform == PlatformID.Win32NT;

    extension(float)
    {
        public static bool IsFinite(float f) => !float.IsNaN(f) && !float.IsInfinity(f);
    }

    extension(double)
    {
        public static bool IsFinite(double d) => !double.IsNaN(d) && !double.IsInfinity(d);
    }
}

/// <summary>
/// What the .NET 6+ WinForms template generates; on net48 the same two settings by hand.
/// </summary>
static class ApplicationConfiguration
{
    internal static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
