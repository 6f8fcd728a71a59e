using System.Diagnostics;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Companion;

// Npcap — runtime-зависимость: движок слушает пакеты через wpcap/Npcap. Клиент не
// включает его в privirex.exe; при отсутствии Npcap скачивается свежая версия,
// проверяется подпись установщика и он запускается
public static class NpcapSetup
{
    // Каталог дистрибутивов Npcap
    private const string DistUrl = "https://npcap.com/dist/";

    // Запасная версия, если каталог npcap.com недоступен
    private const string FallbackVersion = "1.89";

    // Принимаем только установщик, подписанный издателем, — иначе первый запуск
    // исполнял бы скачанный код без проверки подписи
    private const string Publisher = "Nmap Software LLC";

    // Проверочный сценарий: при значении "1" Npcap считается неустановленным,
    // пока установщик не отработает
    public const string FakeMissingVariable = "PRIVIREX_FAKE_NO_NPCAP";
    /// <summary>
    /// Set only after the installer process exits, so later checks in the same run stop reporting
    /// Npcap as missing under the test variable.
    /// </summary>
    private static bool installerFinished;        // установщик отработал — снимаем подмену
    private static bool FakeMissing => !installerFinished && Environment.GetEnvironmentVariable(FakeMissingVariable) == "1";

    // Npcap установлен: есть ключ реестра (64-битное представление — не зависит от
    // битности процесса) или wpcap.dll в системном каталоге
    public static bool IsNpcapInstalled()
    {
        if (FakeMissing) return false;
        try
        {
            using RegistryKey? k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Npcap");
            if (k != null) return true;
        }
        catch (Exception) { }
        // Запасная проверка по наличию wpcap.dll
        try
        {
            // Reached when the key is absent or the registry read throws; any error here counts as
            // not installed.
            return File.Exists(Path.Combine(Environment.SystemDirectory, "Npcap", "wpcap.dll"));
        }
        catch (Exception) { return false; }
    }

    // Актуальная версия — по каталогу npcap.com, при сбое — запасная
    private static async Task<string> GetLatestVersionAsync(HttpClient client, CancellationToken ct)
    {
        try
        {
            string page = await client.GetStringAsync(DistUrl, ct);
            MatchCollection m = Regex.Matches(page, @"npcap-(\d+\.\d+)\.exe");
            // Versions are compared as numbers, not text, so "1.100" ranks above "1.89"; duplicate
            // links on the page collapse into one entry.
            var list = m.Cast<Match>().Select(v => v.Groups[1].Value).Distinct().Select(v => (v, Version.Parse(v))).OrderByDescending(v => v.Item2).ToList();
            if (list.Count > 0) return list[0].Item1;
        }
        catch (Exception) { }
        // Used when there is no match, the request fails or a version fails to parse; a cancelled
        // token also lands here, but the download request after it then throws.
        return FallbackVersion;
    }

    public static async Task<string> DownloadInstallerAsync(HttpClient client, IProgress<int>? progress = null, CancellationToken ct = default)
    {
        string version = await GetLatestVersionAsync(client, ct);
        string url = DistUrl + "npcap-" + version + ".exe";
        string path = Path.Combine(Path.GetTempPath(), "npcap-" + version + ".exe");
        await SyncTransport.DownloadToFileAsync(client, url, path, progress, ct);
        // Checked only after both streams are closed, so the whole file is verified; it is deleted
        // on failure so it cannot be launched later.
        if (!IsSignedByPublisher(path))
        {
            File.Delete(path);
            throw new InvalidOperationException("установщик Npcap не подписан издателем, файл удалён");
        }
        return path;
    }

    // Запуск установщика с повышением прав через UAC и ожидание его завершения
    public static async Task RunInstallerAsync(string installerPath, CancellationToken ct = default)
    {
        // Shell execution is needed for the "runas" verb to raise the UAC prompt.
        var start = Process.Start(new ProcessStartInfo(installerPath) { UseShellExecute = true, Verb = "runas" });
        if (start == null)
            throw new InvalidOperationException("установщик не запустился");
        using (var proc = start)
            await proc.WaitForExitAsync(ct);
        // Stays false if the wait is cancelled or throws.
        installerFinished = true;
    }

    // Подпись должна сходиться с самим файлом (Authenticode), а сертификат подписи —
    // принадлежать издателю и строиться в доверенную цепочку
    private static bool IsSignedByPublisher(string path)
    {
        try
        {
            if (!IsSignatureValid(path))
                return false;
            using X509Certificate2 cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            // Case-insensitive substring match against the whole subject string.
            if (!cert.Subject.Contains(Publisher, StringComparison.OrdinalIgnoreCase))
                return false;
            using X509Chain chain = new X509Chain();
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            // Fails for an untrusted root or an expired certificate; revocation is not consulted.
            return chain.Build(cert);
        }
        catch (Exception) { return false; }
    }

    // Подпись над содержимым файла проверяет Windows: сертификат из файла сам по себе
    // не значит, что файл не изменён после подписания
    private static bool IsSignatureValid(string path)
    {
        var file = new WinTrustFileInfo { Size = Marshal.SizeOf<WinTrustFileInfo>(), FilePath = path };
        IntPtr filePtr = Marshal.AllocHGlobal(file.Size);
        try
        {
            Marshal.StructureToPtr(file, filePtr, false);
            // Без окон, без проверки отзыва — как и у цепочки ниже
            var data = new WinTrustData { Size = Marshal.SizeOf<WinTrustData>(), UiChoice = WtdUiNone, UnionChoice = WtdChoiceFile, File = filePtr, ProvFlags = WtdRevocationCheckNone };
            return WinVerifyTrust(new IntPtr(-1), GenericVerifyV2, ref data) == 0;
        }
        finally
        {
            Marshal.DestroyStructure<WinTrustFileInfo>(filePtr);
            Marshal.FreeHGlobal(filePtr);
        }
    }

    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
    private const int WtdUiNone = 2, WtdChoiceFile = 1, WtdRevocationCheckNone = 0x10;

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid action, ref WinTrustData data);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public int Size;
        public string FilePath;
        public IntPtr Handle, KnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustData
    {
        public int Size;
        public IntPtr PolicyCallbackData, SipClientData;
        public int UiChoice, RevocationChecks, UnionChoice;
        public IntPtr File;
        public int StateAction;
        public IntPtr StateData, UrlReference;
        public int ProvFlags, UiContext;
        public IntPtr SignatureSettings;
    }
}
