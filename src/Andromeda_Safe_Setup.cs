/*
 * Prepares and starts the Andromeda installer: if Andromeda is running it asks the user whether to
 * stop it, then shows a small progress window. A worker thread takes the ZIP next to the
 * executable, or downloads it if there is none, extracts it into a new temp folder, runs the
 * extracted installer and deletes the folder. The UI thread only runs the splash form's message
 * loop, and the worker reaches the form's controls through Invoke. The static UI fields are
 * assigned in Main before the worker starts, so ProcessInstallation depends on Main running first.
 */
using System;
using System.Net;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Windows.Forms;
using System.Diagnostics;
using System.Reflection;

namespace AndromedaSFX
{
    class Program
    {
        /// <summary>
        /// Used only as the file name looked for beside the executable; a download is always saved
        /// as setup.zip in the temp folder.
        /// </summary>
        private static string zipName = "Andromeda_Files_v0.6.0.zip";
        /// <summary>
        /// A set ANDROMEDA_DOWNLOAD_URL environment variable takes precedence; the built-in address
        /// is used only when the variable is unset.
        /// </summary>
        private static string downloadUrl = Environment.GetEnvironmentVariable("ANDROMEDA_DOWNLOAD_URL") ?? "https://downloads.example/Andromeda_Files_v0.6.0.zip";
        
        /// <summary>
        /// Created in Main on the UI thread and read by the worker thread.
        /// </summary>
        private static Form splash;
        private static ProgressBar progressBar;
        private static Label lblStatus;

        [STAThread]
        static void Main(string[] args)
        {
            // Prüfe, ob Andromeda.exe bereits geöffnet ist
            Process[] runningGames = Process.GetProcessesByName("Andromeda");
            
            // GetProcessesByName matches the process name without the .exe extension, so several
            // instances may be returned.
            if (runningGames.Length > 0)
            {
                DialogResult result = MessageBox.Show(
                    "Andromeda ist derzeit geöffnet. Möchtest du das Spiel schließen, um das Update zu installieren?",
                    "Spiel geöffnet",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning);

                if (result == DialogResult.Yes)
                {
                    // Prozesse silent beenden
                    foreach (var proc in runningGames)
                    {
                        try
                        {
                            proc.Kill();
                            // Kill errors and the wait are covered by the empty catch, and each
                            // wait is capped at five seconds, so setup continues even if a process
                            // cannot be stopped.
                            proc.WaitForExit(5000);
                        }
                        catch { }
                    }
                }
                else
                {
                    // Abbrechen
                    return;
                }
            }

            splash = new Form();
            splash.Text = "Andromeda Setup - Vorbereitung";
            splash.Width = 400;
            splash.Height = 150;
            splash.FormBorderStyle = FormBorderStyle.FixedDialog;
            splash.StartPosition = FormStartPosition.CenterScreen;
            splash.MaximizeBox = false;
            splash.MinimizeBox = false;
            
            lblStatus = new Label();
            lblStatus.Text = "Prüfe Installationsdateien...";
            lblStatus.Dock = DockStyle.Top;
            lblStatus.Height = 40;
            lblStatus.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;

            progressBar = new ProgressBar();
            progressBar.Dock = DockStyle.Bottom;
            progressBar.Height = 30;

            splash.Controls.Add(lblStatus);
            splash.Controls.Add(progressBar);

            // The worker starts on Shown so the form's window handle exists before the worker
            // first calls Invoke.
            splash.Shown += (sender, e) => {
                new Thread(ProcessInstallation).Start();
            };

            // Blocks until the splash closes, which the worker's finally block triggers.
            Application.Run(splash);
        }

