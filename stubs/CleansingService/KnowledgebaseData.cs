// Part of the replacement of the remote cleansing service: the knowledge bases it reads from knowledgebases.json,
// and the rules by which it judges a value.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace obravia.heddaDomainCleansing.CleansingService
{
    public class KnowledgebaseData : KnowledgebaseModel
    {
        public List<DomainData> Domains { get; set; } = new List<DomainData>();
    }

    /// <summary>
    /// A domain, or a composite domain, with what the service must know to judge values beside the model.
    /// </summary>
    public class DomainData : DomainModel
    {
        public List<string> Members { get; set; } = new List<string>();

        /// <summary>
        /// Each synonym with the member it stands for.
        /// </summary>
        public Dictionary<string, string> Synonyms { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// A regular expression that a valid value matches; none when empty.
        /// </summary>
        public string Pattern { get; set; }

        /// <summary>
        /// For a composite domain: the valid combinations, one value per member domain in the order of
        /// IncludedDomainNames; none listed means that any combination is valid.
        /// </summary>
        public List<List<string>> Combinations { get; set; } = new List<List<string>>();

        #region Rules

        /// <summary>
        /// Judges one value. A threshold of null or 0 is none set: it corrects by synonym only, never by similarity.
        /// </summary>
        public ServiceValidationModel Validate(string value, int? threshold)
        {
            value = value ?? string.Empty;
            string member = Members.FirstOrDefault(a => Same(a, value));
            string status = "Correct";
            if (member == null)
            {
                status = "Corrected";
                member = Synonyms.Where(a => Same(a.Key, value)).Select(a => a.Value).FirstOrDefault();
            }
            if (member == null && threshold > 0)
            {
                member = Members.Select(a => (Member: a, Similarity: Similarity(a, value)))
                    .Where(a => a.Similarity >= threshold.Value)
                    .OrderByDescending(a => a.Similarity)
                    .Select(a => a.Member)
                    .FirstOrDefault();
            }
            if (member == null)
            {
                status = "New";
            }

            string validatedValue = member ?? value;
            string validationStatus = string.IsNullOrWhiteSpace(value) ? "Error"
                : !string.IsNullOrEmpty(Pattern) && !Regex.IsMatch(validatedValue, Pattern) ? "Invalid"
                : "Valid";
            return new ServiceValidationModel
            {
                ValidatedValue = validatedValue,
                ValidatedValueId = member == null ? (int?)null : Members.IndexOf(member) + 1,
                Threshold = member == null ? (float?)null : Similarity(member, value),
                StatusId = Array.IndexOf(StatusTexts, status) + 1,
                StatusText = status,
                ValidationStatusId = Array.IndexOf(ValidationStatusTexts, validationStatus) + 1,
                ValidationStatusText = validationStatus
            };
        }

        public static readonly string[] StatusTexts = { "Correct", "Corrected", "New" };

        public static readonly string[] ValidationStatusTexts = { "Valid", "Invalid", "Error" };

        private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// 100 for equal texts, less by the share of edits (ignoring case) that turn one into the other.
        /// </summary>
        public static float Similarity(string a, string b)
        {
            a = a.ToLowerInvariant();
            b = b.ToLowerInvariant();
            int[] previous = Enumerable.Range(0, b.Length + 1).ToArray();
            for (int i = 1; i <= a.Length; i++)
            {
                int[] current = new int[b.Length + 1];
                current[0] = i;
                for (int j = 1; j <= b.Length; j++)
                {
                    current[j] = Math.Min(Math.Min(current[j - 1], previous[j]) + 1, previous[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
                }
                previous = current;
            }
            int length = Math.Max(a.Length, b.Length);
            return length == 0 ? 100 : (float)Math.Round(100.0 * (length - previous[b.Length]) / length, 2);
        }

        #endregion
    }
}
