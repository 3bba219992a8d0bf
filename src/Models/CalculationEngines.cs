/*
 * Enumerates three calculation engine identifiers as lower-case member names.
 */
namespace CyveLia.AnalyticsAPI.Qlik.Models
{
    public enum CalculationEngines
    {
        pa, spar, vault
    }
}
