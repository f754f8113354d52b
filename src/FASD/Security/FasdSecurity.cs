/*
 * Sets up the shared password protection helper. Init builds a cSecurePassword from the FFH
 * string, gives it the RSA key data held in FFK, and installs it as cSecurePassword.Instance.
 * Until Init runs, that static property keeps whatever it held before. Each further call replaces
 * it with a freshly built object.
 */
using LORDALIX.Logging;
using LORDALIX.Security;
using System.Security.Cryptography;
using System.Security.Principal;

namespace LORDALIX.FASD.Security
{
#pragma warning disable CA2211 // nicht konstante Felder sichtbar machen
    public static class FasdSecurity
    {
        /// <summary>
        /// Passed unchanged to the cSecurePassword constructor in Init. Like FFK, it is public and
        /// readonly, so it is fixed once the type is initialised.
        /// </summary>
        public static readonly string FFH = "1eXUtLU7m1ryoyV6JtKO";

        /// <summary>
        /// RSA key data for the secure password handling
        /// </summary>
        public static readonly string FFK = "3exYuyPezbYTXa12CBBV1f06jwAtcNmEVtI6O4ub5xJKRIyGAqObasswDOC9v4pxtMayzJXB3hhbkqWc3nuP0I6zoaQGu5deOOCn9m9YDgkx0no05cUTnaipbZHwJy6kFXIkxoFEIdFhWNFQa3bY2GmBy7sRVMsPLttSYWDDzfxvnRfcqFakWDa/Xac8mq3QoEPhlORLbSl4GC0GbZZGd8x8LIRij6Njw2Nz9L+h+VIZw46/R/o59rqcMpLQ2sU0p15WR5S/aN/lyml3axZIz8P88mFYZpATAlHF3LoIn/3BlDfdQ4Zg0ADVCAW01aoRv6m6uKt4DCoPcDnckM+thNwGkUvizMknQii8V29y4faMV7Mk8w8/1xEBlUwNs7aTcdPBvsiHdfDZyIK/lqWgQI/RqFCtnjlzm+qir++HJVcMOPyy9re81uxoNVk4uXJ4P+fT4Wl+Ni9cC3oUhO4Jtfxjp9ibcD20lC8M/hjZzNuGi5c8me+HUY9/J7UQMr6T87hsydD7Obqmfo2D8pQRVH7SJUcm1+bGwVxLJtlz2k9fAElEG7IG3C7pKqMeAwrFlGqY0ndVBP+5NYDUAyuWy9ZpaEKNwPx1ELuRKlSbqjzJXsNFP7Ye5rhU5rH7KgCLkghvVHzHoo4qTDHFrp0J5D/2KeIDG6ANH/pgzQ0xign6LfTCTxkwTI1V0E+Wz1MUbrJxETGVes1udlyo+qlJZcp4BiXiQ5ziH7C/ldKJk1COaRtqM8YdPHfkZeAtQcDh9i34U8Dfo73Op8Ymobt4KvdPunMf0Iws33yLpsBlWxFEa82lyde6CdQeZui8/ALUf98078Iz687tix5eaHUfadOfB0mUesi+43FP/Tl1g2DbGCVmO3oAKfI/qvs/GfzZrlcAyE4Pr7dnfjed8drzbmYfjD5vMlnuyU15G6P9hk/ivTUC8NzJAQZCQCz/mO4M5eUm5Yj+cgWc3Es+bRj6GVb9Vzd5O3YWOfGpGrMGa8jYlHdIBZ9V9T5E6kKsp2ouZXMwtWWwYREHhPVC9NB6EWsBTvJGtA8Wd9YUyqD8+bT685/ONvs+F5Exai0CdMhUYIuDRS1fRFl30y2hqoyQ/eLRymZ090tqSVnggO7fS+KF5WSDyppYh/2lt5bQ61qcFerDg4Gs2BQb8V15on3cMTdm7UCVYlVrKryrS1mvmRA25UOT10w3eKLlOhSJ4geVglap7V1iCKZ3A/1O+wJ1u/hbDvcDNHqoG28AuM9ciGXw0qKD9Vp7/bHsKP+Bx7zFkzT9PrIo/4T7aYmKOoZ3INNBLXFVB88GLGr2IJc4jPjwl9hHZbypklWweEEKpk32aoO8ZkHb4fEx62xsNaTZ8/blOFiQX73Da/z+GJIwZw4sergyJ28MqEpNq/9spVLMLGO9d1SMZAtNaj7sGyIFbJc+EU2uv2oreBz3Y8qtbwREt+O2LUenPOjOgp86zpJiAUExbhMP7GHSp0CJY2U3Sx/EaLRgc+it7g+1jlNSRdy4xNDwDxq1S1ikBVzJCClKqsP9K/d4WSsejLMqCMwCXverGfKcQbFEjfTt7q6hh9xE/rZXsjSEQmM1d3zCr+tQ";

        public static void Init()
        {
            cSecurePassword CP = new (FFH);
            // The key is applied before the object is published through Instance, so Init only
            // ever installs a configured object. The null and false arguments are passed as they
            // stand.
            CP.SetRsaKey(FFK, null, false);
            cSecurePassword.Instance = CP;
        }
    }
#pragma warning restore CA2211 // nicht konstante Felder sichtbar machen
}
