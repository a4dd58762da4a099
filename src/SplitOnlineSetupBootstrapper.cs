/*
 * Downloads five numbered parts from a configured base URL into a new temporary folder and appends
 * them in order to one Setup.exe. It then hashes the assembled file, compares the hash with a
 * configured SHA-256 value and launches the file through the shell. Any exception on the way,
 * including a hash mismatch, reaches a single catch that shows the message, tries to open the
 * website and returns 1 instead of 0.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Windows.Forms;

/// <summary>
/// Split-download bootstrapper.
///
/// This bootstrapper downloads five ordered Setup.exe.part## files as normal
/// HTTP GET requests, reconstructs a local Setup.exe, verifies SHA-256, and
/// then starts Setup.exe.
/// </summary>
internal static class SplitOnlineSetupBootstrapper
{
    // Settings, so that a build can be pointed at another server without a rebuild.
    private static readonly string BaseUrl = ConfigurationManager.AppSettings["BaseUrl"];
    private const string WebsiteUrl = "https://vendor-site.example/#products";
    private const string ProductName = "Sample Downloader";
    /// <summary>
    /// Compared case-insensitively with Sha256 output, which is 64 hex digits without dashes, so a
    /// configured value containing separators never matches.
    /// </summary>
    private static readonly string SetupSha256 = ConfigurationManager.AppSettings["SetupSha256"];
    /// <summary>
    /// Parts are named part00 through part04.
    /// </summary>
    private const int PartCount = 5;

    [STAThread]
    private static int Main()
    {
        Application.EnableVisualStyles();
        // Replaces the process-wide protocol setting before any request is made.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

        try
        {
            // The "N" format gives 32 hex digits without hyphens, so each run gets its own folder.
            string tempRoot = Path.Combine(
                Path.GetTempPath(),
                "LanbeBexSetup_" + Guid.NewGuid().ToString("N")
            );
            Directory.CreateDirectory(tempRoot);

            string setupPath = Path.Combine(tempRoot, "Setup.exe");

            using (FileStream output = File.Create(setupPath))
            using (WebClient downloader = new WebClient())
            {
                downloader.Headers[HttpRequestHeader.UserAgent] =
                    "LanbeBex-Split-Online-Setup/1.0";

                for (int index = 0; index < PartCount; ++index)
                {
                    // For example, index 3 gives "Setup.exe.part03". Each part file stays beside
                    // Setup.exe.
                    string fileName = "Setup.exe.part" + index.ToString("00");
                    string partPath = Path.Combine(tempRoot, fileName);
                    downloader.DownloadFile(BaseUrl + "/" + fileName, partPath);

                    using (FileStream input = File.OpenRead(partPath))
                    {
                        input.CopyTo(output);
                    }
                }
            }

            string actualSha256 = Sha256(setupPath);
            if (!string.Equals(actualSha256, SetupSha256, StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // Deletion errors are swallowed so that the verification error below is still
                    // the one reported.
                    Directory.Delete(tempRoot, true);
                }
                catch
                {
                }

                throw new InvalidDataException(
                    "Setup SHA256 verification failed. Please download again from the official website."
                );
            }

            ProcessStartInfo installer = new ProcessStartInfo();
            installer.FileName = setupPath;
            installer.UseShellExecute = true;

            // A null result means no new process was started, which is treated as failure; the
            // bootstrapper does not wait for the installer.
            Process process = Process.Start(installer);
            if (process == null)
            {
                throw new InvalidOperationException("Unable to start Setup.exe.");
            }

            MessageBox.Show(
                "Sample Downloader v6.8.1 has been verified and the installer is now running.",
                ProductName,
                MessageBoxButtons.OK,
                MessageBoxIcon.Information
            );

            return 0;
        }
        catch (Exception exception)
        {
            MessageBox.Show(
                exception.Message + "\r\nThe official website will be opened.",
                ProductName,
                MessageBoxButtons.OK,
                MessageBoxIcon.Error
            );

            try
            {
                // Errors from opening the site are ignored so that exit code 1 is still returned.
                Process.Start(WebsiteUrl);
            }
            catch
            {
            }

            return 1;
        }
    }

    private static string Sha256(string file)
    {
        using (FileStream stream = File.OpenRead(file))
        using (SHA256 algorithm = SHA256.Create())
        {
            // BitConverter yields "AB-12-…"; removing the dashes leaves uppercase hex.
            return BitConverter.ToString(algorithm.ComputeHash(stream)).Replace("-", "");
        }
    }
}
