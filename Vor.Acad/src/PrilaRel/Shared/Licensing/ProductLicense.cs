/*
 * Keeps one product's licence for this machine as a JSON record, which is loaded from a per-user
 * file when the object is built. Only a successful activation or trial answer from the transport
 * replaces that record. State checks the record each time it is read: it compares the stored
 * machine hash with this machine's and the expiry with the current UTC time. A copied file or a
 * date that has passed therefore turns Invalid or TrialExpired without a server call.
 * ActivateAsync and StartTrialAsync post an ActivationRequest and save the new record, while
 * OfflineRequestText packs the same request for sending by hand.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace PrilaRel.Shared.Licensing
{
    /// <summary>This product's licence on this machine, kept in a small file of the user's.</summary>
    internal sealed class ProductLicense
    {
        /// <summary>What the file holds. Only a successful server answer writes it.</summary>
        internal sealed class Stored
        {
            public LicenseState State { get; set; }
            public LicenseKind Kind { get; set; }
            public DateTimeOffset? Expires { get; set; }
            public string? Machine { get; set; }
        }

        /// <summary>
        /// _where is appended verbatim to the deny messages to tell the user where to activate.
        /// </summary>
        private readonly string _product, _version, _where, _file, _machine;
        private readonly ILicenseTransport _transport;
        private Stored? _stored;
        /// <summary>
        /// _stored is null with _unreadable false when there is no file. _unreadable is set when
        /// the file existed but could not be read or parsed.
        /// </summary>
        private bool _unreadable;

        public ProductLicense(string product, string version, string where)
            : this(product, version, where,
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PrilaRel", product, "license.json"),
                new HttpLicenseTransport(), ThisMachine())
        { }

        internal ProductLicense(string product, string version, string where, string file, ILicenseTransport transport, string machine)
        {
            _product = product; _version = version; _where = where; _file = file; _transport = transport; _machine = machine;
            // A missing file is NotActivated; one that can't be read is Invalid.
            try { if (File.Exists(file)) _stored = JsonSerializer.Deserialize<Stored>(File.ReadAllText(file)); }
            catch (Exception) { _unreadable = true; }
        }

        public DateTimeOffset? Expires => _stored?.Expires;

        public LicenseState State
        {
            get
            {
                if (_unreadable) return LicenseState.Invalid;
                if (_stored == null) return LicenseState.NotActivated;
                // The stored hash must equal this machine's, so a file copied from another
                // computer reads as Invalid.
                if (_stored.Machine != _machine) return LicenseState.Invalid;
                // The current time is read once, so both expiry checks below use the same instant.
                var now = DateTimeOffset.UtcNow;
                // A full licence with a null Expires never lapses. For example, one that expired
                // yesterday, or whose stored state is not Licensed, is Invalid.
                if (_stored.Kind == LicenseKind.Full)
                    return _stored.State == LicenseState.Licensed && (_stored.Expires == null || _stored.Expires > now) ? LicenseState.Licensed : LicenseState.Invalid;
                // A null Expires compares as false, so a trial with no date falls through to
                // TrialExpired.
                if (_stored.State == LicenseState.Trial && _stored.Expires > now) return LicenseState.Trial;
                // Kept once seen, so setting the clock back does not revive the trial.
                if (_stored.State != LicenseState.TrialExpired) { _stored.State = LicenseState.TrialExpired; TrySave(); }
                // Reading State can therefore write the file, through TrySave above.
                return LicenseState.TrialExpired;
            }
        }

        public bool CanUse => State is LicenseState.Licensed or LicenseState.Trial;

        public string DenyReason()
        {
            switch (State)
            {
                case LicenseState.NotActivated:
                    return $"Лицензия не активирована. Введите ключ или начните пробный период ({LicenseApi.TrialDays} дн.) {_where}.";
                case LicenseState.TrialExpired:
                    return $"Пробный период закончился{(Expires is { } end ? " " + end.ToLocalTime().ToString("dd.MM.yyyy") : "")}. Активируйте ключ {_where}.";
                case LicenseState.Invalid:
                    return $"Сохранённая лицензия недействительна: она выдана для другого компьютера или её срок истёк. Активируйте ключ {_where}.";
                default:
                    // Licensed and Trial have no reason to deny, so they give an empty string.
                    return "";
            }
        }

        public Task<string> ActivateAsync(string key) => RequestAsync(LicenseApi.ActivatePath, key.Trim());

        public Task<string> StartTrialAsync() => RequestAsync(LicenseApi.TrialPath, null);

        /// <summary>
        /// Nothing is sent and the stored record is left unchanged; the text is only for sending by
        /// hand.
        /// </summary>
        public string OfflineRequestText(string key) => OfflineRequest.Create(Request(key.Trim()));

        private ActivationRequest Request(string? key) =>
            new() { Product = _product, Key = key, Machine = _machine, ClientVersion = _version };

        private async Task<string> RequestAsync(string path, string? key)
        {
            var answer = await _transport.PostAsync(path, Request(key));
            // A refusal leaves the stored record as it was and returns LicenseErrors.Describe's
            // text for the answer's Error and Message.
            if (!answer.Success) return LicenseErrors.Describe(answer.Error!, answer.Message!);
            // A trial ends at the server's expiry, or TrialDays from now when it gives none.
            var kind = key == null ? LicenseKind.Trial : answer.Kind;
            // Kinds other than Trial keep the server's Expires as sent, and for Full a null then
            // means no end date in State.
            var expires = kind == LicenseKind.Trial ? answer.Expires ?? DateTimeOffset.UtcNow.AddDays(LicenseApi.TrialDays) : answer.Expires;
            _stored = new Stored
            {
                State = kind == LicenseKind.Full ? LicenseState.Licensed : LicenseState.Trial,
                Kind = kind, Expires = expires, Machine = _machine,
            };
            // Clears an earlier read failure, so State judges the new record instead of reporting
            // Invalid.
            _unreadable = false;
            string done = kind == LicenseKind.Full ? "Лицензия активирована." : $"Пробный период действует до {expires!.Value.ToLocalTime():dd.MM.yyyy}.";
            // The new licence holds in memory for this session even when saving fails; the
            // returned text then adds the save error.
            return TrySave() is { } error ? done + " Не удалось сохранить лицензию: " + error : done;
        }

        private string? TrySave()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
                File.WriteAllText(_file, JsonSerializer.Serialize(_stored));
                // A null result means the file was written; a message means it was not.
                return null;
            }
            catch (Exception ex) { return ex.Message; }
        }

        /// <summary>
        /// The upper-cased machine name is hashed with SHA-256 and hex-encoded, so letter case does
        /// not change the id and the name itself is never stored.
        /// </summary>
        private static string ThisMachine() =>
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName.ToUpperInvariant())));
    }
}
