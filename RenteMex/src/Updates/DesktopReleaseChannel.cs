/*
 * Checks a signed release manifest for the desktop builds, downloads the installer it names, and
 * hands the verified file to a platform-specific install step. CheckAsync fetches the control
 * response, ParseAndVerify checks the RSA signature and then the signed payload's fields, and
 * IsNewer decides whether the offer beats the installed version. DownloadVerifiedAsync streams the
 * installer to a .part file with a size cap and only moves it into place when its SHA-256 equals
 * the signed value. LaunchInstaller then either starts the file or writes a helper script that
 * swaps it in after this process exits. Every step reports failure through a result value or null
 * rather than throwing.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RenteMex.Crypto;
using RenteMex.Vault;

namespace RenteMex.Updates;

/// <summary>
/// Desktop (Windows + Linux) signed release channel. The release manifest is
/// pinned to an RSA key. The installer URL is NEVER trusted as a download
/// location — it is a claim that is followed only after the signature,
/// platform, cert/version, installer-URL host and installer SHA-256 all agree.
/// </summary>
public sealed class DesktopReleaseChannel
{
    /// <summary>
    /// Optional handler for every HttpClient this instance creates; when null a default client is
    /// built per request.
    /// </summary>
    private readonly HttpMessageHandler? _handler;
    /// <summary>
    /// Optional supplier of the RSA public key PEM; when absent or returning null, the key embedded
    /// as a manifest resource is used.
    /// </summary>
    private readonly Func<string>? _publicKeyPem;
    /// <summary>
    /// Stored lowercase so it can be compared byte for byte with the lowercased certificate hash
    /// from the signed payload.
    /// </summary>
    private readonly string _expectedCertSha256;

    /// <summary>
    /// All three parameters are optional, so the parameterless form uses the real network, the
    /// embedded key and the built-in certificate hash.
    /// </summary>
    public DesktopReleaseChannel(HttpMessageHandler? handler = null, Func<string>? publicKeyPem = null, string? expectedCertSha256 = null)
    {
        _handler = handler;
        _publicKeyPem = publicKeyPem;
        // A caller-supplied hash is only lowercased, not trimmed, so surrounding whitespace would
        // make every non-empty payload certificate fail to match.
        _expectedCertSha256 = (expectedCertSha256 ?? "196b7fbca3970b946e14db610539966cb9020b65941afdf5680a2b318c98f658").ToLowerInvariant();
    }

    /// <summary>
    /// Returns Offer only when the fetched text passes every check in ParseAndVerify and its
    /// version name sorts above currentVersionName; other outcomes map to Untrusted, Timeout,
    /// Offline, BadSignature, Withdrawn or Current.
    /// </summary>
    public async Task<DesktopUpdateCheck> CheckAsync(string platform, string currentVersionName, string? controlUrl = null, CancellationToken ct = default)
    {
        // Normalized here so the platform used for the default URL matches the lowercased platform
        // from the payload.
        platform = (platform ?? "").Trim().ToLowerInvariant();
        controlUrl ??= DesktopReleaseEndpoint.ControlUrlFor(platform);
        try
        {
            // Adversary model: the control-plane response comes from an entity
            // that may know nothing about signing. Validate the URL AND the
            // signature BEFORE deciding anything is an update.
            if (!IsTrustedControlUrl(controlUrl, out var controlHostReason))
            {
                Log($"control host rejected: {controlHostReason}");
                return new DesktopUpdateCheck { Result = DesktopUpdateCheckResult.Untrusted, Detail = controlHostReason };
            }

            // Linked to the caller's token, so either the caller or the control timeout can end
            // the fetch.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(DesktopReleaseEndpoint.ControlTimeout);
            string text;
            // GetTextAsync turns a non-success status into HttpRequestException (reported as
            // Offline below) and an oversized body into InvalidOperationException, which falls
            // through to the outer catch as Untrusted.
            try { text = await GetTextAsync(controlUrl, timeout.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // The filter means only the local timeout lands here; if the caller cancelled, the
                // exception reaches the outer catch and is returned as Untrusted.
                Log("control fetch timed out");
                return new DesktopUpdateCheck { Result = DesktopUpdateCheckResult.Timeout, Detail = "timeout" };
            }
            catch (HttpRequestException ex)
            {
                Log("control offline: " + ex.Message);
                return new DesktopUpdateCheck { Result = DesktopUpdateCheckResult.Offline, Detail = ex.Message };
            }

            // Detect Withdrawn even when the signature payload omits it: a signed
            // block plus an unsigned withdrawn sibling is still "no upgrade".
            var check = ParseAndVerify(text, platform);
            // Any non-Offer verdict from ParseAndVerify, including Withdrawn, is passed through
            // unchanged.
            if (check.Result != DesktopUpdateCheckResult.Offer || check.Offer == null) return check;
            // No current version code is passed, so IsNewer always compares by name here: remote
            // "1.10.0" against current "1.9.3" compares 10 with 9 and counts as newer.
            if (!IsNewer(check.Offer.VersionName, currentVersionName, check.Offer.VersionCode))
            {
                Log($"already current vs {check.Offer.VersionName}");
                return new DesktopUpdateCheck { Result = DesktopUpdateCheckResult.Current, Detail = check.Offer.VersionName };
            }
            return check;
        }
        catch (Exception ex)
        {
            // Fail closed — never throw into the caller as "update".
            Log("check aborted: " + ex.Message);
            return new DesktopUpdateCheck { Result = DesktopUpdateCheckResult.Untrusted, Detail = ex.Message };
        }
    }

    /// <summary>Pure-semantics core (tests target this): verify + shape-check the control response.</summary>
    public DesktopUpdateCheck ParseAndVerify(string? responseText, string expectedPlatform)
    {
        // Every failure returns a result instead of throwing; unexpected exceptions, such as a
        // non-numeric schema or a missing embedded key, become BadSignature carrying the exception
        // message.
        try
        {
            if (string.IsNullOrWhiteSpace(responseText)) return Fail(DesktopUpdateCheckResult.BadSignature, "empty");
            if (JsonNode.Parse(responseText) is not JsonObject r) return Fail(DesktopUpdateCheckResult.BadSignature, "not-json");

            // Read from the outer, unsigned object, and only consulted after the signed payload
            // passes its checks, so a withdrawn marker cannot turn an unsigned response into
            // anything but BadSignature.
            var deliveryState = r["deliveryState"]?.ToString() ?? "active";
            // Accepts either a wrapper with a "release" object or the signed fields at the top
            // level.
            var release = r["release"] as JsonObject ?? r;
            if (!string.Equals(release["algorithm"]?.ToString(), "SHA256withRSA", StringComparison.Ordinal))
                return Fail(DesktopUpdateCheckResult.BadSignature, "algorithm");
            var payloadText = release["payload"]?.ToString() ?? "";
            var signatureText = release["signature"]?.ToString() ?? "";
            if (payloadText.Length == 0 || signatureText.Length == 0) return Fail(DesktopUpdateCheckResult.BadSignature, "missing-fields");
            byte[] payloadBytes; byte[] signature;
            // The payload is base64url and the signature plain base64; a decode error in either is
            // reported as "b64".
            try { payloadBytes = SeltaniaCrypto.Base64UrlDecode(payloadText); signature = SeltaniaCrypto.Base64Decode(signatureText); }
            catch { return Fail(DesktopUpdateCheckResult.BadSignature, "b64"); }
            // The signature covers the raw decoded payload bytes, so nothing in the payload JSON
            // is read until this check passes.
            if (!VerifyRsaSha256(payloadBytes, signature, LoadPublicKeyPem())) return Fail(DesktopUpdateCheckResult.BadSignature, "rsa");

            if (JsonNode.Parse(Encoding.UTF8.GetString(payloadBytes)) is not JsonObject p) return Fail(DesktopUpdateCheckResult.BadSignature, "payload-json");
            // A missing schema gives null, which is not equal to 1 and fails.
            if (p["schema"]?.GetValue<int>() != 1) return Fail(DesktopUpdateCheckResult.BadSignature, "schema");
            var platform = (p["platform"]?.ToString() ?? "").Trim().ToLowerInvariant();
            if (!string.Equals(platform, expectedPlatform, StringComparison.OrdinalIgnoreCase))
                return Fail(DesktopUpdateCheckResult.Untrusted, "platform");
            if (!string.Equals(p["appId"]?.ToString() ?? "", "rentemex", StringComparison.Ordinal))
                return Fail(DesktopUpdateCheckResult.Untrusted, "appId");
            // "apkUrl" is read only when "installerUrl" is absent, and the result must still pass
            // the download host check.
            var installerUrl = p["installerUrl"]?.ToString() ?? p["apkUrl"]?.ToString() ?? "";
            if (!IsTrustedDownloadUrl(installerUrl, out var urlReason)) return Fail(DesktopUpdateCheckResult.Untrusted, urlReason);
            var cert = (p["signingCertificateSha256"]?.ToString() ?? "").Trim().ToLowerInvariant();
            // An empty certificate field skips this check; a present one must equal the expected
            // hash exactly, and unequal lengths also fail.
            if (cert.Length > 0 && !CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(cert), Encoding.ASCII.GetBytes(_expectedCertSha256)))
                return Fail(DesktopUpdateCheckResult.Untrusted, "cert");
            var sha256 = (p["sha256"]?.ToString() ?? "").Trim().ToLowerInvariant();
            // After lowercasing, the hash must be exactly 64 characters of 0-9 or a-f, so an
            // uppercase hex value is accepted.
            if (sha256.Length != 64 || sha256.Any(c => !(c is >= '0' and <= '9' or >= 'a' and <= 'f'))) return Fail(DesktopUpdateCheckResult.BadSignature, "sha256");

            // Withdrawn is returned only for a response whose payload already passed every check
            // above.
            if (!string.Equals(deliveryState, "active", StringComparison.OrdinalIgnoreCase))
                return Fail(DesktopUpdateCheckResult.Withdrawn, deliveryState);

            var versionName = p["versionName"]?.ToString() ?? "";
            if (string.IsNullOrWhiteSpace(versionName)) return Fail(DesktopUpdateCheckResult.BadSignature, "versionName");
            // VersionCode and InstallerBytes fall back to 0 when absent or unreadable, and
            // InstallerBytes uses "apkBytes" when "installerBytes" is missing.
            var offer = new DesktopReleaseOffer
            {
                Platform = platform,
                VersionName = versionName,
                VersionCode = ReadLong(p["versionCode"]),
                InstallerUrl = installerUrl,
                Sha256 = sha256,
                SigningCertificateSha256 = cert,
                ReleaseNotes = p["releaseNotes"]?.ToString() ?? "",
                Urgency = p["urgency"]?.ToString() ?? "optional",
                InstallerBytes = ReadLong(p["installerBytes"] ?? p["apkBytes"]),
                DeliveryState = deliveryState
            };
            return new DesktopUpdateCheck { Result = DesktopUpdateCheckResult.Offer, Offer = offer };
        }
        catch (Exception ex) { return Fail(DesktopUpdateCheckResult.BadSignature, ex.Message); }
    }

    /// <summary>Download to a .part file, hash, then move into place.</summary>
    public async Task<string?> DownloadVerifiedAsync(DesktopReleaseOffer offer, string destinationPath, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        // Returns the destination path on success and null on every failure, with the reason
        // written only to the trace log.
        try
        {
            // The host is checked again here because the offer object can reach this method
            // without passing through ParseAndVerify.
            if (!IsTrustedDownloadUrl(offer.InstallerUrl, out var reason))
            {
                Log("download host rejected: " + reason);
                return null;
            }

            // A destinationPath with no directory part yields null here, which throws and is
            // returned as null by the outer catch.
            Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
            var tmp = destinationPath + ".part";
            // A leftover .part from an earlier attempt is removed; a failed delete is ignored
            // because FileMode.Create below truncates the file anyway.
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }

            using var client = CreateClient();
            using var req = new HttpRequestMessage(HttpMethod.Get, offer.InstallerUrl);
            req.Headers.TryAddWithoutValidation("User-Agent", Endpoints.UserAgent);
            // ResponseHeadersRead lets the length check and the streamed copy start before the
            // body is buffered.
            using var res = await client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            if (!res.IsSuccessStatusCode)
            {
                Log($"download http {(int)res.StatusCode}");
                return null;
            }
            // The Content-Length header wins over the size in the offer; with neither, declared is
            // 0 and no progress is reported until the final 1.0.
            var declared = res.Content.Headers.ContentLength ?? offer.InstallerBytes;
            // The cap is 419430400 bytes (400 × 1024 × 1024); it is checked against the declared
            // size here and again against the bytes actually received below.
            if (declared > 419430400L)
            {
                Log("download too large");
                return null;
            }

            await using (var input = await res.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
            await using (var output = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16, true))
            {
                var buffer = new byte[1 << 16];
                long total = 0;
                while (true)
                {
                    var read = await input.ReadAsync(buffer.AsMemory(), ct).ConfigureAwait(false);
                    if (read == 0) break;
                    total += read;
                    // Enforced on the received count because the declared length can be missing or
                    // wrong.
                    if (total > 419430400L)
                    {
                        Log("download exceeded cap");
                        return null;
                    }
                    await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                    // Progress is a fraction clamped to 1.0: 32 MiB received of a declared 64 MiB
                    // reports 0.5.
                    if (declared > 0) progress?.Report(Math.Min(1.0, total / (double)declared));
                }
            }

            // Hashing runs after both streams are disposed, so the .part file is complete and
            // closed before it is read.
            if (!FileSha256Matches(tmp, offer.Sha256))
            {
                Log("sha256 mismatch — abort");
                try { File.Delete(tmp); } catch { }
                return null;
            }
            // An existing file at the destination is deleted first, because File.Move without
            // overwrite throws when the target exists.
            if (File.Exists(destinationPath)) File.Delete(destinationPath);
            File.Move(tmp, destinationPath);
            progress?.Report(1.0);
            return destinationPath;
        }
        catch (Exception ex)
        {
            Log("download aborted: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Returns false, not an exception, when the file cannot be read; the expected value is trimmed
    /// and lowercased so uppercase hex matches too.
    /// </summary>
    public static bool FileSha256Matches(string path, string expectedHex)
    {
        try
        {
            using var sha = SHA256.Create();
            using var stream = File.OpenRead(path);
            var actual = Convert.ToHexString(sha.ComputeHash(stream)).ToLowerInvariant();
            var expected = (expectedHex ?? "").Trim().ToLowerInvariant();
            // The length test comes first because FixedTimeEquals returns false for buffers of
            // different lengths.
            return actual.Length == expected.Length && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(actual), Encoding.ASCII.GetBytes(expected));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Detects a zip by its first two bytes being "PK"; a file shorter than two bytes or one that
    /// cannot be opened counts as not a zip.
    /// </summary>
    private static bool IsZipPayload(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            Span<byte> header = stackalloc byte[4];
            return stream.Read(header) >= 2 && header[0] == (byte)'P' && header[1] == (byte)'K';
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Version codes decide only when both are positive; otherwise the names are compared, so equal
    /// names are never newer.
    /// </summary>
    public static bool IsNewer(string remoteVersionName, string currentVersionName, long remoteVersionCode = 0, long currentVersionCode = 0)
    {
        if (currentVersionCode > 0 && remoteVersionCode > 0) return remoteVersionCode > currentVersionCode;
        return CompareVersionName(remoteVersionName, currentVersionName) > 0;
    }

    /// <summary>
    /// Returns negative, zero or positive like CompareTo; a missing numeric part counts as 0, so
    /// "1.2" equals "1.2.0".
    /// </summary>
    public static int CompareVersionName(string? left, string? right)
    {
        var leftParts = ParseVersionParts(left);
        var rightParts = ParseVersionParts(right);
        var count = Math.Max(leftParts.Length, rightParts.Length);
        for (var i = 0; i < count; i++)
        {
            var a = i < leftParts.Length ? leftParts[i] : 0;
            var b = i < rightParts.Length ? rightParts[i] : 0;
            // Parts are compared as integers, not text, so "1.10" sorts above "1.9".
            if (a != b) return a.CompareTo(b);
        }
        // With equal numbers a pre-release is older than its release: "1.2.0-beta" < "1.2.0".
        return (right ?? "").Contains('-').CompareTo((left ?? "").Contains('-'));
    }

    /// <summary>Installed version. The applied-version marker wins over the assembly.</summary>
    public static string CurrentVersionName()
    {
        try
        {
            // On Linux .NET resolves LocalApplicationData to $XDG_DATA_HOME or ~/.local/share, the
            // folder where the Linux swap script writes this marker.
            var marker = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "rentemex", "applied-version");
            // Build metadata after '+' is dropped, so a marker of "1.4.0+abc" yields "1.4.0"; an
            // empty marker falls through to the assembly version.
            if (File.Exists(marker)) { var v = File.ReadAllText(marker).Trim(); if (v.Length > 0) return v.Split('+', StringSplitOptions.TrimEntries)[0]; }
        }
        catch { }
        try
        {
            var attr = Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (!string.IsNullOrWhiteSpace(attr)) return attr.Split('+', StringSplitOptions.TrimEntries)[0];
        }
        catch { }
        // Used only when neither the marker nor the entry assembly's informational version gives a
        // non-empty value.
        return Endpoints.AppVersion;
    }

    /// <summary>
    /// The path is always in the temp folder; the extension is .deb or .AppImage on Linux from the
    /// URL ending, and .zip or .exe elsewhere.
    /// </summary>
    public static string SuggestedDownloadPath(DesktopReleaseOffer offer)
    {
        var ext = offer.Platform == "linux" ? GuessLinuxExtension(offer.InstallerUrl)
            : offer.InstallerUrl.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ? ".zip" : ".exe";
        // Only letters, digits, '-' and '.' survive, so "1.2 beta/x" becomes "1.2betax"; an empty
        // result falls back to "update".
        var safe = new string((offer.VersionName ?? "update").Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '.').ToArray());
        if (safe.Length == 0) safe = "update";
        return Path.Combine(Path.GetTempPath(), "RenteMex-" + safe + ext);
    }

    /// <summary>
    /// Windows: verified payload arrives as a .zip. We cannot overwrite a loaded
    /// app from inside it, so spawn a detached PowerShell script that waits for
    /// this process to exit, then extracts the archive over the app directory.
    /// Linux: AppImage swap.
    /// </summary>
    public static bool LaunchInstaller(string verifiedPath, DesktopReleaseOffer offer, out string detail)
    {
        // Returns true once something has been started, which does not mean the install finished;
        // detail names the path taken or the error message.
        detail = "";
        try
        {
            if (!File.Exists(verifiedPath)) { detail = "missing"; return false; }

            if (offer.Platform == "linux")
            {
                var appImage = Environment.GetEnvironmentVariable("APPIMAGE");
                var currentExe = Environment.ProcessPath;
                if (string.IsNullOrWhiteSpace(currentExe))
                {
                    try { currentExe = Process.GetCurrentProcess().MainModule?.FileName; }
                    catch { }
                }
                // $APPIMAGE is preferred when it names an existing file; otherwise the running
                // executable is the swap target.
                var swapTarget = !string.IsNullOrWhiteSpace(appImage) && File.Exists(appImage)
                    ? appImage
                    : currentExe;

                // The script path is used only for a downloaded .AppImage that is not itself the
                // swap target.
                if (!string.IsNullOrWhiteSpace(swapTarget)
                    && File.Exists(swapTarget)
                    && verifiedPath.EndsWith(".AppImage", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(swapTarget, verifiedPath, StringComparison.Ordinal))
                {
                    // Real AppImage ($APPIMAGE) OR a dev/build exe next to a downloaded AppImage.
                    TryChmod(verifiedPath);
                    // Each call gets a fresh temp subdirectory, so two scripts never share a path.
                    var script = Path.Combine(Directory.CreateTempSubdirectory("rentemex-").FullName, "rentemex-apply-update.sh");
                    // Arguments are $1 downloaded file, $2 swap target, $3 version name; with
                    // $APPIMAGE inherited the file replaces the target and is started, otherwise
                    // it is copied under ~/.local/share/rentemex along with the applied-version
                    // marker that CurrentVersionName reads.
                    var swap =
                        "#!/bin/sh\n" +
                        "sleep 1\n" +
                        "if [ -n \"$APPIMAGE\" ]; then\n" +
                        "  mv -f \"$1\" \"$2\" || exit 1\n" +
                        "  chmod +x \"$2\"\n" +
                        "  exec \"$2\"\n" +
                        "fi\n" +
                        "# Dev/source launch: keep the downloaded AppImage as the next start path\n" +
                        "# and write a marker so CurrentVersionName can treat us as updated.\n" +
                        "mkdir -p \"$HOME/.local/share/rentemex\"\n" +
                        "cp -f \"$1\" \"$HOME/.local/share/rentemex/rentemex.AppImage\" || exit 1\n" +
                        "chmod +x \"$HOME/.local/share/rentemex/rentemex.AppImage\"\n" +
                        "printf '%s\\n' \"$3\" > \"$HOME/.local/share/rentemex/applied-version\"\n" +
                        "exit 0\n";
                    File.WriteAllText(script, swap);
                    // Marked executable on Linux, though it is started through /bin/sh with the
                    // path as an argument.
                    TryChmod(script);
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "/bin/sh",
                        ArgumentList = { script, verifiedPath, swapTarget, offer.VersionName ?? "" },
                        UseShellExecute = false
                    });
                    detail = string.IsNullOrWhiteSpace(appImage) ? "dev-appimage-staged" : "appimage-swap";
                    return true;
                }

                // Any other Linux payload, such as a .deb or a case where no swap target exists,
                // is made executable and handed to the shell to open.
                TryChmod(verifiedPath);
                Process.Start(new ProcessStartInfo { FileName = verifiedPath, UseShellExecute = true });
                detail = "opened";
                return true;
            }

            var exe = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(exe))
            {
                try { exe = Process.GetCurrentProcess().MainModule?.FileName; }
                catch { }
            }
            // The zip path needs an existing executable outside C:\Windows\, a payload starting
            // with "PK", and a download folder different from the app folder.
            if (!string.IsNullOrWhiteSpace(exe) && File.Exists(exe)
                && !exe.EndsWith("\\WindowsSystem32\\", StringComparison.OrdinalIgnoreCase)
                && !exe.StartsWith("C:\\Windows\\", StringComparison.OrdinalIgnoreCase)
                && IsZipPayload(verifiedPath)
                && !string.Equals(Path.GetDirectoryName(verifiedPath), Path.GetDirectoryName(exe), StringComparison.OrdinalIgnoreCase))
            {
                var targetDir = Path.GetDirectoryName(exe);
                if (string.IsNullOrWhiteSpace(targetDir)) { detail = "no-app-dir"; return false; }
                var script = Path.Combine(Directory.CreateTempSubdirectory("rentemex-").FullName, "rentemex-apply-update.ps1");
                // Parameters bind in the order of the arguments below: zip, app folder,
                // executable, and this process's id.
                var ps =
                    "param($Zip, $AppDir, $ExePath, $WaitPid)\r\n" +
                    "$deadline = (Get-Date).AddMinutes(5)\r\n" +
                    "while ((Get-Process -Id $WaitPid -ErrorAction SilentlyContinue) -and (Get-Date) -lt $deadline) {\r\n" +
                    "  Start-Sleep -Milliseconds 500\r\n" +
                    "}\r\n" +
                    "Start-Sleep -Milliseconds 800\r\n" +
                    "try { Expand-Archive -Path $Zip -DestinationPath $AppDir -Force -ErrorAction Stop } catch { exit 1 }\r\n" +
                    "Start-Process -FilePath $ExePath\r\n" +
                    "exit 0\r\n";
                File.WriteAllText(script, ps, Encoding.UTF8);
                Process.Start(new ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    ArgumentList =
                    {
                        "-NoProfile", "-ExecutionPolicy", "Bypass", "-File", script,
                        verifiedPath, targetDir, exe, Environment.ProcessId.ToString()
                    },
                    UseShellExecute = false,
                    CreateNoWindow = true
                });
                detail = "apply-update-zip";
                return true;
            }

            // Anything that does not meet the zip conditions is started directly through the
            // shell.
            Process.Start(new ProcessStartInfo { FileName = verifiedPath, UseShellExecute = true });
            detail = "launched";
            return true;
        }
        catch (Exception ex)
        {
            detail = ex.Message;
            Log("launch aborted: " + ex.Message);
            return false;
        }
    }

    // ---- testable seams -----------------------------------------------

    public static bool IsTrustedControlUrl(string? url, out string reason) => IsTrustedUrl(url, allowElvito: true, out reason);
    public static bool IsTrustedDownloadUrl(string? url, out string reason) => IsTrustedUrl(url, allowElvito: false, out reason);

    /// <summary>
    /// Uses PKCS#1 v1.5 padding with SHA-256; a malformed PEM or any other exception returns false,
    /// which ParseAndVerify reports as "rsa".
    /// </summary>
    internal static bool VerifyRsaSha256(byte[] payload, byte[] signature, string pem)
    {
        try
        {
            using var rsa = RSA.Create();
            rsa.ImportFromPem(pem);
            return rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Takes the first manifest resource whose name ends with "release-public-key.pem" and throws
    /// if none is found or it cannot be read.
    /// </summary>
    internal static string LoadPinnedPublicKeyPem()
    {
        var assembly = typeof(DesktopReleaseChannel).Assembly;
        var resource = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("release-public-key.pem", StringComparison.OrdinalIgnoreCase));
        if (resource == null) throw new InvalidOperationException("Pinned release public key is missing.");
        using var stream = assembly.GetManifestResourceStream(resource) ?? throw new InvalidOperationException("Pinned release public key could not be read.");
        using var reader = new StreamReader(stream, Encoding.ASCII);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// A supplier returning null falls back to the embedded key, just like having no supplier.
    /// </summary>
    private string LoadPublicKeyPem() => _publicKeyPem?.Invoke() ?? LoadPinnedPublicKeyPem();

    private HttpClient CreateClient()
    {
        // An injected handler is not disposed with the client, so it stays usable for later calls.
        var client = _handler == null ? new HttpClient() : new HttpClient(_handler, disposeHandler: false);
        // Timeouts come only from cancellation tokens: CheckAsync sets one, while downloads rely
        // on the caller's token alone.
        client.Timeout = Timeout.InfiniteTimeSpan;
        return client;
    }

    private async Task<string> GetTextAsync(string url, CancellationToken ct)
    {
        using var client = CreateClient();
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.TryAddWithoutValidation("Accept", "application/json");
        req.Headers.TryAddWithoutValidation("Cache-Control", "no-cache");
        req.Headers.TryAddWithoutValidation("User-Agent", Endpoints.UserAgent);
        using var res = await client.SendAsync(req, ct).ConfigureAwait(false);
        if (!res.IsSuccessStatusCode) throw new HttpRequestException("Release service unavailable");
        var text = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        // 262144 characters (256 × 1024) is the limit, checked after the whole body has been read.
        if (text.Length > 262144) throw new InvalidOperationException("Release response was too large");
        return text;
    }

    private static bool IsTrustedUrl(string? url, bool allowElvito, out string reason)
    {
        reason = "";
        // Relative or unparseable URLs fail first with "bad-url", so later checks always have a
        // host to read.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) { reason = "bad-url"; return false; }
        if (!string.Equals(u.Scheme, "https", StringComparison.OrdinalIgnoreCase)) { reason = "not-https"; return false; }
        var host = (u.Host ?? "").ToLowerInvariant();
        // Host matching is exact or by a leading-dot suffix, so a name like "evilseltania.example"
        // does not pass.
        var ok = host == "seltania.example"
            || host.EndsWith(".seltania.example", StringComparison.Ordinal)
            || (allowElvito && (host == "node1.elvito.example" || host == "node2.elvito.example"));
        if (!ok) { reason = "host"; return false; }
        return true;
    }

    private static int[] ParseVersionParts(string? value)
    {
        // Null or blank versions parse as [0], and so compare equal to "0" or "0.0".
        if (string.IsNullOrWhiteSpace(value)) return [0];
        // Everything from the first '-' on is dropped here; CompareVersionName orders a
        // pre-release before its release.
        return value.Split('-', 2)[0]
            .Split('.')
            .Select(x => int.TryParse(x, out var n) ? n : 0)
            .ToArray();
    }

    /// <summary>
    /// Accepts a JSON number or a string of digits and returns 0 for null, other shapes or
    /// overflow.
    /// </summary>
    private static long ReadLong(JsonNode? n)
    {
        try
        {
            if (n is JsonValue v)
            {
                if (v.TryGetValue<long>(out var l)) return l;
                if (v.TryGetValue<int>(out var i)) return i;
                if (long.TryParse(v.ToString(), out var p)) return p;
            }
        }
        catch { }
        return 0;
    }

    private static string GuessLinuxExtension(string url)
        => url.EndsWith(".deb", StringComparison.OrdinalIgnoreCase) ? ".deb" : ".AppImage";

    /// <summary>
    /// Does nothing off Linux, waits at most two seconds for chmod, and ignores every failure.
    /// </summary>
    private static void TryChmod(string path)
    {
        try
        {
            if (!OperatingSystem.IsLinux()) return;
            var psi = new ProcessStartInfo { FileName = "/bin/chmod" };
            psi.ArgumentList.Add("+x");
            psi.ArgumentList.Add(path);
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            Process.Start(psi)?.WaitForExit(2000);
        }
        catch { }
    }

    /// <summary>
    /// Every rejection from ParseAndVerify goes through here, so each one is logged with its result
    /// and detail.
    /// </summary>
    private static DesktopUpdateCheck Fail(DesktopUpdateCheckResult result, string detail)
    {
        Log($"verify {result}: {detail}");
        return new DesktopUpdateCheck { Result = result, Detail = detail };
    }

    /// <summary>
    /// Written through Trace, so whether messages appear depends on the trace listeners that are
    /// set up.
    /// </summary>
    private static void Log(string message) => Trace.WriteLine("[SELTANIA update] " + message);
}
