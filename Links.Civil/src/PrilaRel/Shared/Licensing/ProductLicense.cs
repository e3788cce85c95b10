/*
 * The licence of one product on this computer, and the messages exchanged with the licence server.
 * Only a success answer of the licence server makes the product usable; the state lives in memory.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace PrilaRel.Shared.Licensing
{
    /// <summary>Лицензия продукта на этом компьютере.</summary>
    internal sealed class ProductLicense
    {
        /// <summary>An id of this computer: a hash of its name, so the name itself is not sent.</summary>
        private static readonly string Machine = BitConverter.ToString(
            SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName)), 0, 16).Replace("-", "");

        private readonly ILicenseTransport _transport = new HttpLicenseTransport();
        private readonly string _product, _version, _where;
        private LicenseState _state = LicenseState.NotActivated;

        /// <param name="where">Где активировать, продолжение фразы: "в палитре … (команда LS)".</param>
        public ProductLicense(string product, string version, string where)
        {
            _product = product;
            _version = version;
            _where = where;
        }

        public DateTime TrialEndsUtc { get; private set; }

        /// <summary>A trial whose end has passed reads as TrialExpired.</summary>
        public LicenseState State => _state == LicenseState.Trial && DateTime.UtcNow >= TrialEndsUtc ? LicenseState.TrialExpired : _state;

        public bool CanUse => State == LicenseState.Licensed || State == LicenseState.Trial;

        /// <summary>Почему продукт недоступен и где его активировать.</summary>
        public string DenyReason()
        {
            return State == LicenseState.TrialExpired
                ? "Пробный период закончился. Введите ключ лицензии " + _where + "."
                : "Лицензия не активирована. Введите ключ или начните пробный период " + _where + ".";
        }

        public Task Activate(string key) { return Post(LicenseApi.ActivatePath, key); }

        public Task StartTrial() { return Post(LicenseApi.TrialPath, null); }

        /// <summary>Текст файла для офлайн-активации ключа.</summary>
        public string OfflineRequestText(string key) { return OfflineRequest.Create(Request(key)); }

        private ActivationRequest Request(string key)
        {
            return new ActivationRequest { Product = _product, Key = key, Machine = Machine, ClientVersion = _version };
        }

        /// <summary>A refusal raises LicenseException with the user's text; a success sets the state.</summary>
        private async Task Post(string path, string key)
        {
            LicenseResponse r = await _transport.PostAsync(path, Request(key)).ConfigureAwait(false);
            if (!r.Success) throw new LicenseException(LicenseErrors.Describe(r.Error, r.Message));
            if (r.LicenseKind == LicenseKind.Trial)
            {
                TrialEndsUtc = r.EndsUtc ?? DateTime.UtcNow.AddDays(LicenseApi.TrialDays);
                _state = LicenseState.Trial;
            }
            else _state = LicenseState.Licensed;
        }
    }

    /// <summary>Запрос активации или пробного периода (JSON: product, key, machine, client_version).</summary>
    [DataContract]
    internal sealed class ActivationRequest
    {
        [DataMember(Name = "product")] public string Product { get; set; }
        [DataMember(Name = "key", EmitDefaultValue = false)] public string Key { get; set; }
        [DataMember(Name = "machine")] public string Machine { get; set; }
        [DataMember(Name = "client_version")] public string ClientVersion { get; set; }
    }

    /// <summary>Ответ сервера лицензий (JSON: success, error, message, kind "full"/"trial", ends as ISO 8601 UTC).</summary>
    [DataContract]
    internal sealed class LicenseResponse
    {
        [DataMember(Name = "success")] public bool Success { get; set; }
        [DataMember(Name = "error")] public string Error { get; set; }
        [DataMember(Name = "message")] public string Message { get; set; }
        [DataMember(Name = "kind")] public string Kind { get; set; }
        [DataMember(Name = "ends")] public string Ends { get; set; }

        public LicenseKind LicenseKind => string.Equals(Kind, "trial", StringComparison.OrdinalIgnoreCase) ? LicenseKind.Trial : LicenseKind.Full;

        public DateTime? EndsUtc => DateTime.TryParse(Ends, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime d) ? d : (DateTime?)null;
    }

    /// <summary>Ошибка лицензирования; Message — текст для пользователя.</summary>
    internal sealed class LicenseException : Exception
    {
        public LicenseException(string message) : base(message) { }
    }
}
