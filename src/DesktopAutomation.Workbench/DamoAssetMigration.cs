/*
 * Turns an encrypted asset file into its plain bytes in memory, either by reading it as it is or
 * by running a vendor COM decoder on a temporary copy. The decode path validates the credentials
 * and copies the source into a private staging folder. A decoder then rewrites that copy in place,
 * the result is read back, and the copy is deleted whatever the outcome. The vendor decoder runs a
 * 32-bit PowerShell host that receives the credentials as JSON on standard input. The host answers
 * with one status word on standard output, which is mapped to success or an exception.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DesktopAutomation.Workbench;

static class DamoAssetMigration
{
    /// <summary>
    /// Size cap for every file read here: 32 * 1024 * 1024 = 33,554,432 bytes, which also keeps the
    /// int cast in ReadLimited in range.
    /// </summary>
    const int MaxFileBytes = 32 * 1024 * 1024;
    /// <summary>
    /// Runs inside the PowerShell host: it reads the JSON payload from stdin, registers the COM
    /// object and decodes the named file in place. It writes one status word (ok, com_unavailable,
    /// registration_declined, decode_declined or vendor_error) with a matching exit code, and
    /// DecodeWithVendor interprets both.
    /// </summary>
    const string VendorScript = """
$ErrorActionPreference = 'Stop'
$ProgressPreference = 'SilentlyContinue'
[Console]::InputEncoding = New-Object System.Text.UTF8Encoding($false)
$payload = [Console]::In.ReadToEnd() | ConvertFrom-Json
try { $dm = New-Object -ComObject 'dm.dmsoft' }
catch { [Console]::Out.Write('com_unavailable'); exit 2 }
try {
    $registered = [int]$dm.Reg([string]$payload.registrationCode, [string]$payload.registrationExtra)
    if ($registered -ne 1) { [Console]::Out.Write('registration_declined'); exit 5 }
    $success = [int]$dm.DecodeFile([string]$payload.file, [string]$payload.password)
    if ($success -eq 1) { [Console]::Out.Write('ok'); exit 0 }
    [Console]::Out.Write('decode_declined'); exit 3
}
catch { [Console]::Out.Write('vendor_error'); exit 4 }
finally { [void][Runtime.InteropServices.Marshal]::FinalReleaseComObject($dm) }
""";

    /// <summary>
    /// Plain open path: no decoding, just the size-checked bytes of the file.
    /// </summary>
    internal static byte[] ReadPlainCopy(string source)
    {
        using var file = File.OpenRead(source);
        return ReadLimited(file);
    }

    /// <summary>
    /// Binds the real vendor decoder, so DecodeCopyWith can also be driven with a different
    /// decoder.
    /// </summary>
    internal static Task<byte[]> DecodeCopy(
        string source,
        string password,
        string registrationCode,
        string registrationExtra) =>
        DecodeCopyWith(source, password, registrationCode, registrationExtra, DecodeWithVendor);

    /// <summary>
    /// The decode delegate receives the staging path plus the three credentials and must rewrite
    /// that file in place; the source file itself is only read.
    /// </summary>
    internal static async Task<byte[]> DecodeCopyWith(
        string source,
        string password,
        string registrationCode,
        string registrationExtra,
        Func<string, string, string, string, Task> decode)
    {
        // Credentials are checked before any folder or file is touched, so bad input leaves no
        // staging copy.
        ValidateCredentials(password, registrationCode, registrationExtra);
        var directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Temp",
            "DesktopAutomationWorkbench");
        Directory.CreateDirectory(directory);
        // A fresh GUID name (32 hex digits in "N" format) keeps the source extension, e.g. "a.bmp"
        // stages as "<guid>.bmp", and keeps separate runs from clashing.
        var stage = Path.Combine(directory, Guid.NewGuid().ToString("N") + Path.GetExtension(source));
        try
        {
            byte[] fingerprint;
            using (var input = File.OpenRead(source))
            {
                // Checked on the source before copying; the decoded result is checked again by
                // ReadLimited because decoding can change the size.
                if (input.Length is <= 0 or > MaxFileBytes)
                    throw new InvalidDataException("请选择非空且不超过 32 MiB 的单个加密文件。");
                // Hashing reads the stream to its end, so the position must go back to 0 or the
                // copy below would be empty.
                fingerprint = SHA256.HashData(input);
                input.Position = 0;
                // CreateNew fails instead of overwriting an existing file; the using block closes
                // the copy before the decoder opens it.
                using var copy = new FileStream(stage, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                input.CopyTo(copy);
            }

            await decode(stage, password, registrationCode, registrationExtra).ConfigureAwait(false);
            using var output = File.OpenRead(stage);
            byte[] content = ReadLimited(output);
            // An unchanged hash means the decoder reported success but left the bytes as they
            // were, which the message treats as an already decrypted asset; the buffer is wiped
            // before throwing.
            if (SHA256.HashData(content).AsSpan().SequenceEqual(fingerprint))
            {
                CryptographicOperations.ZeroMemory(content);
                throw new InvalidDataException("大漠解密后内容没有改变。若素材已经解密，可使用普通打开。");
            }
            return content;
        }
        finally
        {
            // Runs after success, failure and timeout alike, so the staged copy is removed
            // whichever way decoding ends; deleting a missing file does not throw.
            File.Delete(stage);
        }
    }

    /// <summary>
    /// Rejects empty files and files over MaxFileBytes, then reads the whole length into one
    /// buffer; ReadExactly throws if the stream ends early.
    /// </summary>
    static byte[] ReadLimited(FileStream file)
    {
        if (file.Length is <= 0 or > MaxFileBytes)
            throw new InvalidDataException("请选择非空且不超过 32 MiB 的单个素材文件。");
        var bytes = new byte[(int)file.Length];
        file.ReadExactly(bytes);
        return bytes;
    }

    /// <summary>
    /// Limits: password 1 to 1024 characters of any content; registration code not blank and at
    /// most 256 characters; extra code 1 to 40 ASCII letters, digits or periods, e.g. "ab.12"
    /// passes and "ab-12" fails.
    /// </summary>
    static void ValidateCredentials(string password, string registrationCode, string registrationExtra)
    {
        if (string.IsNullOrEmpty(password) || password.Length > 1024)
            throw new ArgumentException("请输入素材的原口令。");
        if (string.IsNullOrWhiteSpace(registrationCode) || registrationCode.Length > 256)
            throw new ArgumentException("请输入你自己的大漠注册码。");
        if (string.IsNullOrEmpty(registrationExtra) || registrationExtra.Length > 40 ||
            registrationExtra.Any(character => !char.IsAsciiLetterOrDigit(character) && character != '.'))
            throw new ArgumentException("大漠附加码须使用字母、数字或英文句点，长度最多 40 个字符。");
    }

    /// <summary>
    /// Launches the host, feeds it the payload, waits at most 30 seconds and turns the status word
    /// into success or an exception.
    /// </summary>
    static async Task DecodeWithVendor(
        string stage,
        string password,
        string registrationCode,
        string registrationExtra)
    {
        string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // The SysWOW64 copy of PowerShell is the 32-bit host, which a 32-bit in-process COM
        // component needs in order to load.
        string host = Path.Combine(
            windows,
            "SysWOW64",
            "WindowsPowerShell",
            "v1.0",
            "powershell.exe");
        if (!File.Exists(host))
            throw new InvalidOperationException("当前系统没有可用的 32 位大漠组件宿主。");

        var information = new System.Diagnostics.ProcessStartInfo(host)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false)
        };
        // -STA gives the script a single-threaded apartment for the COM object; -EncodedCommand
        // expects Base64 of UTF-16LE text, which is what Encoding.Unicode produces.
        foreach (string argument in new[]
        {
            "-NoLogo",
            "-NoProfile",
            "-NonInteractive",
            "-STA",
            "-EncodedCommand",
            Convert.ToBase64String(Encoding.Unicode.GetBytes(VendorScript))
        })
            information.ArgumentList.Add(argument);

        using Process process = System.Diagnostics.Process.Start(information) ??
            throw new InvalidOperationException("无法启动本机大漠素材转换宿主。");
        // Both output pipes are drained from the start so the child cannot block on a full pipe
        // while this side waits for it to exit; stderr is read only to empty it.
        Task<string> output = process.StandardOutput.ReadToEndAsync();
        Task<string> errors = process.StandardError.ReadToEndAsync();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        try
        {
            // The credentials travel on stdin as JSON rather than as command-line arguments, so
            // they do not appear among the process arguments.
            string payload = JsonSerializer.Serialize(new
            {
                file = stage,
                password,
                registrationCode,
                registrationExtra
            });
            await process.StandardInput.WriteAsync(payload.AsMemory(), timeout.Token).ConfigureAwait(false);
            // Closing stdin lets the script's ReadToEnd return; only then does it parse the
            // payload.
            process.StandardInput.Close();
            await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // One token covers both the write and the wait, so if either runs past 30 seconds it
            // surfaces as this timeout message.
            throw new InvalidOperationException("等待大漠解密超时。可在已授权的大漠综合工具中解密副本，再通过普通打开导入。");
        }
        finally
        {
            // Also reached after a timeout: the whole process tree is killed and given 5 seconds
            // to exit before the host is reported as hung.
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
                try { await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false); }
                catch (TimeoutException exception)
                {
                    throw new InvalidOperationException("大漠素材转换宿主未能及时退出。", exception);
                }
            }
        }

        string result = (await output.ConfigureAwait(false)).Trim();
        await errors.ConfigureAwait(false);
        // Success needs both exit code 0 and the word "ok"; decode_declined, vendor_error or any
        // unexpected output falls through to the generic failure below.
        if (process.ExitCode == 0 && result == "ok") return;
        if (result == "com_unavailable")
            throw new InvalidOperationException("本机 32 位大漠 COM 组件不可用。可在已有大漠综合工具中解密副本，再打开明文素材。");
        if (result == "registration_declined")
            throw new InvalidOperationException("大漠未接受本次授权。请检查你的注册码和附加码，也可使用原大漠工具解密副本后导入。");
        throw new InvalidDataException("大漠组件未完成解密。请检查口令及组件授权，或用已授权的大漠综合工具解密副本后再导入。");
    }
}
