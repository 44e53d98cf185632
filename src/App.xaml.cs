/*
 * Points the shared Serilog logger at ControlServiceUI.log in the program folder at startup, and
 * flushes it on exit.
 */
using System;
using System.IO;
using System.Windows;
using Serilog;

namespace ControlServiceUI
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            Log.Logger = new LoggerConfiguration()
                .WriteTo.File(Path.Combine(AppContext.BaseDirectory, "ControlServiceUI.log"))
                .CreateLogger();
            base.OnStartup(e);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Flushed before base.OnExit so that buffered entries reach the file before the
            // process ends.
            Log.CloseAndFlush();
            base.OnExit(e);
        }
    }
}
