/*
 * Declares two small interfaces: one applies page settings, the other exposes a read-write output
 * intent string.
 */
using System.Drawing.Printing;
using Pelralin.Core.Domain;
using Pelralin.Core.Localization;
using Pelralin.Core.Printing;
using Pelralin.Core.Services;

namespace Pelralin.App
{
    public interface IPageSetup
    {
        void ApplyPage();
    }

    public interface IPrintIntent
    {
        string OutputIntent { get; set; }
    }
}
