/*
 * Property-only data type for one result: a string value plus nullable ids, threshold and status
 * texts, so a missing number stays null rather than zero.
 */
namespace obravia.heddaDomainCleansing
{
    public class ServiceValidationModel
    {
        public string ValidatedValue { get; set; }

        public int? ValidatedValueId { get; set; }

        public float? Threshold { get; set; }

        public int? StatusId { get; set; }

        public string StatusText { get; set; }

        public int? ValidationStatusId { get; set; }

        public string ValidationStatusText { get; set; }
    }
}
