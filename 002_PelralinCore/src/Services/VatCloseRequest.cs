using System;

namespace Pelralin.Core.Services
{
    /// <summary>طلب إقفال فترة ضريبة القيمة المضافة.</summary>
    public sealed class VatCloseRequest
    {
        /// <summary>
        /// Both ends of the period are plain DateTime values. Nothing in this class fixes their
        /// Kind or says whether To is inclusive.
        /// </summary>
        public DateTime From, To;
        public string CreditChoice;
        public string OverrideReason;
        public decimal? OpeningCredit;       // تصحيح الرصيد الافتتاحي عند اختلافه عن المحسوب.
        public string OpeningReason;
        public decimal? Box15Override;       // تصحيح الرقم التسلسلي 15 عند اختلافه عن المحسوب.
        public string Box15Reason;
    }
}
