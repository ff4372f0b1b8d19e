/*
 * Entry point that configures Avalonia with platform detection and trace logging, then runs App
 * under the classic desktop lifetime.
 */
using Avalonia;

namespace PalworldSaveConverter.UI;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
