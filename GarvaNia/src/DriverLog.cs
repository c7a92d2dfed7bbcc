/*
 * Forwards Serilog events to the driver framework's toolbox log. Each event is rendered with the
 * configured format provider, and DriverLogSink lets a logger configuration add this sink with one
 * call.
 */
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;
using System;
using VideoOS.Platform.DriverFramework.Utilities.Toolbox;

namespace GarvaNia
{
    public class DriverLog : ILogEventSink
    {
        readonly IFormatProvider _formatProvider;

        public DriverLog(IFormatProvider formatProvider)
        {
            _formatProvider = formatProvider;
        }

        public void Emit(LogEvent logEvent)
        {
            var message = logEvent.RenderMessage(_formatProvider);

            // Events without an exception go to trace output. Events with an exception go out as
            // errors under "Driver", with the exception text appended on a new line.
            if (logEvent.Exception is null)
                Log.Trace(message);
            else
                Log.LogError("Driver", $"{message}\n{logEvent.Exception}");
        }
    }

    public static class DriverLogExtensions
    {
        public static Serilog.LoggerConfiguration DriverLogSink(
            this LoggerSinkConfiguration loggerConfiguration,
            IFormatProvider formatProvider = null)
        {
            return loggerConfiguration.Sink(new DriverLog(formatProvider));
        }
    }
}
