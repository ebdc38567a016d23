/*
 * Property-only data type pairing a row number and input string with domain and composite domain
 * names and a boolean.
 */
namespace obravia.heddaDomainCleansing
{
    public class MappingDataModel
    {
        public int RowNumber { get; set; }
        public string Input { get; set; }
        public string Domain { get; set; }
        public string CompositeDomain { get; set; }
        public bool UseCD { get; set; }
    }
}
