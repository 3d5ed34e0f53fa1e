/*
 * Declares a flags enum whose members are distinct powers of two, so several can be combined with
 * bitwise OR and tested one by one; None is zero.
 */
using System;
using System.Drawing.Printing;
using System.Windows.Forms;
using Pelralin.Core.Localization;
using Pelralin.Core.Printing;

namespace Pelralin.App
{
    [Flags]
    public enum RP
    {
        None = 0,
        Dates = 1,
        AsOf = 2,
        Account = 4,
        Item = 8,
        Warehouse = 16,
        Level = 32,
        Leaves = 64,
        Zero = 128,
        Customer = 256,
        Supplier = 512,
        CostCenter = 1024,
        CcFilter = 2048,
        Project = 4096,
        PjFilter = 8192,
        Rep = 16384,
        RepReq = 32768,
        SalesTable = 65536
    }
}
