/*
 * Builds the "security" report section from the collected system snapshot: boot mode, Secure Boot,
 * TPM, the Windows 11 CPU check, per-drive BitLocker state, activation and the firmware product
 * key, and the BIOS password. Build calls the Add* helpers in a fixed order, and each one appends
 * Items to the same section. Build records the item count just before AddBitLocker so it can slice
 * out exactly the encryption items and derive the summary from their grades. An optional
 * organisation-ownership group is built separately and prefixes the summary when any of its items
 * is a warning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace GarmeLin.Core;
static class SecuritySection
{
    /// <summary>
    /// Appended after a blank line to the help of every drive item judged encrypted, in both the
    /// WMI branch and the shell fallback of AddBitLocker.
    /// </summary>
    static string BitLockerWarning => L.T("На диске включено шифрование BitLocker. Перед заменой диска, платы, прошивкой BIOS или сбросом TPM нужен ключ восстановления (48 цифр): без него данные клиента будут потеряны навсегда. Ключ обычно есть в учётной записи Microsoft клиента (account.microsoft.com/devices/recoverykey) — попросите клиента найти его заранее.");
    public static Section Build(Ctx c)
    {
        var sec = new Section { Id = "security", Title = L.T("Безопасность"),
            Help = L.T("Режим загрузки, защита загрузки, модуль TPM, шифрование дисков и активация Windows. Главное для мастера — шифрование: если оно включено, замена диска или платы без ключа восстановления уничтожит данные клиента.") };

        string boot = L.T("Secure Boot — защита от подмены загрузчика вирусами. Нужна для Windows 11 и некоторых игр (античиты). Выключают её для загрузки с некоторых флешек и установки Linux — после работы лучше включить обратно.");
        sec.Items.Add(c.S.FirmwareType switch
        {
            1 => new Item(L.T("Режим загрузки"), L.T("старый BIOS (Legacy)"), Confidence.Measured, L.T("Старый способ загрузки. Windows 11 с ним официально не ставится; Secure Boot недоступен. Перевести на UEFI можно, но это требует переразметки диска — только с копией данных."), Grade.Warning),
            2 => new Item(L.T("Режим загрузки"), "UEFI", Confidence.Measured, L.T("Современный способ загрузки. Нужен для Windows 11 и защиты Secure Boot.")),
            _ => new Item(L.T("Режим загрузки"), L.T("не сообщается"), Confidence.NotReported, L.T("Windows не сообщила режим загрузки.")),
        });
        // Values other than 1 or 0 fall back to the firmware type, so a legacy-BIOS machine gets a
        // measured "unavailable" instead of "not reported".
        sec.Items.Add(c.S.SecureBootEnabled switch
        {
            1 => new Item(L.T("Безопасная загрузка (Secure Boot)"), L.T("включена"), Confidence.Measured, boot, Grade.Good),
            0 => new Item(L.T("Безопасная загрузка (Secure Boot)"), L.T("выключена"), Confidence.Measured, boot, Grade.Warning),
            _ => c.S.FirmwareType == 1
                ? new Item(L.T("Безопасная загрузка (Secure Boot)"), L.T("недоступна в старом режиме BIOS"), Confidence.Measured, boot)
                : new Item(L.T("Безопасная загрузка (Secure Boot)"), L.T("не сообщается"), Confidence.NotReported, boot)
        });

        AddTpm(c, sec);
        AddWin11Cpu(c, sec);
        // Snapshot of the item count so the Skip below takes only what AddBitLocker appended,
        // whether that is one item per drive or a single missing-data item.
        int bitLockerFrom = sec.Items.Count;
        AddBitLocker(c, sec);
        // ToList runs the Skip here, before AddActivation and AddBiosPassword append more items,
        // so their items never mix into the encryption slice.
        var bitLockerItems = sec.Items.Skip(bitLockerFrom).ToList();
        AddActivation(c, sec);
        AddBiosPassword(c, sec);

        // Both BitLocker branches give Grade.Warning only to drives they judge encrypted, so any
        // warning in the slice means at least one encrypted drive.
        bool encrypted = bitLockerItems.Any(i => i.Grade == Grade.Warning);
        var org = OrgGroup(c);
        if (org != null) sec.Groups.Add(org);
        sec.Summary = encrypted ? L.T("включено шифрование BitLocker")
            : L.T("шифрование не обнаружено");
        // Only used when no drive looks encrypted but at least one drive needed admin rights to
        // read; sec.Grade is read after every item has been added.
        if (!encrypted && bitLockerItems.Any(i => i.Confidence == Confidence.NeedsAdmin))
            sec.Summary = sec.Grade == Grade.Good ? L.T("в порядке, кроме шифрования: нужны права администратора") : L.T("шифрование: нужны права администратора");
        // Prepended last, so it wraps whichever summary was chosen, e.g. "привязан к организации;
        // включено шифрование BitLocker".
        if (org != null && org.Items.Any(i => i.Grade == Grade.Warning))
            sec.Summary = L.T("привязан к организации") + "; " + sec.Summary;
        return sec;
    }
    // Platforms that serve legitimate consumers and live in the registry on virtually every PC.
    static readonly string[] BuiltInProviders = { "Deploy Authority", "Cloud Authority", "Local Authority", "WMI_Bridge_Server" };
    /// <summary>
    /// Keeps enrollments with State 1 whose provider is not in BuiltInProviders (compared
    /// case-insensitively). It maps known provider ids to product names, with a case-sensitive
    /// match, and Distinct runs after the mapping, so two enrollments by "MS DM Server" give one
    /// "Microsoft Intune".
    /// </summary>
    public static List<string> ManagedBy(OrgBinding o) =>
        o.Enrollments.Where(e => e.State == 1 && !BuiltInProviders.Contains(e.Provider, StringComparer.OrdinalIgnoreCase))
            .Select(e => e.Provider switch { "MS DM Server" => "Microsoft Intune", "AirWatchMDM" => "Workspace ONE (AirWatch)", "SCCM" => "Microsoft Configuration Manager", _ => e.Provider })
            .Distinct().ToList();
    // GVLK / VOLUME_KMSCLIENT marks KMS activation; Volume:MAK / VOLUME_MAK marks an organisation's MAK key.
    public static (bool corporate, bool mak) VolumeLicense(Ctx c)
    {
        // Takes the first product row whose LicenseStatus parses as a number, the same row
        // AddActivation reads its status from.
        var row = c.Wmi("SoftwareLicensingProduct")?.Rows.FirstOrDefault(r => Text.Int(Text.Get(r, "LicenseStatus")) != null);
        // With no row the query text is a single space and both flags come back false.
        string q = (row?.Get("ProductKeyChannel") ?? "") + " " + (row?.Get("Description") ?? "");
        return (q.Contains("GVLK", StringComparison.OrdinalIgnoreCase) || q.Contains("VOLUME_KMSCLIENT", StringComparison.OrdinalIgnoreCase),
                q.Contains("Volume:MAK", StringComparison.OrdinalIgnoreCase) || q.Contains("VOLUME_MAK", StringComparison.OrdinalIgnoreCase));
    }
    // Ownership and theft protection: signs that the machine belongs to an organisation.
    static Group OrgGroup(Ctx c)
    {
        // A null Org yields no group, and Build then leaves both the groups and the summary prefix
        // untouched.
        var o = c.S.Org;
        if (o == null) return null;
        var g = new Group { Title = L.T("Привязка к организации и защита от кражи") };
        // A read error gives one not-reported item and skips every other check, so no warning can
        // come from this group.
        if (o.Error != null)
        {
            g.Items.Add(new Item(L.T("Привязка к организации"), L.T("не сообщается"), Confidence.NotReported, L.T("Windows не дала прочитать сведения о привязке.")));
            return g;
        }
        // Begins with a space because it is concatenated straight after each ownership item's own
        // help text.
        string why = L.T(" Для ремонта компьютера фирмы это нормально. Для покупки и продажи б/у — стоп-сигнал: после сброса Windows компьютер может снова попасть под управление организации или потребовать её вход. Перед покупкой попросите продавца, чтобы организация сняла компьютер с учёта.");
        bool part = Text.Bool(c.First("Win32_ComputerSystem")?.Get("PartOfDomain")) == true;
        string dom = Text.Clean(c.First("Win32_ComputerSystem")?.Get("Domain"));
        // The domain name is shown only when present and not the hidden marker, otherwise a bare
        // "да"; only domain membership raises a warning.
        g.Items.Add(new Item(L.T("Домен организации"), part ? (dom != null && dom != "СКРЫТО" ? L.T("да: ") + dom : L.T("да")) : L.T("нет"), Confidence.Measured,
            L.T("Компьютер входит в сеть (домен) организации: вход по учётным записям фирмы, настройки задаёт её администратор.") + why, part ? Grade.Warning : Grade.None));
        bool aadj = o.CloudJoins > 0;
        // The joined flag comes from CloudJoins, not from this list, so a join whose tenant names
        // are all hidden shows a bare "подключён".
        string tenant = o.CloudTenants.FirstOrDefault(n => n != "СКРЫТО");
        g.Items.Add(new Item(L.T("Microsoft Entra ID (Azure AD)"), aadj ? (tenant != null ? L.T("подключён: ") + tenant : L.T("подключён")) : L.T("не подключён"), Confidence.Measured,
            L.T("Компьютер подключён к облачной службе учётных записей организации (Microsoft Entra ID, раньше Azure AD).") + why, aadj ? Grade.Warning : Grade.None));
        var mgmt = ManagedBy(o);
        // No managing provider found while some enrollments could not be read means absence is
        // unproven, so the item asks for admin rights instead of saying "нет".
        bool unproven = mgmt.Count == 0 && o.Unreadable > 0;
        g.Items.Add(new Item(L.T("Управление устройством (MDM)"), mgmt.Count > 0 ? L.T("да: ") + string.Join(", ", mgmt) : unproven ? L.T("нужны права администратора") : L.T("нет"),
            unproven ? Confidence.NeedsAdmin : Confidence.Measured,
            L.T("Система управления устройствами организации (например, Microsoft Intune): администратор фирмы может удалённо ставить программы, менять настройки, заблокировать или стереть компьютер. Встроенные службы Windows, которые есть на любом компьютере, программа не считает.") + why, mgmt.Count > 0 ? Grade.Warning : Grade.None));
        // Presence of a profile is judged only by a non-null tenant; a hidden tenant still counts
        // as present but is not named.
        bool autopilot = o.AutopilotTenant != null;
        g.Items.Add(new Item(L.T("Профиль Autopilot"), autopilot ? (o.AutopilotTenant != "СКРЫТО" ? L.T("есть: ") + o.AutopilotTenant : L.T("есть")) : L.T("не найден"), Confidence.Measured,
            L.T("Autopilot — автоматическая настройка Windows для организации. Если компьютер записан в Autopilot фирмы, после сброса или переустановки Windows он при первом включении с интернетом снова попросит вход организации. Снять компьютер с учёта может только сама организация.") + L.T(" «Не найден» значит: в этой установке Windows профиля нет; если Windows переустанавливали, запись в облаке организации могла остаться — надёжно подтвердить может только организация, которой принадлежал компьютер."), autopilot ? Grade.Warning : Grade.None));
        var (kms, mak) = VolumeLicense(c);
        // When both flags are set, the KMS wording wins; either flag raises the warning.
        g.Items.Add(new Item(L.T("Корпоративная лицензия Windows"), kms ? L.T("да: KMS — сервер организации или активатор") : mak ? L.T("да: корпоративный ключ (MAK)") : L.T("нет"), Confidence.Measured,
            L.T("Корпоративная лицензия выдаётся организации, а не компьютеру. KMS-активация держится, только пока компьютер видит сервер фирмы (обычно до 180 дней), потом Windows станет неактивированной. Ключ MAK принадлежит организации и вместе с компьютером не продаётся. При продаже — переустановить Windows с ключом из BIOS (если он есть) или с новой лицензией.") +
            L.T(" Тот же вид KMS бывает у незаконных «активаторов» (KMS38 и подобных) на перепроданных компьютерах: Windows выглядит активированной, но лицензии нет. Программа не различает эти случаи."), kms || mak ? Grade.Warning : Grade.None));
        // Entries tagged "service:" are relabelled, e.g. "service:X" becomes "служба X"; other
        // traces are shown unchanged.
        var theft = o.TheftAgent.Select(x => x.StartsWith("service:") ? L.T("служба ") + x["service:".Length..] : x).ToList();
        g.Items.Add(new Item(L.T("Защита от кражи (Computrace / Absolute)"), theft.Count > 0 ? L.T("найдены следы: ") + string.Join(", ", theft) : L.T("следов в Windows нет"), Confidence.Measured,
            L.T("Computrace / Absolute — служба поиска украденных компьютеров. Её модуль зашит в BIOS многих компьютеров Dell, HP, Lenovo и сам восстанавливает себя в Windows. Если компьютер числится в такой службе за организацией, его могут удалённо заблокировать. Следы в Windows значат, что служба была включена; их отсутствие не доказывает, что модуль в BIOS выключен — состояние видно в настройках BIOS (пункт Computrace или Absolute)."), theft.Count > 0 ? Grade.Warning : Grade.None));
        return g;
    }
    static void AddTpm(Ctx c, Section sec)
    {
        string info = L.T("TPM — микросхема для хранения ключей шифрования и входа по отпечатку/лицу. Нужна для Windows 11 и BitLocker. Версия 2.0 — современная. Если TPM выключен в BIOS — Windows 11 может не установиться.");
        var r = c.S.Get(@"root\cimv2\Security\MicrosoftTpm", "Win32_Tpm");
        // A failed or absent query becomes a missing-data item built by Ctx.Missing from the
        // result, which may itself be null.
        if (r == null || r.Error != null) { sec.Items.Add(Ctx.Missing(L.T("Модуль безопасности (TPM)"), info, r)); return; }
        var t = r.Rows.FirstOrDefault();
        // A successful query with no rows is a measured result: no TPM visible, graded as a
        // warning.
        if (t == null) { sec.Items.Add(new Item(L.T("Модуль безопасности (TPM)"), L.T("не найден или выключен в BIOS"), Confidence.Measured, info, Grade.Warning)); return; }
        // Keeps the first comma-separated field, e.g. "2.0, 0, 1.38" gives "2.0"; an empty value
        // falls back to "есть".
        string ver = (Text.Get(t, "SpecVersion") ?? "").Split(',')[0].Trim();
        // Only an explicit true counts as enabled; a missing value is shown as "выключен" with a
        // warning.
        bool on = Text.Bool(Text.Get(t, "IsEnabled_InitialValue")) == true;
        sec.Items.Add(new Item(L.T("Модуль безопасности (TPM)"), (ver.Length > 0 ? L.T("версия ") + ver : L.T("есть")) + (on ? L.T(", включён") : L.T(", выключен")), Confidence.Measured, info, on ? Grade.Good : Grade.Warning));
    }
    static void AddWin11Cpu(Ctx c, Section sec)
    {
        string cpu = Text.Clean(c.Wmi("Win32_Processor")?.Rows.FirstOrDefault()?.Get("Name"));
        // Without a processor name no Windows 11 item is added at all.
        if (cpu == null) return;
        var (ok, m) = Win11Cpu.Check(cpu);
        string tail = L.T("Windows 11 официально ставится только на процессоры из списка Microsoft: у Intel — Core 8-го поколения и новее и Core Ultra, у AMD — модели из таблицы Microsoft (Ryzen 2000-й серии и новее, кроме части моделей). На старый процессор Windows 11 можно поставить обходными способами, но Microsoft такую установку не поддерживает и может не присылать обновления.");
        // The check is three-valued: not listed is neutral (Grade.None), and null means the CPU is
        // absent from the stored list, so a manual check on Microsoft's site is suggested.
        sec.Items.Add(ok switch
        {
            true => new Item(L.T("Процессор для Windows 11"), L.T("есть в списке Microsoft") + (m.Length > 0 ? " (" + m + ")" : ""), Confidence.Vendor, tail, Grade.Good, Win11Cpu.Source),
            false => new Item(L.T("Процессор для Windows 11"), L.T("нет в списке Microsoft") + (m.Length > 0 ? " (" + m + ")" : ""), Confidence.Vendor, tail, Grade.None, Win11Cpu.Source),
            null => new Item(L.T("Процессор для Windows 11"), L.T("проверить на сайте Microsoft"), Confidence.Manual,
                tail + " " + L.T("Этого процессора нет в сохранённом списке (он новее списка или редкая модель) — сверьте по списку на сайте Microsoft."), Grade.None, Win11Cpu.Source),
        });
    }
    static void AddBitLocker(Ctx c, Section sec)
    {
        string info = L.T("Шифрование диска BitLocker (на Windows Home — «Шифрование устройства»). Для клиента это хорошо — данные защищены. Для мастера — предупреждение: без ключа восстановления замена диска или платы уничтожит данные.");
        var r = c.S.Get(@"root\cimv2\Security\MicrosoftVolumeEncryption", "Win32_EncryptableVolume");
        // WMI rows carry full detail including whether protection is paused; without them the
        // per-drive status from the shell is the fallback.
        if (r != null && r.Error == null && r.Rows.Count > 0)
        {
            // Drives are sorted by the raw DriveLetter string, so volumes without a letter sort
            // before lettered ones.
            foreach (var v in r.Rows.OrderBy(x => x.Get("DriveLetter")))
            {
                string dl = Text.Clean(v.Get("DriveLetter")) ?? L.T("без буквы");
                int? prot = Text.Int(v.Get("ProtectionStatus")), conv = Text.Int(v.Get("ConversionStatus"));
                // Conversion states 1, 2, 4 and 5 count as encrypted whatever the protection
                // value; state 3 (decrypting) counts only if protection is on. E.g. conv 1 with
                // prot 0 is encrypted, with state "protection paused".
                bool enc = conv is 1 or 2 or 4 or 5 || prot == 1;
                // An unknown or missing conversion status falls back to the protection status
                // alone.
                string state = conv switch { 0 => L.T("выключено"), 1 => prot == 1 ? L.T("включено") : L.T("диск зашифрован, защита приостановлена"), 2 => L.T("идёт шифрование"), 3 => L.T("идёт расшифровка"), 4 => L.T("шифрование приостановлено"), 5 => L.T("расшифровка приостановлена"), _ => prot == 1 ? L.T("включено") : L.T("не сообщается") };
                sec.Items.Add(new Item(L.T("Шифрование диска ") + dl + DiskOf(c, dl), state, Confidence.Measured, enc ? info + "\n\n" + BitLockerWarning : info, enc ? Grade.Warning : Grade.None));
            }
            // Returns so the shell status is consulted only when WMI returned no usable rows.
            return;
        }
        var shell = c.S.BitLockerShell;
        if (shell != null && shell.Count > 0)
        {
            // Entries are deconstructed as drive and status code and ordered by drive key.
            foreach (var (drive, code) in shell.OrderBy(x => x.Key))
            {
                // Codes 1 and 6 mean on, 3 encrypting, 5 paused, 2 off; any other code, null
                // included, gives no state, and the drive is listed as needing admin rights.
                string state = code switch { 1 or 6 => L.T("включено"), 3 => L.T("идёт шифрование"), 5 => L.T("приостановлено"), 2 => L.T("выключено"), null => null, _ => null };
                // Code 4 is neither encrypted nor mapped to a state, so it lands in the
                // admin-rights item with Grade.None.
                bool enc = code is 1 or 3 or 5 or 6;
                sec.Items.Add(state != null
                    ? new Item(L.T("Шифрование диска ") + drive + DiskOf(c, drive), state, Confidence.Measured, enc ? info + "\n\n" + BitLockerWarning : info, enc ? Grade.Warning : Grade.None)
                    : new Item(L.T("Шифрование диска ") + drive + DiskOf(c, drive), L.T("нужны права администратора"), Confidence.NeedsAdmin,
                        info + L.T(" Без прав администратора Windows не сообщила состояние шифрования этого диска."), Grade.None));
            }
            return;
        }
        // Neither WMI rows nor shell statuses: one missing-data item for all disks, based on the
        // WMI result.
        sec.Items.Add(Ctx.Missing(L.T("Шифрование дисков"), info, r));
    }
    // Physical disk behind a volume letter: the master must know which
    // disk to remove before pulling the plug on an encrypted system disk.
    static string DiskOf(Ctx c, string letter)
    {
        // Each lookup step that fails (no letter, no partition, no disk number, no name) returns
        // an empty suffix, so the drive label simply has nothing appended.
        if (Letter(letter) is not { } want) return "";
        var part = c.S.Get(@"root\Microsoft\Windows\Storage", "MSFT_Partition")?.Rows
            .FirstOrDefault(r => Letter(r.Get("DriveLetter")) == want);
        // The partition's DiskNumber is matched against the physical disk's DeviceId, which is
        // parsed as an integer.
        if (Text.Int(part?.Get("DiskNumber")) is not { } n) return "";
        var pd = c.S.Get(@"root\Microsoft\Windows\Storage", "MSFT_PhysicalDisk")?.Rows
            .FirstOrDefault(x => Text.Int(x.Get("DeviceId")) == n);
        // FriendlyName is preferred and Model is the fallback; a disk with neither adds no suffix.
        string friendly = Text.Clean(pd?.Get("FriendlyName")) ?? Text.Clean(pd?.Get("Model"));
        if (friendly == null) return "";
        // BusType values 7 and 12 add the "внешний" mark.
        bool ext = Text.Int(pd?.Get("BusType")) is 7 or 12;
        return " (" + friendly + (ext ? L.T(", внешний") : "") + ")";
    }
    /// <summary>
    /// Accepts a letter string such as "c:" (gives 'C') or an ASCII code in the A–Z range such as
    /// "67" (gives 'C'); the localized "без буквы" label and anything else give null.
    /// </summary>
    static char? Letter(string v) =>
        string.IsNullOrEmpty(v) ? null :
        char.IsAsciiLetter(v[0]) ? char.ToUpperInvariant(v[0]) :
        int.TryParse(v, out int d) && d is >= 65 and <= 90 ? (char)d : null;
    static void AddBiosPassword(Ctx c, Section sec)
    {
        string info = L.T("Пароль на вход в настройки BIOS. Если он стоит, без него нельзя сменить порядок загрузки, выключить Secure Boot или сбросить настройки, а снять его, не зная пароля, обычно можно только у производителя или заменой микросхемы. Для покупки и продажи б/у — стоп-сигнал.");
        var cs = c.First("Win32_ComputerSystem");
        int? admin = Text.Int(cs?.Get("AdminPasswordStatus")), power = Text.Int(cs?.Get("PowerOnPasswordStatus"));
        string caution = L.T(" Значение взято из таблицы прошивки компьютера: у части моделей оно не меняется при установке или снятии пароля. Убедитесь руками: при включении нажмите клавишу входа в BIOS (обычно F2, Del, F10 или Esc).");
        // Either password flag equal to 1 raises a warning; the wording adds "at power-on" only
        // when the power-on flag is 1.
        if (admin == 1 || power == 1) sec.Items.Add(new Item(L.T("Пароль на BIOS"), (power == 1 ? L.T("установлен (и при включении)") : L.T("установлен")) + L.T(" — по данным прошивки"), Confidence.Vendor, info + caution, Grade.Warning));
        else if (admin == 0 && power is 0 or 2) sec.Items.Add(new Item(L.T("Пароль на BIOS"), L.T("не установлен — по данным прошивки"), Confidence.Vendor, info + caution, Grade.None));
        else sec.Items.Add(new Item(L.T("Пароль на BIOS"), L.T("проверить руками"), Confidence.Manual, info + L.T(" Прошивка этого компьютера не сообщает, стоит ли пароль. Проверьте: при включении нажмите клавишу входа в BIOS (обычно F2, Del, F10 или Esc) — если спрашивает пароль, он стоит.")));
    }
    static void AddActivation(Ctx c, Section sec)
    {
        string info = L.T("Активирована ли Windows (лицензия действительна). Неактивированная Windows работает с ограничениями оформления и напоминаниями.");
        var r = c.Wmi("SoftwareLicensingProduct");
        // The first row with a parseable status decides, the same rule VolumeLicense uses.
        int? st = r?.Rows.Select(row => Text.Int(row.Get("LicenseStatus"))).FirstOrDefault(x => x != null);
        sec.Items.Add(st switch
        {
            1 => new Item(L.T("Активация Windows"), L.T("активирована"), Confidence.Measured, info, Grade.Good),
            0 => new Item(L.T("Активация Windows"), L.T("не активирована"), Confidence.Measured, info, Grade.Warning),
            2 or 3 or 4 or 5 or 6 => new Item(L.T("Активация Windows"), L.T("не завершена (пробный или льготный период)"), Confidence.Measured, info, Grade.Warning),
            _ => new Item(L.T("Активация Windows"), L.T("не сообщается"), Confidence.NotReported, info),
        });
        string key = L.T("Ключ Windows, зашитый производителем в BIOS. Если он есть, при переустановке той же версии Windows (Home или Pro) активация пройдёт сама — вводить ключ не нужно. Весь ключ программа не показывает (это лицензия клиента), только последние 5 знаков — чтобы сверить с наклейкой или документами.");
        var sls = c.Wmi("SoftwareLicensingService");
        // Read before the error check; the null-conditional chain leaves pk null when the query or
        // its rows are absent.
        string pk = sls?.Rows.FirstOrDefault()?.Get("OA3xOriginalProductKey");
        // Order matters: query failure first, then the hidden marker, then a real key of five or
        // more characters, of which only the last five are shown, e.g. "…ABCDE".
        if (sls == null || sls.Error != null) sec.Items.Add(Ctx.Missing(L.T("Ключ Windows в BIOS"), key, sls));
        else if (pk == "СКРЫТО") sec.Items.Add(new Item(L.T("Ключ Windows в BIOS"), L.T("есть (скрыт в файле сведений)"), Confidence.Measured, key));
        else if (!string.IsNullOrWhiteSpace(pk) && pk.Length >= 5) sec.Items.Add(new Item(L.T("Ключ Windows в BIOS"), L.T("есть, оканчивается на …") + pk[^5..], Confidence.Measured, key));
        else sec.Items.Add(new Item(L.T("Ключ Windows в BIOS"), L.T("нет"), Confidence.Measured, key + (c.IsLaptop ? L.T(" Ключа нет: ноутбук продавался без Windows, с другой лицензией или выпущен до 2012 года (тогда ключ на наклейке снизу).") : L.T(" Ключа нет: компьютер продавался без Windows, с другой лицензией или выпущен до 2012 года (тогда ключ на наклейке на корпусе).")), Grade.None));
    }
}
