/*
 * Holds license details: whether license data is present, the owner's email, company and order
 * number, legacy and bundle flags, an end date, a mode and the license string.
 */
namespace ServiceCredentials.Models
{
    public class LicenseInfo
    {
        public bool HaveLicenseData { get; set; }
        public string? Email { get; set; }
        public string? Company { get; set; }
        public string? OrderNumber { get; set; }
        public bool IsLegacy { get; set; }
        public bool IsBundle { get; set; }
        public DateTime LicenseEndDate { get; set; }
        /// <summary>
        /// An unset DateTime is MinValue, so only an end date later than that counts as present.
        /// </summary>
        public bool HaveLicenseEndData => LicenseEndDate > DateTime.MinValue;
        public LicenseMode Mode { get; set; }
        public string? License { get; set; }

        public enum LicenseMode
        {
            Free = 0,
            Trial = 1,
            Pro = 2,
            Expired = 3
        }
    }
}
