using System.Collections.Generic;

namespace Pelralin.Core.Services
{
    /// <summary>An overhead allocation rule: distributes amounts to receiving cost-centers per its shares.</summary>
    public sealed class AllocRule
    {
        public int Id;
        public string Code, NameAr, NameEn, Notes;
        public bool IsActive = true;
        /// <summary>
        /// Starts as an empty list rather than null, so shares can be added without a null check.
        /// </summary>
        public List<AllocShare> Lines = new List<AllocShare>();
        public string Name(bool ar) { return (!ar && !string.IsNullOrEmpty(NameEn)) ? NameEn : NameAr; }
        /// <summary>
        /// Uses the Arabic name, unlike Name(false).
        /// </summary>
        public override string ToString() { return Code + " - " + NameAr; }
    }
}