        private static void ProcessInstallation()
        {
            try
            {
                string currentDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string localZipPath = Path.Combine(currentDir, zipName);
                // The GUID in "N" format is 32 hex digits without hyphens, giving each run its own
                // folder.
                string tempDir = Path.Combine(Path.GetTempPath(), "AndromedaSetup_" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(tempDir);
                string tempZipPath = Path.Combine(tempDir, "setup.zip");

                // Prüfen, ob die ZIP-Datei lokal bereits vorhanden ist
                if (File.Exists(localZipPath))
                {
                    UpdateStatus("Lokale Installationsdaten gefunden. Bereite vor...", 20);
                    // The archive is copied into the temp folder, so the later delete removes only
                    // the copy and leaves the local ZIP in place.
                    File.Copy(localZipPath, tempZipPath, true);
                    
                    UpdateStatus("Entpacke lokale Installationsdaten...", 50);
                    ZipFile.ExtractToDirectory(tempZipPath, tempDir);
                }
                else
                {
                    // Datei vom Server herunterladen
                    UpdateStatus("Verbinde mit Server...", 5);
                    
                    using (WebClient client = new WebClient())
                    {
                        // Fortschritt verfolgen
                        AutoResetEvent downloadSignal = new AutoResetEvent(false);
                        Exception downloadException = null;

                        client.DownloadProgressChanged += (s, ev) =>
                        {
                            int percent = ev.ProgressPercentage;
                            // For example, 52,428,800 bytes received gives 50.0 MB after the two
                            // divisions by 1024.
                            double mbReceived = ev.BytesReceived / 1024.0 / 1024.0;
                            double mbTotal = ev.TotalBytesToReceive / 1024.0 / 1024.0;
                            try
                            {
                                UpdateStatus($"Lade Installationsdaten herunter...\n{percent}% ({mbReceived:0.0} MB / {mbTotal:0.0} MB)", percent);
                            }
                            catch (Exception ex)
                            {
                                // Splash wurde geschlossen: Fehler an den wartenden Thread weitergeben
                                downloadException = ex;
                                downloadSignal.Set();
                            }
                        };

                        // Fires on success, error or cancellation, and the signal is set in every
                        // case so WaitOne returns.
                        client.DownloadFileCompleted += (s, ev) =>
                        {
                            if (ev.Error != null)
                            {
                                downloadException = ev.Error;
                            }
                            downloadSignal.Set();
                        };

                        client.DownloadFileAsync(new Uri(downloadUrl), tempZipPath);
                        downloadSignal.WaitOne(); // Warten bis Download fertig

                        if (downloadException != null)
                        {
                            // Rethrown so the outer catch shows it in the same error dialog as
                            // local failures.
                            throw downloadException;
                        }
                    }

                    UpdateStatus("Installationsdaten werden entpackt...", 95);
                    ZipFile.ExtractToDirectory(tempZipPath, tempDir);
                }

                // Aufräumen
                File.Delete(tempZipPath);

                // Extrahierten Installer finden
                string installerPath = Path.Combine(tempDir, "Andromeda_Installer_Parts.exe");
                // The installer must sit at the archive's root, because only that one path is
                // checked.
                if (!File.Exists(installerPath))
                {
                    throw new FileNotFoundException("Der Installationsassistent konnte nicht gefunden werden.");
                }

                // Installer starten (Splash schließen)
                splash.Invoke(new Action(() => {
                    splash.Hide();
                }));

                ProcessStartInfo startInfo = new ProcessStartInfo(installerPath);
                startInfo.UseShellExecute = true;
                // Waiting for the installer keeps the temp folder in place until it exits; only
                // then is the folder deleted.
                Process.Start(startInfo).WaitForExit();

                // Temp-Ordner bereinigen
                try { Directory.Delete(tempDir, true); } catch { }
            }
            catch (Exception ex)
            {
                // Shown from the worker thread without an owner window, while the splash may still
                // be visible.
                MessageBox.Show("Fehler bei der Vorbereitung der Installation: " + ex.Message, "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Splash kann bereits vom Benutzer geschlossen sein
                if (!splash.IsDisposed)
                {
                    splash.Invoke(new Action(() => {
                        splash.Close();
                    }));
                }
            }
        }

        /// <summary>
        /// Invoke blocks until the UI thread applies both values. With the ProgressBar default
        /// range of 0 to 100, a progress value outside that range throws, and the exception reaches
        /// the caller.
        /// </summary>
        private static void UpdateStatus(string text, int progress)
        {
            splash.Invoke(new Action(() => {
                lblStatus.Text = text;
                progressBar.Value = progress;
            }));
        }
    }
}
