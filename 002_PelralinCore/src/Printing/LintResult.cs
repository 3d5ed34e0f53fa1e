/*
 * Holds lint errors and warnings with a rules version and phase flag, passes only when there are
 * no errors, and writes everything as a JSON object built by hand. Each issue appears as its
 * quoted string form.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Pelralin.Core.Printing
{
    public sealed class LintResult
    {
        public readonly List<LintIssue> Errors = new List<LintIssue>();
        public readonly List<LintIssue> Warnings = new List<LintIssue>();
        public int RulesVersion;
        public bool Phase2;

        /// <summary>
        /// Warnings never affect Ok; only errors count.
        /// </summary>
        public bool Ok { get { return Errors.Count == 0; } }
        public bool Has(string code)
        {
            // Searches Errors only, so a code raised as a warning returns false.
            return Errors.Any(e => e.Code == code);
        }
        public string ToJson()
        {
            // With version 3, Phase2 set and no issues, this yields
            // {"RulesVersion":3,"Phase2":true,"Errors":[],"Warnings":[]}.
            StringBuilder sb = new StringBuilder("{\"RulesVersion\":")
                .Append(RulesVersion.ToString(CultureInfo.InvariantCulture))
                .Append(",\"Phase2\":").Append(Phase2 ? "true" : "false")
                .Append(",\"Errors\":[");
            sb.Append(string.Join(",", Errors.Select(e => Q(e.ToString())).ToArray()));
            sb.Append("],\"Warnings\":[")
              .Append(string.Join(",", Warnings.Select(e => Q(e.ToString())).ToArray()))
              .Append("]}");
            return sb.ToString();
        }
        /// <summary>
        /// A null string is written as "" rather than null.
        /// </summary>
        private static string Q(string s)
        {
            // JavaScriptSerializer is in System.Web.Extensions — already
            // referenced by Core.csproj. Avoids a Newtonsoft dependency.
            return new System.Web.Script.Serialization.JavaScriptSerializer()
                .Serialize(s ?? "");
        }
    }
}
