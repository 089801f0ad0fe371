/*
 * Holds one stored license record: the key, instance id, hardware id, customer email, validation
 * timestamps, store and product ids, and product and variant names. It has no logic, and
 * Serializable marks it for serialization.
 */
using System;

namespace ProcUI.Licensing
{
    [Serializable]
    public class LicenseData
    {
        public string LicenseKey { get; set; }
        public string InstanceId { get; set; }
        public string HardwareId { get; set; }
        public string CustomerEmail { get; set; }
        public DateTime LastSuccessfulValidation { get; set; }
        public DateTime LastAttempt { get; set; }
        public int StoreId { get; set; }
        public int ProductId { get; set; }
        /// <summary>
        /// Null means no expiry date is stored.
        /// </summary>
        public DateTime? ExpiresAt { get; set; }
        public bool IsTrialLicense { get; set; }
        public DateTime? CreatedAt { get; set; }
        public string VariantName { get; set; }
        public string ProductName { get; set; }
    }
}
