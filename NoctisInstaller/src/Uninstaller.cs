/*
 * A Windows Forms dialog that removes the application from this computer. Main runs the form, and
 * the Uninstall button queues one thread-pool job that runs a fixed sequence: kill running
 * processes, delete shortcuts, delete registry entries, optionally delete the per-user data
 * folders, empty the install directory, and hand removal of the uninstaller itself to a hidden cmd
 * process. Status text reaches the UI thread through Invoke. The progress bar's visibility doubles
 * as the busy flag that FormClosing checks. The install directory is the state the steps share,
 * taken from the running program's base directory.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace NoctisInstaller {
    internal static class UninstallerProgram {
        [STAThread]
        private static void Main() {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Any exception escaping Application.Run is reported in a message box rather than
            // ending the process with an unhandled error.
            try {
                Application.Run(new UninstallerForm());
            } catch (Exception ex) {
                MessageBox.Show($"Error during uninstallation: {ex.Message}", "Noctis Uninstaller",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }

    public class UninstallerForm : Form {
        private Label lblTitle = null!;
        private Label lblSub = null!;
        private Label lblMessage = null!;
        private CheckBox chkRemoveData = null!;
        private Button btnUninstall = null!;
        private Button btnCancel = null!;
        private ProgressBar progressBar = null!;
        private Label lblStatus = null!;
        private PictureBox picIcon = null!;

        /// <summary>
        /// Used in the confirmation text, as the folder that gets emptied, and inside the quoted
        /// rmdir command.
        /// </summary>
        private readonly string installDir;

        public UninstallerForm() {
            // Trailing separators are trimmed, so a base directory of C:\Apps\Noctis\ becomes
            // C:\Apps\Noctis.
            installDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
            InitializeComponent();
        }

        private void InitializeComponent() {
            this.Text = "Uninstall Noctis";
            this.Size = new Size(530, 365);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;

            // Dark theme colors
            this.BackColor = Color.FromArgb(11, 9, 19);
            this.ForeColor = Color.FromArgb(236, 233, 245);
            this.Font = new Font("Segoe UI", 9.5f, FontStyle.Regular);

            // Set Icon
            try {
                string icoPath = Path.Combine(installDir, "app.ico");
                if (File.Exists(icoPath)) {
                    this.Icon = new Icon(icoPath);
                } else {
                    this.Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
                }
            } catch { }

            // Top header panel
            Panel pnlHeader = new Panel {
                Dock = DockStyle.Top,
                Height = 85,
                BackColor = Color.FromArgb(21, 16, 34)
            };

            picIcon = new PictureBox {
                Location = new Point(20, 18),
                Size = new Size(48, 48),
                SizeMode = PictureBoxSizeMode.Zoom
            };
            if (Icon != null) {
                try { picIcon.Image = Icon.ToBitmap(); } catch { }
            }

            lblTitle = new Label {
                Text = "Uninstall Noctis",
                Font = new Font("Segoe UI", 14f, FontStyle.Bold),
                ForeColor = Color.White,
                Location = new Point(80, 17),
                AutoSize = true
            };

            lblSub = new Label {
                Text = "Remove Noctis from this computer while keeping your saved profiles safe",
                Font = new Font("Segoe UI", 9f, FontStyle.Regular),
                ForeColor = Color.FromArgb(164, 151, 183),
                Location = new Point(80, 47),
                AutoSize = true
            };

            pnlHeader.Controls.Add(picIcon);
            pnlHeader.Controls.Add(lblTitle);
            pnlHeader.Controls.Add(lblSub);

            // Main content panel
            Panel pnlContent = new Panel {
                Location = new Point(20, 95),
                Size = new Size(475, 175)
            };

            lblMessage = new Label {
                Text = $"Are you sure you want to uninstall Noctis from your computer?\n\nInstalled location: {installDir}",
                Location = new Point(5, 10),
                Size = new Size(465, 65),
                ForeColor = Color.FromArgb(228, 228, 231)
            };

            chkRemoveData = new CheckBox {
                Text = "Also delete all saved Profiles, Macros, Key Binds, and Account Vault (%AppData%)",
                Location = new Point(8, 80),
                Size = new Size(465, 30),
                ForeColor = Color.FromArgb(255, 138, 150),
                Checked = false
            };

            lblStatus = new Label {
                Text = "Ready to uninstall.",
                Location = new Point(8, 115),
                Size = new Size(460, 22),
                ForeColor = Color.FromArgb(164, 151, 183)
            };

            progressBar = new ProgressBar {
                Location = new Point(8, 140),
                Size = new Size(460, 18),
                Visible = false,
                Style = ProgressBarStyle.Marquee
            };

            pnlContent.Controls.Add(lblMessage);
            pnlContent.Controls.Add(chkRemoveData);
            pnlContent.Controls.Add(lblStatus);
            pnlContent.Controls.Add(progressBar);

            // Bottom button panel
            Panel pnlBottom = new Panel {
                Dock = DockStyle.Bottom,
                Height = 62,
                BackColor = Color.FromArgb(21, 16, 34)
            };

            btnUninstall = new Button {
                Text = "Uninstall",
                Size = new Size(125, 36),
                Location = new Point(240, 13),
                BackColor = Color.FromArgb(220, 53, 69),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            btnUninstall.FlatAppearance.BorderSize = 0;
            btnUninstall.Click += (s, e) => StartUninstall();

            btnCancel = new Button {
                Text = "Cancel",
                Size = new Size(105, 36),
                Location = new Point(375, 13),
                BackColor = Color.FromArgb(32, 23, 51),
                ForeColor = Color.FromArgb(228, 228, 231),
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand
            };
            btnCancel.FlatAppearance.BorderSize = 0;
            btnCancel.Click += (s, e) => this.Close();
            // The title-bar close button stays live while Cancel is disabled, so closing is refused
            // while the progress bar shows that the worker is still running.
            this.FormClosing += (s, e) => e.Cancel = progressBar.Visible;

            pnlBottom.Controls.Add(btnUninstall);
            pnlBottom.Controls.Add(btnCancel);

            // Add panels
            this.Controls.Add(pnlContent);
            this.Controls.Add(pnlBottom);
            this.Controls.Add(pnlHeader);
        }

        /// <summary>
        /// Every input is disabled before the worker starts, so the sequence cannot be started
        /// twice. Showing the progress bar also makes the FormClosing handler refuse to close.
        /// </summary>
        private void StartUninstall() {
            btnUninstall.Enabled = false;
            btnCancel.Enabled = false;
            chkRemoveData.Enabled = false;
            progressBar.Visible = true;

            lblStatus.Text = "Closing running Noctis instances...";

            // The work runs off the UI thread, so the message loop stays free to process the
            // Invoke calls and animate the marquee bar.
            ThreadPool.QueueUserWorkItem(state => {
                try {
                    // 1. Kill App instances
                    KillRunningInstances();

                    // 2. Remove shortcuts
                    UpdateStatus("Removing Desktop and Start Menu shortcuts...");
                    RemoveShortcuts();

                    // 3. Remove Windows registry
                    UpdateStatus("Cleaning Windows registry entries...");
                    RemoveRegistryEntries();

                    // 4. Optional AppData cleanup
                    if (chkRemoveData.Checked) {
                        UpdateStatus("Removing saved user profiles and configuration...");
                        RemoveAppData();
                    }

                    // 5. Clean files & schedule root dir delete
                    UpdateStatus("Removing application files...");
                    CleanupFilesAndScheduleDirDeletion();

                    // The progress bar is hidden before Close. While it is visible, the
                    // FormClosing handler cancels the close and the dialog would stay open.
                    this.Invoke(new Action(() => {
                        progressBar.Visible = false;
                        lblStatus.Text = "Uninstallation complete!";
                        MessageBox.Show("Noctis has been uninstalled from your computer.", "Uninstallation Complete",
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
                        this.Close();
                    }));
                } catch (Exception ex) {
                    // On failure, only Cancel is re-enabled. Uninstall stays disabled, so the user
                    // can leave but cannot retry from this dialog.
                    this.Invoke(new Action(() => {
                        progressBar.Visible = false;
                        lblStatus.Text = $"Error: {ex.Message}";
                        MessageBox.Show($"An error occurred during uninstallation:\n{ex.Message}", "Noctis Uninstaller",
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                        btnCancel.Enabled = true;
                    }));
                }
            });
        }

        /// <summary>
        /// Invoke blocks the worker until the label is updated. It is skipped when no window handle
        /// exists, because Invoke needs one. With data removal on, the 180 ms sleep runs four
        /// times, adding about 0.7 s to the sequence.
        /// </summary>
        private void UpdateStatus(string message) {
            if (this.IsHandleCreated) {
                this.Invoke(new Action(() => lblStatus.Text = message));
            }
            Thread.Sleep(180); // Give users a chance to see progress sequence
        }

        /// <summary>
        /// Each process is killed in its own try, so one that has already exited or refuses access
        /// does not stop the rest. Each gets up to 2000 ms to exit before the next one is handled.
        /// </summary>
        private void KillRunningInstances() {
            try {
                string[] processNames = new[] { "Noctis", "Mooner" };
                foreach (var name in processNames) {
                    var processes = Process.GetProcessesByName(name);
                    foreach (var p in processes) {
                        try {
                            p.Kill();
                            p.WaitForExit(2000);
                        } catch { }
                    }
                }
            } catch { }
        }

        /// <summary>
        /// For each of the two link names, five folders are checked: user desktop, public desktop,
        /// user Start Menu, common Start Menu and Startup. That makes ten paths, each deleted on
        /// its own, with failures ignored.
        /// </summary>
        private void RemoveShortcuts() {
            try {
                string[] links = new[] { "Noctis.lnk", "Mooner.lnk" };
                foreach (var link in links) {
                    // Desktop
                    string desktopPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), link);
                    if (File.Exists(desktopPath)) {
                        try { File.Delete(desktopPath); } catch { }
                    }

                    // Public Desktop
                    string publicDesktopPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), link);
                    if (File.Exists(publicDesktopPath)) {
                        try { File.Delete(publicDesktopPath); } catch { }
                    }

                    // Start Menu
                    string startMenuPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), link);
                    if (File.Exists(startMenuPath)) {
                        try { File.Delete(startMenuPath); } catch { }
                    }

                    // Common Start Menu
                    string commonStartMenuPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), link);
                    if (File.Exists(commonStartMenuPath)) {
                        try { File.Delete(commonStartMenuPath); } catch { }
                    }

                    // Startup folder
                    string startupPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), link);
                    if (File.Exists(startupPath)) {
                        try { File.Delete(startupPath); } catch { }
                    }
                }
            } catch { }
        }

        private void RemoveRegistryEntries() {
            string[] keys = new[] { "Noctis", "Mooner" };
            foreach (var key in keys) {
                // 1. Uninstall entry
                try {
                    // Passing false means a missing subkey is not an error. The whole Uninstall
                    // entry tree for the name is removed.
                    using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall", true)) {
                        rk?.DeleteSubKeyTree(key, false);
                    }
                } catch { }

                // The machine-wide key needs write access that a non-elevated process may lack.
                // Its own try keeps that failure from skipping the Run value below.
                try {
                    using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall", true)) {
                        rk?.DeleteSubKeyTree(key, false);
                    }
                } catch { }

                // 2. Autostart Run entry
                try {
                    using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true)) {
                        // This removes only the named autostart value and leaves the rest of the
                        // Run key intact.
                        rk?.DeleteValue(key, false);
                    }
                } catch { }
            }
        }

        /// <summary>
        /// Each folder is deleted in its own try, so a failure deleting the first does not skip the
        /// second.
        /// </summary>
        private void RemoveAppData() {
            string[] folders = new[] { "Mooner", "Noctis" };
            foreach (var folder in folders) {
                try {
                    string appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), folder);
                    if (Directory.Exists(appDataPath)) {
                        Directory.Delete(appDataPath, true);
                    }
                } catch { }
            }
        }

        private void CleanupFilesAndScheduleDirDeletion() {
            try {
                // The running uninstaller cannot delete its own file, so it is matched by file
                // name, ignoring case, and skipped here.
                string currentExePath = Assembly.GetExecutingAssembly().Location;
                string currentExeName = Path.GetFileName(currentExePath);

                // Delete everything except the running uninstaller EXE
                if (Directory.Exists(installDir)) {
                    string[] files = Directory.GetFiles(installDir);
                    foreach (var file in files) {
                        if (!Path.GetFileName(file).Equals(currentExeName, StringComparison.OrdinalIgnoreCase)) {
                            try { File.Delete(file); } catch { }
                        }
                    }

                    string[] subdirs = Directory.GetDirectories(installDir);
                    foreach (var subdir in subdirs) {
                        // Subdirectories are deleted recursively. A locked one is left behind
                        // without stopping the others.
                        try { Directory.Delete(subdir, true); } catch { }
                    }
                }

                // Setup deferred background cleanup script to remove the uninstaller exe and the directory itself
                string batCommand = $"/c timeout /t 2 /nobreak >nul & del /f /q \"{currentExePath}\" & rmdir /s /q \"{installDir}\"";
                ProcessStartInfo psi = new ProcessStartInfo("cmd.exe", batCommand) {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                // The process is started and not waited on, so the worker returns at once and the
                // form can close within the two-second wait.
                Process.Start(psi);
            } catch { }
        }
    }
}
