/*
 * Property-only data type holding an id, name, description and integer version.
 */
using System;

namespace obravia.heddaDomainCleansing
{
    public class KnowledgebaseModel
    {
        public int KnowledgebaseId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
		public int Version { get; set; }
    }
}
