/*
 * Property-only data shapes with no behavior. A CompositeDomainModel holds a string-keyed
 * dictionary of DomainModel entries. CompositeDomainValidateValues carries an id and an array of
 * rows; each row is a list of pairs, and each pair ties a DomainId to a string value.
 */
using System.Collections.Generic;

namespace obravia.heddaDomainCleansing
{
    public class DomainModel
    {
        public int DomainId { get; set; }

        public int KnowledgebaseId { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public bool IsCompositeDomain { get; set; }

        public List<string> IncludedDomainNames { get; set; }
    }

    public class CompositeDomainModel
    {
        public int Id { get; set; }

        public int KnowledgebaseId { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public bool IsCompositeDomain { get; set; }

        /// <summary>
        /// Keys are strings and must be unique within the dictionary, but nothing here ties a key
        /// to the Name of its DomainModel entry.
        /// </summary>
        public Dictionary<string, DomainModel> IncludedDomains { get; set; }
    }

    public class CompositeDomainValidateValues
    {
        public int CompositeDomainId { get; set; }

        public CompositeDomainDataRow[] CompositeDomainDataRows { get; set; }
    }

    public class CompositeDomainDataRow
    {
        public List<DomainValuePair> DomainValuePairs { get; set; }
    }

    public class DomainValuePair
    {
        public int DomainId { get; set; }

        public string Value { get; set; }
    }
}
