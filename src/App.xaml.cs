/*
 * Starts error reporting, then analytics and a launch event, before WPF's normal startup runs; on
 * exit it disposes the error-reporting handle before the base exit.
 */
using System;
using System.Reflection;
using System.Windows;
using EvveVex.Services;
using Sentry;

namespace EvveVex
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private IDisposable? _sentryDisposable;

        protected override void OnStartup(StartupEventArgs e)
        {
            InitializeSentry();

            // Initialize analytics
            AnalyticsManager.Initialize();
            AnalyticsManager.TrackAppLaunched();

            base.OnStartup(e);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // The field is set only by InitializeSentry, so the null check covers an exit that
            // happens before startup assigned it.
            _sentryDisposable?.Dispose();
            base.OnExit(e);
        }

        private void InitializeSentry()
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            var versionString = version != null ? $"{version.Major}.{version.Minor}.{version.Build}" : "1.0.0";

            _sentryDisposable = SentrySdk.Init(options =>
            {
                options.Dsn = System.Configuration.ConfigurationManager.AppSettings["SentryDsn"] ?? "";
                options.Debug = false; // Set to true for debugging
                options.AutoSessionTracking = true;
                options.Release = $"com.privivel.EvveVex@{versionString}";
                options.Environment = "development";
            });
        }
    }
}
