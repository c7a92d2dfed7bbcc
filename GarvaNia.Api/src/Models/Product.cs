/*
 * Product models with explicit numeric codes; no member has the value 6.
 */
namespace GarvaNia.Api.Models
{
    public enum Product {
        T1 = 1,
        T1_XT = 2,

        M2_MVB_10 = 3,
        M2_MVB_20 = 4,
        M2_MVB_30 = 5,

        T2 = 7,
        T2P = 8,

        T3 = 9
    }
}
