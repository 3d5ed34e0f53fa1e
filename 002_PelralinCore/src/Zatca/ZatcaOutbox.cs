/*
 * Sends PENDING documents from ZatcaDocs in unit and counter order. Each one is claimed with a
 * short database lock, sent for clearance or reporting according to its kind, and then marked
 * accepted, rejected or scheduled for a retry. Units and their production credentials are loaded
 * once per call and reused for every document of the same unit. Counts summarizes the queue for
 * display.
 */
using System;
using System.Collections.Generic;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Services;

namespace Pelralin.Core.Zatca
{
    /// <summary>إرسال الفواتير الإلكترونية المنتظرة (ZatcaDocs PENDING): الضريبية للاعتماد والمبسطة للإبلاغ،
    /// مع إعادة المحاولة لاحقًا عند تعذّر الوصول.</summary>
    public static class ZatcaOutbox
    {
        public sealed class Round
        {
            /// <summary>
            /// Counts documents actually claimed and tried; each one also lands in exactly one of
            /// Accepted, Rejected or Deferred.
            /// </summary>
            public int Sent;
            public int Accepted;
            public int Rejected;
            public int Deferred;
            public List<string> Messages = new List<string>();
        }

        /// <summary>يرسل حتى max مستندًا مستحقًا. interactive (طلب المستخدم) يرسل دون انتظار موعد المحاولة التالية.</summary>
        public static Round SendDue(Db db, IZatcaTransport transport, DateTime now, int max, bool interactive = false)
        {
            var round = new Round();
            // Without the ZatcaDocs table the round is empty rather than failing.
            if (!db.TableExists("ZatcaDocs")) return round;
            var due = db.Query("SELECT DocumentId, EgsId, Uuid, InvoiceHash, Kind, SignedXml, Attempts, NextAttemptAt FROM ZatcaDocs WHERE Status=? ORDER BY EgsId, Icv",
                r => new { Id = Db.I(r, "DocumentId"), Egs = Db.I(r, "EgsId"), Uuid = Db.S(r, "Uuid"), Hash = Db.S(r, "InvoiceHash"),
                           Kind = Db.S(r, "Kind"), Xml = Db.S(r, "SignedXml"), Attempts = Db.I(r, "Attempts"), Next = Db.NT(r, "NextAttemptAt") },
                "PENDING");
            CompanyInfo co = null;
            var units = new Dictionary<int, EgsUnit>();
            var auth = new Dictionary<int, Csid>();
            foreach (var z in due)
            {
                // max limits documents tried, not documents read: skipped or already-locked ones
                // do not count.
                if (round.Sent >= max) break;
                // A document waiting for its next attempt is skipped, and later ones, even of the
                // same unit, can still be sent in this round.
                if (!interactive && z.Next != null && z.Next.Value > now) continue;
                // The lock keeps a second sender (another device or the timer) off this document for two minutes.
                if (db.Execute("UPDATE ZatcaDocs SET LockedUntil=? WHERE DocumentId=? AND Status=? AND (LockedUntil IS NULL OR LockedUntil<?)",
                        now.AddMinutes(2), z.Id, "PENDING", now) != 1) continue;
                // Reaching here means the update changed exactly one row. This call then owns the
                // document until the lock expires or is cleared below.
                round.Sent++;
                SubmitResult r;
                try
                {
                    if (!units.ContainsKey(z.Egs))
                    {
                        if (co == null) co = CompanyService.Load(db);
                        EgsUnit u = EgsUnit.Get(db, z.Egs);
                        // Only the production token and secret are used. The secrets bag is keyed
                        // by company, unit and environment.
                        ZatcaSecrets.Bag bag = ZatcaSecrets.Load(co.CompanyUid, u.Id, u.Env);
                        units[z.Egs] = u;
                        auth[z.Egs] = new Csid { Token = bag.ProductionToken, Secret = bag.ProductionSecret };
                    }
                    var api = new ZatcaApi(units[z.Egs].Env, transport);
                    // Standard documents go to clearance, and every other kind goes to reporting.
                    r = z.Kind == TaxInvoiceService.KindStandard
                        ? api.Clearance(auth[z.Egs], z.Hash, z.Uuid, z.Xml)
                        : api.Reporting(auth[z.Egs], z.Hash, z.Uuid, z.Xml);
                }
                catch (BusinessException e)
                {
                    // A BusinessException becomes a result with HTTP 0 and an empty body, so it
                    // falls to the retry branch.
                    r = new SubmitResult { Errors = { e.Message } };
                }

                string response = r.Body != "" ? r.Body : string.Join(Environment.NewLine, r.Errors);
                if (r.Accepted)
                {
                    round.Accepted++;
                    // Warnings take precedence: an accepted document with any warning is stored as
                    // WARNING, whatever its kind.
                    string status = r.Warnings.Count > 0 ? "WARNING" : z.Kind == TaxInvoiceService.KindStandard ? "CLEARED" : "REPORTED";
                    db.Execute("UPDATE ZatcaDocs SET Status=?, Attempts=?, LastAttemptAt=?, LastHttp=?, LastResponse=?, ClearedXml=?, SentAt=?, LockedUntil=NULL WHERE DocumentId=?",
                        status, z.Attempts + 1, now, r.Http, response, r.ClearedXml, now, z.Id);
                    round.Messages.AddRange(r.Warnings);
                }
                else if (r.Http == 400)
                {
                    // The platform refused the document itself: sending it again cannot help.
                    round.Rejected++;
                    db.Execute("UPDATE ZatcaDocs SET Status=?, Attempts=?, LastAttemptAt=?, LastHttp=?, LastResponse=?, LockedUntil=NULL WHERE DocumentId=?",
                        "REJECTED", z.Attempts + 1, now, r.Http, response, z.Id);
                    round.Messages.AddRange(r.Errors);
                }
                else
                {
                    // No answer, a server error or refused credentials: try again later, waiting longer each time (up to 6 hours).
                    round.Deferred++;
                    // The retry delay in minutes is 5, doubled for each earlier attempt and capped
                    // at 360. After attempt 0 it is 5, after 3 it is 40, and after 6 it is 320.
                    // From 7 on, 640 is cut to 360.
                    db.Execute("UPDATE ZatcaDocs SET Attempts=?, LastAttemptAt=?, LastHttp=?, LastResponse=?, NextAttemptAt=?, LockedUntil=NULL WHERE DocumentId=?",
                        z.Attempts + 1, now, r.Http, response, now.AddMinutes(Math.Min(360, 5 << Math.Min(z.Attempts, 7))), z.Id);
                    round.Messages.Add(r.Http == 0 ? "لم تُرسل (لا اتصال بالهيئة): " + string.Join(" ", r.Errors) : "HTTP " + r.Http + ": " + string.Join(" ", r.Errors));
                }
            }
            return round;
        }

        /// <summary>[0] بانتظار الإرسال، [1] منها متأخر أكثر من 24 ساعة، [2] مرفوض.</summary>
        public static int[] Counts(Db db, DateTime now)
        {
            // Without the table, all three counts are zero.
            if (!db.TableExists("ZatcaDocs")) return new int[3];
            return new[]
            {
                db.ScalarInt("SELECT COUNT(*) FROM ZatcaDocs WHERE Status=?", "PENDING"),
                db.ScalarInt("SELECT COUNT(*) FROM ZatcaDocs WHERE Status=? AND CreatedAt<?", "PENDING", now.AddHours(-24)),
                db.ScalarInt("SELECT COUNT(*) FROM ZatcaDocs WHERE Status=?", "REJECTED"),
            };
        }
    }
}
