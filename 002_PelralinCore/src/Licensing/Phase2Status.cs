/*
 * Plain data holder for a Phase 2 result: active flag, message, entitlement id and Issued text.
 */
using Pelralin.Core.EditionModules;
using Pelralin.Core.Licensing;
using Pelralin.Core.Services;

namespace Pelralin.Core.Licensing
{
    public sealed class Phase2Status
    {
        public bool Active;
        public string Message;
        public string EntitlementId;
        public string Issued;
    }
}
