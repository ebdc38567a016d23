/*
 * Data holder whose constructor gives both properties non-null defaults.
 */
using obravia.heddaDomainCleansing;

namespace obravia.heddaDomainCleansing.Models
{
    public class CompositeDomainMapping
    {
        public string CDName { get; set; }

        public CompositeDomainValidateValues CdValidatedValues { get; set; }

        public CompositeDomainMapping()
        {
            CDName = string.Empty;
            // Only the outer object is created, so its id is 0 and its rows array stays null until
            // set.
            CdValidatedValues = new CompositeDomainValidateValues();
        }
    }
}
