// Stand-in for the card-payment terminal (mada etc.): there is no device on this host.
// The person at the terminal is told by PELRALIN_TERMINAL_OUTCOME, read at each purchase:
// "approve" (card accepted), "decline" (issuer refuses), "timeout" (approved on the terminal, reply lost),
// anything else or unset: no card presented (cancelled). Every transaction goes into the terminal's own
// journal (PELRALIN_TERMINAL_DIR, else <temp>/pelralin-terminal/journal.txt), which Inquire reads back.
using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Pelralin.Core.Services
{
    public sealed class SimulatedTerminal : ITerminalAdapter
    {
        public string Provider { get { return "SIM"; } }
        public bool IsSimulation { get { return true; } }
        public bool SupportsInquiry { get { return true; } }
        static readonly Random Rng = new Random();

        static string Journal
        {
            get
            {
                string dir = Environment.GetEnvironmentVariable("PELRALIN_TERMINAL_DIR");
                if (string.IsNullOrEmpty(dir)) dir = Path.Combine(Path.GetTempPath(), "pelralin-terminal");
                Directory.CreateDirectory(dir);
                return Path.Combine(dir, "journal.txt");
            }
        }

        public TerminalResult Purchase(TerminalRequest r)
        {
            string outcome = (Environment.GetEnvironmentVariable("PELRALIN_TERMINAL_OUTCOME") ?? "").Trim().ToLowerInvariant();
            var res = new TerminalResult { EchoAttemptKey = r.AttemptKey, Amount = r.Amount, Currency = r.Currency, TerminalId = r.TerminalId,
                ProviderRef = DateTime.Now.ToString("yyMMddHHmmss") + Rng.Next(1000, 9999) };
            if (outcome == "approve" || outcome == "timeout")
            {
                res.State = PayState.Approved; res.ApprovalCode = Rng.Next(100000, 999999).ToString();
                res.MaskedCard = "411111******1111"; res.Message = "APPROVED";
            }
            else if (outcome == "decline") { res.State = PayState.Declined; res.MaskedCard = "411111******1111"; res.Message = "51 DECLINED - INSUFFICIENT FUNDS"; }
            else { res.State = PayState.Cancelled; res.Message = "NO CARD PRESENTED - CANCELLED"; }
            File.AppendAllText(Journal, string.Join("\t", r.AttemptKey, res.State, res.ProviderRef, res.ApprovalCode ?? "", res.MaskedCard ?? "",
                r.Amount.ToString(CultureInfo.InvariantCulture), r.Currency, r.TerminalId ?? "", res.Message) + "\n");
            if (outcome == "timeout") throw new TimeoutException("no reply from the terminal");
            return res;
        }

        public TerminalResult Inquire(string attemptKey)
        {
            string[] f = File.Exists(Journal) ? File.ReadAllLines(Journal).Select(l => l.Split('\t')).LastOrDefault(x => x.Length == 9 && x[0] == attemptKey) : null;
            // A transaction the terminal never saw: nothing was charged.
            if (f == null) return new TerminalResult { State = PayState.Cancelled, EchoAttemptKey = attemptKey, Message = "NOT FOUND ON TERMINAL" };
            return new TerminalResult { EchoAttemptKey = f[0], State = f[1], ProviderRef = f[2], ApprovalCode = f[3], MaskedCard = f[4],
                Amount = decimal.Parse(f[5], CultureInfo.InvariantCulture), Currency = f[6], TerminalId = f[7], Message = f[8] };
        }
    }
}
