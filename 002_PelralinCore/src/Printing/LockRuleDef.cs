using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Compression;
using System.Web.Script.Serialization;
using System.Linq;
using System.Security.Cryptography;
using Pelralin.Core.Domain;
using Pelralin.Core.Localization;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Services;
using Pelralin.Core.Printing;
using Pelralin.Core.EditionModules;
namespace Pelralin.Core.Printing {
/// <summary>Dependency rule: a register, the groups of bindings it needs, the condition
/// under which it applies and its captions. Bindings lists every binding of every group.</summary>
public sealed class LockRuleDef {
    /// <summary>
    /// Identifies this rule.
    /// </summary>
    public string Id;
    public string Register;
    public string[][] Need;
    /// <summary>
    /// Bindings is evaluated lazily from Need, so a null Need throws only when Bindings is
    /// enumerated.
    /// </summary>
    public IEnumerable<string> Bindings { get { return Need.SelectMany(n => n); } }
    /// <summary>
    /// Defaults to "Always" when no condition is set.
    /// </summary>
    public string Condition = "Always";
    /// <summary>
    /// Caption keys are compared by ordinal, so case matters.
    /// </summary>
    public Dictionary<string, string[]> Captions = new Dictionary<string, string[]>(StringComparer.Ordinal);
}
}
