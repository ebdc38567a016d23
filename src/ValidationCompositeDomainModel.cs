/*
 * Property-only result shapes. ServiceValidationCompleteCDModel holds an output value, a
 * description, a validity flag, a nullable threshold and a list of ServiceValidationCDModel
 * entries. Each entry has those same first four fields plus an input value.
 */
using System.Collections.Generic;

namespace obravia.heddaDomainCleansing
{
    public class ServiceValidationCDModel
    {
        public string InputValue { get; set; }

        public string OutputValue { get; set; }

        public string Description { get; set; }

        public bool IsValid { get; set; }

        public float? Threshold { get; set; }
    }

    public class ServiceValidationCompleteCDModel
    {
        public string OutputValue { get; set; }

        public string Description { get; set; }

        public bool IsValid { get; set; }

        public float? Threshold { get; set; }

        public List<ServiceValidationCDModel> InputColumnValidationResults { get; set; }
    }
}
