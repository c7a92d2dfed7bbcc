/*
 * Describes the driver to the platform through its fixed identity values, its supported products
 * and a factory for containers. A static constructor sets up the global Serilog logger and turns
 * the supported product list into product definitions before any instance is used.
 * CreateDriverInfo then hands these values to the platform.
 */
using GarvaNia.Api.Models;
using Serilog;
using System.Collections.Generic;
using VideoOS.Platform.DriverFramework.Data.Settings;
using VideoOS.Platform.DriverFramework.Definitions;

namespace GarvaNia.DriverFramework
{
    public class DriverDefinition : VideoOS.Platform.DriverFramework.DriverDefinition
    {
        public static readonly System.Guid Guid = new System.Guid("d2052773-cd44-4a13-80ae-0cc7960e7197");
        public static readonly string Name = "Dallabex";
        public static readonly string GroupName = "Dallabex";
        /// <summary>
        /// Read from the assembly's version, so it follows the built assembly rather than a value
        /// set here.
        /// </summary>
        public static readonly string Version = typeof(DriverDefinition).Assembly.GetName().Version.ToString();
        public static readonly List<Api.Models.Product> SupportedProducts = new List<Api.Models.Product>
        {
            Api.Models.Product.T2,
            Api.Models.Product.T2P,
            Api.Models.Product.T3,
        };

        public static readonly List<ProductDefinition> SupportedProductDefinitions;
        /// <summary>
        /// Static field initializers run before this body in textual order, so SupportedProducts is
        /// already filled when the loop reads it. The product definitions keep that list's order.
        /// </summary>
        static DriverDefinition()
        {
            // Initializing the static, only need to do it once
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Debug()
                .WriteTo.DriverLogSink()
                .CreateLogger();

            var line = new string('-', 30);
            Log.Information(line + " Integration: " + Name + " - Version: " + Version + " " + line);

            SupportedProductDefinitions = new List<ProductDefinition>();
            foreach (var product in SupportedProducts)
            {
                SupportedProductDefinitions.Add(new ProductDefinition
                {
                    Id = product.Guid(),
                    Name = product.Name()
                });
            }
        }
        protected override DriverInfo CreateDriverInfo()
        {
            return new DriverInfo(Guid, Name, GroupName, Version, SupportedProductDefinitions);
        }

        /// <summary>
        /// The URI, user name, password and hardware settings are ignored, and every container is
        /// built from this definition alone.
        /// </summary>
        protected override VideoOS.Platform.DriverFramework.Container CreateContainer(System.Uri uri, string userName, System.Security.SecureString password, ICollection<HardwareSetting> hardwareSettings)
        {
            return new Container(this);
        }
    }
}
