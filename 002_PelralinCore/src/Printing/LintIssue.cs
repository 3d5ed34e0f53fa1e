/*
 * Holds one lint finding and prints it as Code, an optional bracketed Rule, then Message;
 * ElementId is not printed.
 */
namespace Pelralin.Core.Printing
{
    public sealed class LintIssue
    {
        public string Code = ""; public string Rule = ""; public string ElementId = ""; public string Message = "";
        public override string ToString() { return Code + (Rule.Length > 0 ? " [" + Rule + "]" : "") + ": " + Message; }
    }
}
