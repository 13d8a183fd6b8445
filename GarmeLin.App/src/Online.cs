/*
 * Connects the app to its server for telemetry, licensing, trial runs and self-update. Outgoing
 * data is queued in an Outbox and flushed later by SendAsync. Both steps are skipped unless
 * sending is allowed in settings and trial mode is off. License state lives in a LicenseLocal
 * record loaded from the app directory. CheckinAsync, PickupAsync and ActivateAsync update that
 * record from server replies and save it, and Gate combines it with the license, the current
 * medium and a guarded clock into a GateResult.
 */
using System.IO;
using System.Reflection;
using System.Text.Json.Nodes;
using GarmeLin.Core;

namespace GarmeLin.App;

/// <summary>Связь с сервером: отправка данных, лицензия, пробный режим, обновления.</summary>
internal sealed class Online
{
    public static string AppDir => AppContext.BaseDirectory;

    /// <summary>
    /// The license file sits beside the executable. ReadLicense and CheckinAsync read it, and
    /// AdoptLicense, PickupAsync and ActivateAsync overwrite it.
    /// </summary>
    public static string LicensePath => Path.Combine(AppDir, "GarmeLin.lic");

    /// <summary>Версия запущенной программы.</summary>
    public static string Version
    {
        get
        {
            var v = Assembly.GetExecutingAssembly().GetName().Version;
            return v == null ? "0.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    /// <summary>
    /// A .pdb next to the program marks a developer build, and CheckUpdateAsync then reports a
    /// newer version without installing it.
    /// </summary>
    public static bool IsDevBuild => File.Exists(Path.Combine(AppDir, "GarmeLin.pdb"));

    /// <summary>
    /// Outbox.Default is called again on every access to this property.
    /// </summary>
    public Outbox Box => Outbox.Default(App.DataDir);

    public static string ServerUrl
    {
        get
        {
            var env = Environment.GetEnvironmentVariable("ANPD_SERVER");
            // The environment variable replaces the built-in address only when Text.IsLocalServer
            // accepts it. An unset or rejected value falls back to the default.
            return env == null || !Text.IsLocalServer(env) ? "https://diag-server.example" : env;
        }
    }

    public ServerClient Server => _client;

    /// <summary>Версия, которую поставили сейчас, если обновление установлено.</summary>
    public string? InstalledVersion { get; private set; }

    public event Action? Changed;

    /// <summary>
    /// Static, so it is shared by every instance. While it is set, Enqueue and SendAsync return
    /// without doing anything.
    /// </summary>
    public static bool TrialMode { get; set; }

    public void Enqueue(string kind, JsonNode payload)
    {
        // Only a SendData value of exactly true allows queueing. Queue errors are swallowed, so
        // telemetry never throws into the caller.
        if (App.Settings.SendData != true || TrialMode) return;
        try
        {
            Box.Enqueue(kind, Version, L.Lang, payload);
        }
        catch
        {
        }
    }

    public async Task SendAsync()
    {
        // WaitAsync(0) takes the semaphore without waiting. If a send is already running, this
        // call returns at once instead of starting a second one.
        if (App.Settings.SendData != true || TrialMode || !await _busy.WaitAsync(0)) return;
        try
        {
            // The current license file's JSON is sent together with the queued items.
            await _client.SendOutboxAsync(Box, Outbox.LicenseJson(LicensePath), default);
        }
        catch
        {
        }
        finally
        {
            // Released in finally, so a failed send does not block later sends. Changed fires for
            // every attempt that got this far.
            _busy.Release();
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Read once from AppDir and cached for the process. Several methods below check it for null
    /// before use.
    /// </summary>
    public static MediumId Here => _here.Value;

    public GateResult Gate(LicenseInfo lic)
    {
        // Time comes from LicenseGate.Clock, which combines the system clock with the stored
        // last-seen time, as everywhere in this class.
        var now = LicenseGate.Clock(DateTime.UtcNow, Local.LastSeenUtc);
        // This runs before Local.RenewalJson is parsed, so anything it adopts into Local is
        // already in place for the parse.
        Local.AdoptExtension(AppDir, lic.Id, null, lic.Issuer);
        var renewal = Renewal.Parse(Local.RenewalJson, lic.Id, null, lic.Issuer);
        // A renewal signed by a revoked delegation key is dropped as if none existed.
        if (renewal != null && LicenseGate.ByRevokedKey(renewal.Delegation, renewal.Issued, Local.RevokedKeys))
            renewal = null;
        // The license file is read again to get its delegation. If the file is unreadable, null is
        // passed on.
        bool revokedKey = LicenseGate.ByRevokedKey(Licensing.DelegationOf(ReadLicense()), lic.Issued, Local.RevokedKeys);
        bool mustConnect = LicenseGate.MustConnect(lic);
        // The renewal and connection enforcement only count for licenses that must connect.
        // Revocation, expiry and medium each merge the server's flags with the local checks.
        return LicenseGate.Evaluate(
            now,
            mustConnect ? renewal : null,
            Version,
            Local.Revoked || revokedKey,
            LicenseGate.Enforced && mustConnect,
            Local.EndedOn != null || LicenseGate.PastExpiry(lic, now),
            LicenseGate.WrongMedium(lic, Here) || MovedNow);
    }

    /// <summary>Срок кончился только по сохранённым часам, а по часам компьютера ещё нет.</summary>
    public bool EndedByClock(LicenseInfo lic) =>
        LicenseGate.ClockAhead(DateTime.UtcNow, Local.LastSeenUtc)
        && LicenseGate.PastExpiry(lic, LicenseGate.Clock(DateTime.UtcNow, Local.LastSeenUtc))
        && !LicenseGate.PastExpiry(lic, DateTime.UtcNow);

    /// <summary>
    /// Applies only to the license the server flagged. A null MovedFile means any file, while a
    /// replaced license with a different hash clears the effect.
    /// </summary>
    public bool MovedNow =>
        Local.Moved && (Local.MovedFile == null || Local.MovedFile == Trial.FileHash(ReadLicense()));

    /// <summary>
    /// Unlike MovedNow, a null stored hash means the license was never flagged.
    /// </summary>
    public bool NotSeatNow =>
        Local.NotSeatFile != null && Local.NotSeatFile == Trial.FileHash(ReadLicense());

    /// <summary>
    /// Any read error becomes null, so callers can hash or parse without catching.
    /// </summary>
    private static string? ReadLicense()
    {
        try
        {
            return File.ReadAllText(LicensePath);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Accepts a server-sent license only if it is valid, has the current license's Id and matches
    /// this medium. On any rejection or write error it returns false and the existing file stays in
    /// place.
    /// </summary>
    private bool AdoptLicense(string? json, string id)
    {
        if (json == null || Licensing.Check(json, out var info, null) != LicenseState.Valid || info.Id != id)
            return false;
        if (LicenseGate.WrongMedium(info, Here))
            return false;
        try
        {
            SafeFile.WriteText(LicensePath, json, null);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public event Action? LicenseReplaced;

    /// <summary>Сверка лицензии с сервером. true — сервер дал понятный ответ.</summary>
    public async Task<bool> CheckinAsync()
    {
        string lic;
        try
        {
            lic = File.ReadAllText(LicensePath);
        }
        catch
        {
            return false;
        }
        // Without a readable, valid license no request is made.
        if (Licensing.Check(lic, out var current, null) != LicenseState.Valid)
            return false;

        // The counter is bumped and saved before the request, so every attempt uses a new value
        // even if the call fails.
        Local.Counter++;
        Local.Save(AppDir);

        var result = await _client.CheckinAsync(lic, App.Settings.DeviceId, Version, Here?.Id, Local.Counter,
            Here?.Removable, default, Here?.Weak ?? false);

        // The last-seen time advances after every reply, whatever its kind.
        Local.LastSeenUtc = LicenseGate.Clock(DateTime.UtcNow, Local.LastSeenUtc);
        // These lists are replaced only when the server sends them. A null keeps the previous
        // lists.
        if (result.RevokedKeys != null) Local.RevokedKeys = result.RevokedKeys;
        if (result.SeatsRejected != null) Local.SeatsRejected = result.SeatsRejected;

        switch (result.Reply)
        {
            // Ok clears the revoked, ended, moved and not-seat state. It recomputes last-seen from
            // the fresh renewal, and only then tries to adopt a replacement license.
            case ServerClient.LicenseReply.Ok:
                Local.RenewalJson = result.RenewalJson;
                Local.Revoked = false;
                Local.Reason = null;
                Local.EndedOn = null;
                Local.Moved = false;
                Local.NotSeatFile = null;
                Local.LastSeenUtc = LicenseGate.AfterCheckin(DateTime.UtcNow, Local.LastSeenUtc,
                    Renewal.Parse(result.RenewalJson, current.Id, null, current.Issuer));
                if (AdoptLicense(result.LicenseJson, current.Id))
                    LicenseReplaced?.Invoke();
                break;
            case ServerClient.LicenseReply.Revoked:
                Local.Revoked = true;
                Local.Reason = result.Reason;
                break;
            case ServerClient.LicenseReply.Ended:
                // An empty string still marks the license ended, because Gate tests EndedOn for
                // null only.
                Local.EndedOn = result.Reason ?? "";
                break;
            case ServerClient.LicenseReply.Moved:
                Local.Moved = true;
                // The hash ties the moved flag to this exact license file (see MovedNow).
                Local.MovedFile = Trial.FileHash(lic);
                break;
            case ServerClient.LicenseReply.NotSeat:
                Local.NotSeatFile = Trial.FileHash(lic);
                break;
        }
        Local.Save(AppDir);

        // True for any reply the server understood, negative ones included. Every other reply
        // returns false, though Local was still saved.
        return result.Reply is ServerClient.LicenseReply.Ok
            or ServerClient.LicenseReply.Revoked
            or ServerClient.LicenseReply.Ended
            or ServerClient.LicenseReply.Moved
            or ServerClient.LicenseReply.NotSeat;
    }

    /// <summary>Начать или продолжить пробный запуск на этом носителе.</summary>
    public TrialResult TrialNow()
    {
        var now = LicenseGate.Clock(DateTime.UtcNow, Local.LastSeenUtc);
        // Passing null means no server start time, so the trial start comes from local records
        // only.
        var start = Trial.Begin(Local, Here.Id, now, null);
        // Last-seen is saved before the trial is evaluated.
        Local.LastSeenUtc = now;
        Local.Save(AppDir);
        return Trial.Evaluate(start, now);
    }

    public TrialResult? TrialPeek()
    {
        if (Here == null) return null;
        return Trial.Started(Local, Here.Id, LicenseGate.Clock(DateTime.UtcNow, Local.LastSeenUtc));
    }

    public async Task<bool> TrialSyncAsync()
    {
        if (Here == null) return false;
        // The machine id is sent only with the user's consent.
        var machine = App.Settings.TrialMachineConsent ? Trial.MachineId() : null;
        var started = await _client.TrialAsync(Here.Id, machine, Version, default);
        // Without a start time from the server, Local is left untouched.
        if (!started.HasValue) return false;
        Trial.Begin(Local, Here.Id, LicenseGate.Clock(DateTime.UtcNow, Local.LastSeenUtc), started);
        Local.Save(AppDir);
        return true;
    }

    public Task ForgetMachineAsync()
    {
        var machine = Trial.MachineId();
        return machine != null ? _client.ForgetMachineAsync(machine, default) : Task.CompletedTask;
    }

    /// <summary>Забрать с сервера лицензию, уже выданную этому носителю.</summary>
    public async Task<bool> PickupAsync()
    {
        if (Here == null) return false;
        App.Settings.Save();
        var result = await _client.PickupAsync(Here.Id, App.Settings.DeviceId, Version, default);
        if (result.Reply != ServerClient.LicenseReply.Ok) return false;
        // The license is checked for validity and medium before the file is replaced.
        if (Licensing.Check(result.LicenseJson, out var info, null) != LicenseState.Valid || LicenseGate.WrongMedium(info, Here))
            return false;
        try
        {
            SafeFile.WriteText(LicensePath, result.LicenseJson, null);
        }
        catch
        {
            return false;
        }
        // Revoked, ended and moved state is reset only after the new file is written.
        Local.RenewalJson = result.RenewalJson;
        Local.Revoked = false;
        Local.Reason = null;
        Local.EndedOn = null;
        Local.Moved = false;
        Local.MovedFile = null;
        Local.LastSeenUtc = LicenseGate.Clock(DateTime.UtcNow, Local.LastSeenUtc);
        Local.Save(AppDir);
        return true;
    }

    /// <summary>Удалённая активация по ключу.</summary>
    public async Task<ServerClient.LicenseReply> ActivateAsync(string code)
    {
        // Surrounding spaces are stripped from the typed key.
        var result = await _client.ActivateAsync(code.Trim(), App.Settings.DeviceId, Version, Here?.Id,
            Here?.Removable, default, Here?.Weak ?? false);
        if (result.Reply != ServerClient.LicenseReply.Ok)
            return result.Reply;
        // An Ok reply carrying a license that fails the checks is reported as Invalid.
        if (Licensing.Check(result.LicenseJson, out var info, null) != LicenseState.Valid || LicenseGate.WrongMedium(info, Here))
            return ServerClient.LicenseReply.Invalid;
        try
        {
            SafeFile.WriteText(LicensePath, result.LicenseJson, null);
        }
        catch
        {
            return ServerClient.LicenseReply.Invalid;
        }
        // Local is rebuilt from scratch. Only trials, accepted terms and the data medium carry
        // over, and last-seen is set to the raw system time.
        Local = new LicenseLocal
        {
            RenewalJson = result.RenewalJson,
            LastSeenUtc = DateTime.UtcNow,
            Trials = Local.Trials,
            AcceptedTerms = Local.AcceptedTerms,
            DataMedium = Local.DataMedium,
        };
        Local.Save(AppDir);
        return result.Reply;
    }

    /// <summary>Обновления с сервера: скачать, проверить, заменить.</summary>
    public async Task CheckUpdateAsync(Func<bool> canInstall)
    {
        // Once an update is installed, later checks return at once until restart, and Changed does
        // not fire.
        if (InstalledVersion != null) return;
        var manifest = await _client.LatestAsync(default);
        if (manifest == null)
        {
            UpdateStatus = L.T("Не удалось связаться с сервером обновлений — проверим в следующий раз.");
        }
        else if (!Updates.IsNewer(Version, manifest.Version))
        {
            UpdateStatus = L.F("Установлена последняя версия ({0}).", Version);
        }
        else if (IsDevBuild)
        {
            UpdateStatus = L.F("Есть версия {0}, но это рабочая сборка разработчика — сама не обновляется.", manifest.Version);
        }
        else if (!canInstall())
        {
            UpdateStatus = L.F("Есть версия {0} — будет установлена после проверки.", manifest.Version);
        }
        else
        {
            var downloaded = await _client.DownloadAsync(manifest, AppDir, default);
            if (downloaded == null)
            {
                UpdateStatus = L.F("Версию {0} не удалось скачать или она не прошла проверку — попробуем позже.", manifest.Version);
            }
            else
            {
                try
                {
                    Updates.Apply(downloaded, AppDir, Environment.ProcessPath);
                    InstalledVersion = manifest.Version;
                    UpdateStatus = L.F("Установлена версия {0}. Перезапустите программу, чтобы начать ею пользоваться.", manifest.Version);
                }
                catch (Exception ex)
                {
                    // A failed install is shown to the user and also queued as an error report,
                    // subject to Enqueue's own conditions.
                    UpdateStatus = L.F("Обновление не установлено ({0}). Программа и справочники остались прежними.", Text.ErrorReason(ex));
                    Enqueue("error", Outbox.ErrorPayload(ex));
                }
            }
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// The server address is read once, when the instance is built.
    /// </summary>
    private readonly ServerClient _client = new ServerClient(ServerUrl, null);
    /// <summary>
    /// A single slot, used by SendAsync to allow one send at a time.
    /// </summary>
    private readonly SemaphoreSlim _busy = new SemaphoreSlim(1, 1);

    /// <summary>Пояснение к последней проверке обновлений.</summary>
    public string UpdateStatus { get; private set; } = "";

    /// <summary>
    /// Loaded when the instance is built. ActivateAsync replaces it.
    /// </summary>
    public LicenseLocal Local { get; private set; } = LicenseLocal.Load(AppDir);

    private static readonly Lazy<MediumId> _here = new Lazy<MediumId>(() => MediumId.Read(AppDir));
}
