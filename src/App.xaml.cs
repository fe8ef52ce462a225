/*
 * Routes all three unhandled-exception channels (UI dispatcher, app domain, unobserved tasks) to
 * one shared LogService, tagged "ERROR"/"APP" and named by source.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using SecurityChat.Client.Services.Local;

namespace SecurityChat.Client;

public partial class App : Application
{
    private readonly LogService _logService = new();

    public App()
    {
        DispatcherUnhandledException += async (_, e) => await _logService.WriteAsync("ERROR", "APP", "DispatcherUnhandledException", e.Exception);
        AppDomain.CurrentDomain.UnhandledException += async (_, e) =>
        {
            // ExceptionObject is typed object, so a thrown non-Exception value is not logged.
            if (e.ExceptionObject is Exception exception)
            {
                await _logService.WriteAsync("ERROR", "APP", "UnhandledException", exception);
            }
        };
        TaskScheduler.UnobservedTaskException += async (_, e) => await _logService.WriteAsync("ERROR", "APP", "UnobservedTaskException", e.Exception);
    }
}
