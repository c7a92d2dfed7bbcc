/*
 * Maps each Product to its display code, name and fixed GUID, and groups products into series.
 * Capability checks such as live streaming or GPS are built from those series checks rather than
 * from per-product flags. Undefined enum values never reach the lookup table and get fallback
 * results instead.
 */
using GarvaNia.Api.Models;
using System;
using System.Collections.Generic;

namespace GarvaNia.Api.Models
{
    public static class ProductExtensions
    {

        class ProductInfo {
            public string Code { get; set; }
            public string Name { get; set; }
            public Guid Guid { get; set; }
        }

        /// <summary>
        /// Every defined Product has an entry, so a lookup that is guarded by IsValid cannot miss.
        /// Adding an enum member without adding a row here would throw KeyNotFoundException.
        /// </summary>
        static readonly Dictionary<Product, ProductInfo> ProductDetails = new Dictionary<Product, ProductInfo> {
            { Product.T1, new ProductInfo {Code = "T1", Name = "T1 Bodycam", Guid = new Guid("c5308f9c-ee27-44fe-8461-510e13bbd7c9") } },
            { Product.T1_XT, new ProductInfo {Code = "T1-XT", Name = "T1-XT Bodycam", Guid = new Guid("8b0273c8-8931-4f5d-8995-7c3ea28ccdb5") } },
            { Product.M2_MVB_10, new ProductInfo {Code = "M2-MVB-10", Name = "Mobile Video Box", Guid = new Guid("e222d181-d6c8-45f6-8c8f-7ce3893d87a2") } },
            { Product.M2_MVB_20, new ProductInfo {Code = "M2-MVB-20", Name = "Mobile Video Box", Guid = new Guid("b6f765e6-7037-42e1-b072-8b4b27ab39e6") } },
            { Product.M2_MVB_30, new ProductInfo {Code = "M2-MVB-30", Name = "Mobile Video Box", Guid = new Guid("5e3229ec-9757-4dec-976a-7f81c2333cc9") } },
            { Product.T2, new ProductInfo {Code = "T2", Name = "T2 Bodycam", Guid = new Guid("9d2dd703-8c0d-4668-aad7-3c444aef9eaf") } },
            { Product.T2P, new ProductInfo {Code = "T2P", Name = "T2+ Bodycam", Guid = new Guid("35f3da53-72a3-46b7-9245-670c7ada0d94") } },
            { Product.T3, new ProductInfo {Code = "T3", Name = "T3 Bodycam", Guid = new Guid("b056c2b8-9ab2-477f-8a86-eb8bbbe7f40c") } }
        };

        public static bool IsValid(this Product product) => Enum.IsDefined(typeof(Product), product);

        /// <summary>
        /// For an undefined value such as (Product)6, Code gives "#6", Name gives "Unknown product
        /// #6" and Guid gives Guid.Empty.
        /// </summary>
        public static string Code(this Product product) => !product.IsValid() ? $"#{(int)product}" : ProductDetails[product].Code;
        public static string Name(this Product product) => !product.IsValid() ? $"Unknown product #{(int)product}" : ProductDetails[product].Name;
        public static Guid Guid(this Product product) => !product.IsValid() ? default(Guid) : ProductDetails[product].Guid;

        public static bool IsMVBSeries(this Product product) => product == Product.M2_MVB_10 || product == Product.M2_MVB_20 || product == Product.M2_MVB_30;
        public static bool IsT1Series(this Product product) => product == Product.T1 || product == Product.T1_XT;
        public static bool IsT2Series(this Product product) => product == Product.T2 || product == Product.T2P;
        public static bool IsT3Series(this Product product) => product == Product.T3;

        /// <summary>
        /// Bodycams are every T-series product; the M2-MVB models are the only products outside
        /// this group.
        /// </summary>
        public static bool IsBodyCam(this Product product) => product.IsT1Series() || product.IsT2Series() || product.IsT3Series();

        /// <summary>
        /// Each capability is a union of series, so a T2 supports recordings and GPS but not live
        /// streaming or pan-tilt-zoom, while a T3 supports all three of those but not
        /// pan-tilt-zoom.
        /// </summary>
        public static bool SupportsLiveStream(this Product product) => product.IsMVBSeries() || product.IsT3Series();
        public static bool SupportsRecordings(this Product product) => product.IsT2Series() || product.IsT3Series();
        public static bool SupportsGpsLocation(this Product product) => product.IsT2Series() || product.IsT3Series();
        public static bool SupportsPanTiltZoom(this Product product) => product.IsMVBSeries();

    }
}
