/*
 * Carries version data: a version string, changelog lines, a build date string, and special-deal
 * message, link text and URL, with HaveSpecialDeal as the flag for them.
 */
namespace ServiceCredentials.Models
{
    public class NewVersionInfo
    {
        public string? Version { get; set; }
        public string[]? Changelog { get; set; }
        public bool HaveSpecialDeal { get; set; }
        public string? SpecialDealMessage { get; set; }
        public string? SpecialDealUrlText { get; set; }
        public string? SpecialDealURL { get; set; }
        public string? BuildDate { get; set; }
    }
}
