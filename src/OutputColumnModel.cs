/*
 * Property-only data type holding three strings for a domain, an output and an alias.
 */
namespace obravia.heddaDomainCleansing
{
    public class OutputColumnModel
    {
        public string Domain { get; set; }

        public string Output { get; set; }

        public string OutputAlias { get; set; }
    }
}
