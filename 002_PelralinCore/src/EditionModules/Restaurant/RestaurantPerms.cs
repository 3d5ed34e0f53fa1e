/*
 * Defines the restaurant module's permission keys as compile-time constants sharing the "rest."
 * prefix; code compiled against them embeds the literal strings, so changing a value needs a
 * rebuild.
 */
using System;
using System.Net.Sockets;
using Pelralin.Core.Domain;
using Pelralin.Core.EditionModules;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Printing;
using Pelralin.Core.Services;

namespace Pelralin.Core.EditionModules.Restaurant
{
    /// <summary>
    /// صلاحيات وحدة المطعم.
    /// </summary>
    public static class RestaurantPerms
    {
        public const string Use      = "rest.use";
        public const string Void     = "rest.void";
        public const string Discount = "rest.discount";
    }
}
