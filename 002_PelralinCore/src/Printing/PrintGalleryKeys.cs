/*
 * Holds two fixed lists of gallery print design keys, the full set and a shorter list of the
 * gallery's own layouts, each of whose 13 entries appears in the full set.
 */
using System.IO.Compression;
using System.Web.Script.Serialization;
using System.Security.Cryptography;
using Pelralin.Core.Domain;
using Pelralin.Core.Localization;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Services;
using Pelralin.Core.Printing;
using Pelralin.Core.EditionModules;
namespace Pelralin.Core.Printing {
/// <summary>Keys of the gallery's print designs.</summary>
public static class PrintGalleryKeys {
    /// <summary>
    /// Holds 22 keys, the last four with a letter after the number; any key added to OwnLayouts
    /// must also be added here for it to stay a subset.
    /// </summary>
    public static readonly string[] Keys = new string[] {
        "G-A4-13", "G-A4-14", "G-A4-15", "G-A4-16", "G-A4-17", "G-A4-18", "G-A4-19",
        "G-A4-20", "G-A4-21", "G-A4-22", "G-A4-23", "G-A4-24",
        "G-A5-20", "G-T80-06", "G-T80-07", "G-T80-09", "G-T58-06", "G-T58-07",
        "G-A4-21Q", "G-A4-22P", "G-A5-23V", "G-A4-27S" };

    /// <summary>The gallery's own layouts: a subset of Keys.</summary>
    public static readonly string[] OwnLayouts = new string[] {
        "G-A4-13", "G-A4-14", "G-A4-15", "G-A4-17", "G-A4-18", "G-A4-19",
        "G-A4-20", "G-A4-21", "G-A4-22", "G-T80-07", "G-T80-09", "G-T58-06", "G-T58-07" };
}
}
