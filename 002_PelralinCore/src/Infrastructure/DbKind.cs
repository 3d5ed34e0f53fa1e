using Pelralin.Core.Domain;

namespace Pelralin.Core.Infrastructure
{
    /// <summary>المحرك الفعلي تحت قاعدة البيانات.</summary>
    public enum DbKind { Jet, SqlServer }
}
