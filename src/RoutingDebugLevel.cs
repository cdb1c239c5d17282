/*
 * Ordered logging thresholds; higher registry values enable more event entries.
 */
namespace Microsoft.Exchange.SBR
{
    internal enum RoutingDebugLevel
    {
        basic = 1,
        debug = 2,
        advanced = 3,
        full = 4,
        all = 5,
        always = 6
    }
}
