using System.Runtime.CompilerServices;
using Serilog;

namespace GarvaNia.Util.Extensions
{
    public static class LoggerExtensions
    {
        /// <summary>
        /// Logs the name of the calling method at debug level.
        /// </summary>
        public static void Method(this ILogger logger, [CallerMemberName] string method = "")
        {
            logger.Debug("{Method}", method);
        }
    }
}
