/*
 * Two outcomes of an API reply; APIResponse serialises them by name.
 */
namespace CyveLia.AnalyticsAPI.Qlik.Models
{
    public enum ResponseStatus
    {
        Success, Failed
    }
}
