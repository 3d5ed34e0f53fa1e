using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Pelralin.Core.Infrastructure;

namespace Pelralin.Core.VendorLink
{
}
