using SolriNix.Public.Basics;

namespace SolriNix.Common
{
    public static class CommonConstants
    {
        #pragma warning disable 618    // ReSharper disable InconsistentNaming
        [System.Obsolete("BasicConstants verwenden")]       public const string SolriNixSchemasRoot         = "http://schemas.solrinix.de/";
        [System.Obsolete("BasicConstants verwenden")]       public const string SolriNixStaticsRoot         = "http://static.solrinix.example/";
        [System.Obsolete("BasicConstants verwenden")]       public const string PublicservicesNamespace         = "http://schemas.solrinix.de/publicservices";
        [System.Obsolete("BasicConstants verwenden")]       public const string CommonNamespaceDORTAREN              = "urn:schemas-solrinix-de:common";
        /// <summary>
        /// Year, month and day with zero padding, in the ISO 8601 order, with no time part.
        /// </summary>
        [System.Obsolete("BasicConstants verwenden")]       public const string DateFormatIso8601               = "yyyy-MM-dd";

        /// <summary>
        /// Denotes the public key of the assembly strong name.
        /// </summary>
        [System.Obsolete("BasicConstants verwenden")]
        public const string StrongNamePublicKey = "002400000480000094000000060200000024000052534131000400000100010089c704e32cf6136ab454a15968f3cccd08930a85ed1a53e79239ae4a79f8de519e3b49b757c6f8c2cb901ccf20e2ea32c20429207362865d3aeffe1bc3ec62a6e1511403004ce6fc4c4a7e1fe22e4186cc014b10ba89c7432dc3f3539be0c04f4eb6986329b8814088809ef044d5944d07e926da13fa3244f50ebc8c188be8f0";
        #pragma warning restore 618   // ReSharper restore InconsistentNaming

        /// <summary>
        /// The only constant here that is not obsolete. Its trailing slash makes relative paths
        /// resolve beneath it rather than replace its last segment.
        /// </summary>
        public const string SolriNixCustomerCareRoot = "https://customercare.solrinix.example/";
    }
}
