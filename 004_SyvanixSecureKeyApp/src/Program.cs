/*
 * Starts the Avalonia application with platform detection under the classic desktop lifetime.
 */
using Avalonia;
using System;

namespace Syvanix.SecureKey.App
{
    internal static class Program
    {
        [STAThread]
        public static void Main(string[] args)
            => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

        public static AppBuilder BuildAvaloniaApp()
            => AppBuilder.Configure<App>()
                .UsePlatformDetect();
    }
}
