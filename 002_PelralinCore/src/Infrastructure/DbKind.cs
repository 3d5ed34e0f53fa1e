using Pelralin.Core.Domain;
using Pelralin.Core.Models;

namespace Pelralin.Core.Infrastructure
{
    /// <summary>المحرك الفعلي تحت قاعدة البيانات.</summary>
    public enum DbKind { Jet, SqlServer }
}
