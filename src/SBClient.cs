/*
 * Runs a tray-resident client that makes sure the music player is up, launches a local analysis
 * web server as a hidden child process, and talks to that server through asynchronous web-service
 * calls. The constructor's order matters: it sets up logging first, then the player, then
 * stale-server cleanup and a fresh server launch, and only then the UI and the background
 * controller thread. Each tray-menu popup starts a progress poll. Its completion callback updates
 * the tray icon and menu text, restarts the server if it has exited, and triggers the first update
 * check. The form also serves as the preferences window: every control writes straight into the
 * user prefs, which are saved on Create Playlist or on close.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Net;
using System.Diagnostics;
using System.Threading;

namespace SoundBiteClient
{
    /// <summary>
    /// Tray application form that is kept hidden and minimized except while Preferences is open; it
    /// owns the server child process, a background controller thread, and the web-service proxies
    /// shared by UI handlers and async completion callbacks.
    /// </summary>
    public class SBClient : Form
    {
        private System.Windows.Forms.NotifyIcon notifyIcon1;
        private System.Windows.Forms.ContextMenu contextMenu1;
        private System.Windows.Forms.MenuItem createPlaylistMenuItem;
        private System.Windows.Forms.MenuItem createPlaylistSeparator;
        private System.Windows.Forms.MenuItem quitMenuItem;
        private System.Windows.Forms.MenuItem progressMenuItem;
        private System.ComponentModel.IContainer components;
        private SBSearch searcher;
        /// <summary>
        /// The cmd shell started by startServer that hosts the server and its output redirection;
        /// it is replaced on each restart and set to null by stopServer.
        /// </summary>
        private Process serverProc;
        private SBProcessController controller;
        private MenuItem progressSeparator;
        private Thread controllerThread;
        /// <summary>
        /// Proxy to the local server; its Begin/End pairs complete on thread-pool threads, not on
        /// the UI thread.
        /// </summary>
        private SBServer.soundbite sbserver;
        private com.cylanex.quaretec.ReportReceiverService reportReceiver;
        private MenuItem preferencesMenuItem;
        private Label label2;
        private Button createPlaylistButton;
        private TextBox playlistNameTextBox;
        private Label playlistLabel;
        private MenuItem preferencesSeparator;
        private GroupBox groupBox1;
        private Label label3;
        private Label label4;
        private CheckBox excludeArtistCheckBox;
        private CheckBox excludeAlbumCheckBox;
        private ComboBox libraryComboBox;
        private Button reloadButton;
        private Label label5;
        private TextBox emailAddressTextBox;
        private Label label6;
        private Label label7;
        private Label label8;
        private TextBox textBox1;
        private NumericUpDown nTracksSelector;
        /// <summary>
        /// Sent with every update check so the update service can compare it against the current
        /// release.
        /// </summary>
        private readonly String VERSION = "win-beta-0.1";
        /// <summary>
        /// Both callbacks are created once in the constructor and reused for every asynchronous
        /// call.
        /// </summary>
        private AsyncCallback progressCallback;
        private AsyncCallback checkForUpdatesCallback;
        /// <summary>
        /// The console writers as they were before setupLog redirected them; Dispose puts stdout
        /// back before closing the log file.
        /// </summary>
        public TextWriter stdout;
        public TextWriter stderr;
        public TextWriter logStreamWriter;
        /// <summary>
        /// Volatile because it is read and written from async completion callbacks that may run on
        /// different threads.
        /// </summary>
        private volatile bool haveCheckedForUpdates;

        /// <summary>
        /// These user32 calls are used only by setupiTunes to restore the player window and bring
        /// it to the front.
        /// </summary>
        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        static extern bool IsIconic(IntPtr hWnd);

        /// <summary>
        /// Each helper below writes to Console, so setupLog must run first for their messages to
        /// reach current.log.
        /// </summary>
        public SBClient()
        {
            haveCheckedForUpdates = false;
            setupLog();
            setupiTunes();
            // Old server instances are killed and waited on before the fresh one is launched with
            // the same port argument.
            killServers();
            startServer();

            // Every line after this one touches controls, so the designer setup has to come before
            // them.
            InitializeComponent();
            // Mono's NotifyIcon(IContainer) doesn't join the container, and a tray icon left to
            // its finalizer stops the process from ending after Quit.
            components.Add(notifyIcon1);
            // The separator above Quit is never meant to be clickable.
            preferencesSeparator.Enabled = false;
            this.Closing += new System.ComponentModel.CancelEventHandler(this.prefs_Closing);
            this.WindowState = FormWindowState.Minimized;
            // Assigning the saved prefs to the controls fires their change handlers, which write
            // the same values back and log them.
            setupPrefsWindow();
            searcher = new SBSearch();
            searcher.setNotifyIcon(notifyIcon1);
            sbserver = new SoundBiteClient.SBServer.soundbite();
            progressCallback = new AsyncCallback(onCompletedProgress);
            controller = new SBProcessController();
            // The controller runs on its own thread so its loop never blocks the message pump;
            // Quit aborts it.
            controllerThread = new Thread(new ThreadStart(runController));
            controllerThread.Start();
            // The stopped icon stays until a progress poll succeeds and onCompletedProgress swaps
            // it.
            notifyIcon1.Icon = new Icon(this.GetType(), "sbiconstoppedsmall.ico");
            notifyIcon1.MouseClick += new MouseEventHandler(notifyIcon1_MouseClick);

            try
            {
                // First progress poll; if the call throws at once because the server is not
                // answering yet, the menu shows a start-up message instead.
                sbserver.Beginprogress(progressCallback, 0);
            }
            catch
            {
                notifyIcon1.Icon = new Icon(this.GetType(), "sbiconstoppedsmall.ico");
                progressMenuItem.Text = "Starting up...";
            }

            reportReceiver = new com.cylanex.quaretec.ReportReceiverService();
            checkForUpdatesCallback = new AsyncCallback(onCompletedCheckForUpdates);
        }

        /// <summary>
        /// Disposing the container removes the tray icon; the player interface is then released.
        /// Console output is pointed back at the original stdout before the log writer closes, so
        /// "Closed log" is not written to a closed stream. Any exception here is swallowed, so Quit
        /// still reaches Application.Exit.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing)
                {
                    if (components != null)
                    {
                        components.Dispose();
                    }
                    searcher.deinterfaceWithiTunes();
                    if (logStreamWriter != null)
                    {
                        Console.WriteLine("Closing log...");
                        if (stdout != null)
                        {
                            Console.SetOut(stdout);
                        }
                        logStreamWriter.Close();
                        Console.WriteLine("Closed log");
                    }
                }
                base.Dispose(disposing);
            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// Keeps one earlier generation of the client log by moving current.log to previous.log. It
        /// then opens a fresh current.log and sends both Console.Out and Console.Error into it.
        /// </summary>
        private void setupLog()
        {
            Console.WriteLine("Setting up log...");
            String appDataPath = Environment.GetEnvironmentVariable("APPDATA");
            String currentLogPath = appDataPath + "/SoundBite/current.log";
            String previousLogPath = appDataPath + "/SoundBite/previous.log";

            // CreateDirectory does nothing if the folder already exists, so this is safe on every
            // start.
            Directory.CreateDirectory(appDataPath + "/SoundBite");
            // rename log
            try
            {
                try
                {
                    // A failed delete is ignored so the move is still attempted. On a first run
                    // there is no current.log, and the IOException from Move is ignored.
                    File.Delete(previousLogPath);
                }
                catch (Exception e)
                {
                }
                File.Move(currentLogPath, previousLogPath);
            }
            catch (System.IO.IOException e)
            {
            }

            // FileMode.Create truncates any current.log that survived a failed move.
            FileStream logStream = new FileStream(currentLogPath, FileMode.Create);
            StreamWriter streamWriter = new StreamWriter(logStream);
            // AutoFlush writes every line to disk at once, so the log is complete even if the
            // process is killed.
            streamWriter.AutoFlush = true;
            // The synchronized wrapper lets the UI thread, the controller thread and thread-pool
            // callbacks write without interleaving inside a line.
            logStreamWriter = TextWriter.Synchronized(streamWriter);
            stdout = Console.Out;
            stderr = Console.Error;
            Console.SetOut(logStreamWriter);
            Console.SetError(logStreamWriter);
            Console.WriteLine(DateTime.Now.ToString() + " : Log started.");
        }

        #region Component Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SBClient));
            this.notifyIcon1 = new System.Windows.Forms.NotifyIcon(this.components);
            this.contextMenu1 = new System.Windows.Forms.ContextMenu();
            this.progressMenuItem = new System.Windows.Forms.MenuItem();
            this.progressSeparator = new System.Windows.Forms.MenuItem();
            this.createPlaylistMenuItem = new System.Windows.Forms.MenuItem();
            this.createPlaylistSeparator = new System.Windows.Forms.MenuItem();
            this.preferencesMenuItem = new System.Windows.Forms.MenuItem();
            this.preferencesSeparator = new System.Windows.Forms.MenuItem();
            this.quitMenuItem = new System.Windows.Forms.MenuItem();
            this.playlistNameTextBox = new System.Windows.Forms.TextBox();
            this.playlistLabel = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.createPlaylistButton = new System.Windows.Forms.Button();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.textBox1 = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.excludeArtistCheckBox = new System.Windows.Forms.CheckBox();
            this.excludeAlbumCheckBox = new System.Windows.Forms.CheckBox();
            this.libraryComboBox = new System.Windows.Forms.ComboBox();
            this.reloadButton = new System.Windows.Forms.Button();
            this.label5 = new System.Windows.Forms.Label();
            this.emailAddressTextBox = new System.Windows.Forms.TextBox();
            this.label6 = new System.Windows.Forms.Label();
            this.label7 = new System.Windows.Forms.Label();
            this.label8 = new System.Windows.Forms.Label();
            this.nTracksSelector = new System.Windows.Forms.NumericUpDown();
            this.groupBox1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nTracksSelector)).BeginInit();
            this.SuspendLayout();
            // 
            // notifyIcon1
            // 
            this.notifyIcon1.ContextMenu = this.contextMenu1;
            this.notifyIcon1.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon1.Icon")));
            this.notifyIcon1.Text = "SoundBite";
            this.notifyIcon1.Visible = true;
            // 
            // contextMenu1
            // 
            this.contextMenu1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.progressMenuItem,
            this.progressSeparator,
            this.createPlaylistMenuItem,
            this.createPlaylistSeparator,
            this.preferencesMenuItem,
            this.preferencesSeparator,
            this.quitMenuItem});
            this.contextMenu1.Popup += new System.EventHandler(this.contextMenu1_Popup);
            // 
            // progressMenuItem
            // 
            this.progressMenuItem.Enabled = false;
            this.progressMenuItem.Index = 0;
            this.progressMenuItem.Text = "...";
            // 
            // progressSeparator
            // 
            this.progressSeparator.Index = 1;
            this.progressSeparator.Text = "-";
            // 
            // createPlaylistMenuItem
            // 
            this.createPlaylistMenuItem.Index = 2;
            this.createPlaylistMenuItem.Text = "Create Playlist !";
            this.createPlaylistMenuItem.Click += new System.EventHandler(this.createPlaylistMenuItem_Click);
            // 
            // createPlaylistSeparator
            // 
            this.createPlaylistSeparator.Index = 3;
            this.createPlaylistSeparator.Text = "-";
            // 
            // preferencesMenuItem
            // 
            this.preferencesMenuItem.Index = 4;
            this.preferencesMenuItem.Text = "Preferences...";
            this.preferencesMenuItem.Click += new System.EventHandler(this.preferencesMenuItem_Click);
            // 
            // preferencesSeparator
            // 
            this.preferencesSeparator.Index = 5;
            this.preferencesSeparator.Text = "-";
            // 
            // quitMenuItem
            // 
            this.quitMenuItem.Index = 6;
            this.quitMenuItem.Text = "Quit";
            this.quitMenuItem.Click += new System.EventHandler(this.quitMenuItem_Click);
            // 
            // playlistNameTextBox
            // 
            this.playlistNameTextBox.Location = new System.Drawing.Point(91, 79);
            this.playlistNameTextBox.Name = "playlistNameTextBox";
            this.playlistNameTextBox.Size = new System.Drawing.Size(232, 20);
            this.playlistNameTextBox.TabIndex = 0;
            this.playlistNameTextBox.Text = "qwe";
            this.playlistNameTextBox.TextChanged += new System.EventHandler(this.playlistNameTextBox_TextChanged);
            // 
            // playlistLabel
            // 
            this.playlistLabel.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.playlistLabel.Location = new System.Drawing.Point(17, 82);
            this.playlistLabel.Name = "playlistLabel";
            this.playlistLabel.Size = new System.Drawing.Size(68, 20);
            this.playlistLabel.TabIndex = 2;
            this.playlistLabel.Text = "Playlist name:";
            // 
            // label2
            // 
            this.label2.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.label2.Location = new System.Drawing.Point(17, 163);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(84, 20);
            this.label2.TabIndex = 3;
            this.label2.Text = "Number of tracks:";
            // 
            // createPlaylistButton
            // 
            this.createPlaylistButton.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.createPlaylistButton.Location = new System.Drawing.Point(130, 278);
            this.createPlaylistButton.Name = "createPlaylistButton";
            this.createPlaylistButton.Size = new System.Drawing.Size(87, 24);
            this.createPlaylistButton.TabIndex = 4;
            this.createPlaylistButton.Text = "Create Playlist";
            this.createPlaylistButton.Click += new System.EventHandler(this.createPlaylistButton_Click);
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.textBox1);
            this.groupBox1.Location = new System.Drawing.Point(18, 12);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(305, 57);
            this.groupBox1.TabIndex = 6;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Instructions";
            // 
            // textBox1
            // 
            this.textBox1.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.textBox1.Location = new System.Drawing.Point(6, 19);
            this.textBox1.Multiline = true;
            this.textBox1.Name = "textBox1";
            this.textBox1.ReadOnly = true;
            this.textBox1.Size = new System.Drawing.Size(293, 36);
            this.textBox1.TabIndex = 18;
            this.textBox1.Text = "Select your seed track in iTunes, set the options below and click \"Create Playlis" +
                "t\"";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Font = new System.Drawing.Font("Microsoft Sans Serif", 6.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label3.Location = new System.Drawing.Point(89, 102);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(62, 12);
            this.label3.TabIndex = 7;
            this.label3.Text = "Substitutions:";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Font = new System.Drawing.Font("Microsoft Sans Serif", 6.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label4.Location = new System.Drawing.Point(157, 102);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(75, 12);
            this.label4.TabIndex = 8;
            this.label4.Text = "%a - Artist Name";
            // 
            // excludeArtistCheckBox
            // 
            this.excludeArtistCheckBox.AutoSize = true;
            this.excludeArtistCheckBox.Location = new System.Drawing.Point(205, 150);
            this.excludeArtistCheckBox.Name = "excludeArtistCheckBox";
            this.excludeArtistCheckBox.Size = new System.Drawing.Size(118, 17);
            this.excludeArtistCheckBox.TabIndex = 9;
            this.excludeArtistCheckBox.Text = "Exclude Seed Artist";
            this.excludeArtistCheckBox.UseVisualStyleBackColor = true;
            this.excludeArtistCheckBox.CheckedChanged += new System.EventHandler(this.excludeArtistCheckBox_CheckedChanged);
            // 
            // excludeAlbumCheckBox
            // 
            this.excludeAlbumCheckBox.AutoSize = true;
            this.excludeAlbumCheckBox.Location = new System.Drawing.Point(205, 173);
            this.excludeAlbumCheckBox.Name = "excludeAlbumCheckBox";
            this.excludeAlbumCheckBox.Size = new System.Drawing.Size(124, 17);
            this.excludeAlbumCheckBox.TabIndex = 10;
            this.excludeAlbumCheckBox.Text = "Exclude Seed Album";
            this.excludeAlbumCheckBox.UseVisualStyleBackColor = true;
            this.excludeAlbumCheckBox.CheckedChanged += new System.EventHandler(this.excludeAlbumCheckBox_CheckedChanged);
            // 
            // libraryComboBox
            // 
            this.libraryComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.libraryComboBox.FormattingEnabled = true;
            this.libraryComboBox.Location = new System.Drawing.Point(89, 201);
            this.libraryComboBox.Name = "libraryComboBox";
            this.libraryComboBox.Size = new System.Drawing.Size(203, 21);
            this.libraryComboBox.TabIndex = 11;
            this.libraryComboBox.SelectionChangeCommitted += new System.EventHandler(this.libraryComboBox_SelectionChangeCommitted);
            // 
            // reloadButton
            // 
            this.reloadButton.Image = global::SoundBiteClient.Properties.Resources.Reload_arrow;
            this.reloadButton.ImageAlign = System.Drawing.ContentAlignment.TopCenter;
            this.reloadButton.Location = new System.Drawing.Point(298, 201);
            this.reloadButton.Name = "reloadButton";
            this.reloadButton.Size = new System.Drawing.Size(23, 21);
            this.reloadButton.TabIndex = 12;
            this.reloadButton.UseVisualStyleBackColor = true;
            this.reloadButton.Click += new System.EventHandler(this.reloadButton_Click);
            // 
            // label5
            // 
            this.label5.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.label5.Location = new System.Drawing.Point(39, 204);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(44, 18);
            this.label5.TabIndex = 13;
            this.label5.Text = "Library:";
            // 
            // emailAddressTextBox
            // 
            this.emailAddressTextBox.Location = new System.Drawing.Point(89, 240);
            this.emailAddressTextBox.Name = "emailAddressTextBox";
            this.emailAddressTextBox.Size = new System.Drawing.Size(232, 20);
            this.emailAddressTextBox.TabIndex = 14;
            this.emailAddressTextBox.TextChanged += new System.EventHandler(this.emailAddressTextBox_TextChanged);
            // 
            // label6
            // 
            this.label6.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.label6.Location = new System.Drawing.Point(12, 243);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(71, 20);
            this.label6.TabIndex = 15;
            this.label6.Text = "Email address:";
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Font = new System.Drawing.Font("Microsoft Sans Serif", 6.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label7.Location = new System.Drawing.Point(157, 114);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(73, 12);
            this.label7.TabIndex = 16;
            this.label7.Text = "%t - Track Name";
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Font = new System.Drawing.Font("Microsoft Sans Serif", 6.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label8.Location = new System.Drawing.Point(157, 126);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(98, 12);
            this.label8.TabIndex = 17;
            this.label8.Text = "%n - Number of Tracks";
            // 
            // nTracksSelector
            // 
            this.nTracksSelector.Location = new System.Drawing.Point(107, 161);
            this.nTracksSelector.Minimum = new decimal(new int[] {
            3,
            0,
            0,
            0});
            this.nTracksSelector.Name = "nTracksSelector";
            this.nTracksSelector.Size = new System.Drawing.Size(44, 20);
            this.nTracksSelector.TabIndex = 18;
            this.nTracksSelector.Value = new decimal(new int[] {
            3,
            0,
            0,
            0});
            this.nTracksSelector.ValueChanged += new System.EventHandler(this.nTracksSelector_ValueChanged);
            // 
            // SBClient
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.BackColor = System.Drawing.SystemColors.Control;
            this.ClientSize = new System.Drawing.Size(340, 314);
            this.Controls.Add(this.nTracksSelector);
            this.Controls.Add(this.label8);
            this.Controls.Add(this.label7);
            this.Controls.Add(this.label6);
            this.Controls.Add(this.emailAddressTextBox);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.reloadButton);
            this.Controls.Add(this.libraryComboBox);
            this.Controls.Add(this.excludeAlbumCheckBox);
            this.Controls.Add(this.excludeArtistCheckBox);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.createPlaylistButton);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.playlistLabel);
            this.Controls.Add(this.playlistNameTextBox);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SBClient";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "SoundBite";
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nTracksSelector)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        /// <summary>
        /// Rotates the server log the same way as setupLog, but only a missing file is silently
        /// ignored; other IO errors are logged. It then writes a header line and launches the
        /// server through cmd so a shell redirect captures its output.
        /// </summary>
        private void startServer()
        {
            String appDataPath = Environment.GetEnvironmentVariable("APPDATA");
            String currentServerLogPath = appDataPath + "/SoundBite/current_sbws.log";
            String previousServerLogPath = appDataPath + "/SoundBite/previous_sbws.log";

            // rename log
            try
            {
                try
                {
                    File.Delete(previousServerLogPath);
                }
                catch (Exception e)
                {
                }
                File.Move(currentServerLogPath, previousServerLogPath);
            }
            catch (System.IO.FileNotFoundException e)
            {
            }
            catch (System.IO.IOException e)
            {
                Console.WriteLine("IOException while setting up sbserver logs : " + e);
            }


            // create log
            try
            {
                // The header writer and stream are closed before launch, so the file is released
                // when the shell opens it for appending.
                FileStream logStream = new FileStream(currentServerLogPath, FileMode.Create);
                TextWriter serverLogWriter = new StreamWriter(logStream);
                serverLogWriter.WriteLine(DateTime.Now.ToString() + " : Log started.");
                serverLogWriter.Close();
                logStream.Close();
            }
            catch (System.IO.IOException e)
            {
                Console.WriteLine("IOException while setting up sbserver logs : " + e);
            }

            // log redirect suffix
            String logRedirectSuffix = " >> \"" + currentServerLogPath + "\" 2>&1";


            // kick it off
            System.Diagnostics.ProcessStartInfo info = new System.Diagnostics.ProcessStartInfo("cmd" , "/c sbwebserver.exe 10808" + logRedirectSuffix);
            info.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
            serverProc = System.Diagnostics.Process.Start(info);
        }

        /// <summary>
        /// Tries a graceful shutdown request first, then kills the process handle. Both failures
        /// are ignored, and serverProc is cleared in the finally block whatever happens.
        /// </summary>
        private void stopServer()
        {
            try
            {
                sbserver.shutdown();
            }
            catch
            {
                // didn't manage to communicate with server to shut down.
            }
            try
            {
                try
                {
                    if (serverProc != null)
                    {
                        serverProc.Kill();
                    }
                }
                catch
                {
                    // didn't want to die on request.
                }
            }
            finally
            {
                serverProc = null;
            }

        }

        /// <summary>
        /// Finds servers by process name, whichever client started them. It waits for each one to
        /// exit, so none is still running when startServer launches the new one.
        /// </summary>
        private void killServers()
        {
            System.Diagnostics.Process[] existingServerProcs = System.Diagnostics.Process.GetProcessesByName("sbwebserver");
            foreach (System.Diagnostics.Process existingServerProc in existingServerProcs)
            {
                Console.WriteLine("Existing sbwebserver instance found. Killing...");
                existingServerProc.Kill();
                existingServerProc.WaitForExit();
                Console.WriteLine(" Killed.");
            }
        }

        /// <summary>
        /// Reuses the first running player process, or launches it from the Program Files path.
        /// SW_RESTORE (9) is the Win32 restore command, used only when the window is minimized; the
        /// window is then brought to the foreground. A warning is shown if Process.Start returns
        /// null.
        /// </summary>
        public static void setupiTunes()
        {
            int SW_RESTORE = 9;
            Console.WriteLine("Check if iTunes is running...");
            Process[] existingiTunesProcs = Process.GetProcessesByName("iTunes");
            Process iTunesProc = null;
            if (existingiTunesProcs.Length > 0)
            {
                iTunesProc = existingiTunesProcs[0];
                Console.WriteLine("Existing iTunes instance found.");
            }
            else
            {
                Console.WriteLine("iTunes not running, running new instance.");
                String programFilesFolder = Environment.GetEnvironmentVariable("PROGRAMFILES");
                String iTunesPath = programFilesFolder + "/iTunes/iTunes.exe";
                iTunesProc = Process.Start(iTunesPath);
            }
            if (iTunesProc != null)
            {
                IntPtr iTunesHandle = iTunesProc.MainWindowHandle;
                if (IsIconic(iTunesHandle))
                {
                    ShowWindowAsync(iTunesHandle, SW_RESTORE);
                }
                SetForegroundWindow(iTunesHandle);
            }
            else
            {
                Console.WriteLine("Problem running iTunes !");
                System.Windows.Forms.MessageBox.Show("There was a problem running iTunes - SoundBite may not function properly.\n"
                    + "You could try starting iTunes manually and then restarting SoundBite.",
                    "Unable to start iTunes",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }

        #region search and menu
        /// <summary>
        /// Thread entry point; controller.run occupies this thread until Quit aborts it.
        /// </summary>
        private void runController()
        {
            controller.run();
        }

        /// <summary>
        /// Failures while stopping the server or aborting the thread are ignored, so Dispose and
        /// Application.Exit always run.
        /// </summary>
        private void quitMenuItem_Click(object sender, System.EventArgs e)
        {
            try
            {
                stopServer();
                controllerThread.Abort();
            }
            catch
            {
            }
            Dispose();
            Application.Exit();

        }
        /// <summary>
        /// Shared by the tray left-click and the Create Playlist menu item.
        /// </summary>
        private void doSearch()
        {
            Icon originalIcon = notifyIcon1.Icon;
            this.notifyIcon1.Icon = new Icon(GetType(), "sbiconsmallw.ico");
            // The UI thread sleeps for half a second, so the alternate icon shows as a short flash
            // before the original is restored.
            System.Threading.Thread.Sleep(500);
            this.notifyIcon1.Icon = originalIcon;
            Activate();
            this.searcher.search();
        }

        private void createPlaylistMenuItem_Click(object sender, System.EventArgs e)
        {
            this.doSearch();
        }

        private void notifyIcon1_MouseClick(object sender,
            System.Windows.Forms.MouseEventArgs e)
        {
            // Only left clicks start a search; the right button is left to open the context menu.
            if (e.Button == MouseButtons.Left)
            {
                this.doSearch();
            }
        }
        #endregion
        #region prefs window

        private void preferencesMenuItem_Click(object sender, System.EventArgs e)
        {
            // Re-reads prefs and reloads the library list each time the window is opened, so the
            // playlist choices reflect the server's current state.
            setupPrefsWindow();
            WindowState = FormWindowState.Normal;
            Show();
            Activate();
        }

        private void setupPrefsWindow()
        {
            playlistNameTextBox.Text = SoundBiteClient.Properties.UserPrefs.Default.playlistname;
            nTracksSelector.Value = SoundBiteClient.Properties.UserPrefs.Default.ntracks;
            excludeAlbumCheckBox.Checked = SoundBiteClient.Properties.UserPrefs.Default.excludeSeedAlbum;
            excludeArtistCheckBox.Checked = SoundBiteClient.Properties.UserPrefs.Default.excludeSeedArtist;
            emailAddressTextBox.Text = SoundBiteClient.Properties.UserPrefs.Default.emailaddress;
            refreshLibraryList();
            // Gives the Create Playlist button the focus when the window appears.
            createPlaylistButton.Select();
        }
        #endregion
        #region context menu popup / response handlers
        /// <summary>
        /// Each menu opening starts a new asynchronous poll; its result arrives later, so the open
        /// menu shows whatever the last completed poll wrote.
        /// </summary>
        private void contextMenu1_Popup(object sender, EventArgs e)
        {
            try
            {
                sbserver.Beginprogress(progressCallback, 0);
            }
            catch
            {
                notifyIcon1.Icon = new Icon(GetType(), "sbiconstoppedsmall.ico");
                progressMenuItem.Text = "...";
                // If the call failed and the hosting process has exited, the server is relaunched.
                if (serverProc.HasExited)
                {
                    Console.WriteLine("Noticed sbserver has died. Restarting...");
                    startServer();
                }
            }
        }

        /// <summary>
        /// Completes a progress poll. The second output is the count still waiting, so the display
        /// total is processed plus waiting. For example, processed 120 and waiting 30 gives
        /// "Processed 120/150" with the busy icon, while 0 waiting gives "Processed 120" with the
        /// normal icon.
        /// </summary>
        private void onCompletedProgress(System.IAsyncResult asyncResult)
        {
            int total = 0;
            try
            {
                int processed = sbserver.Endprogress(asyncResult, out total);
                if (total == 0)
                {
                    progressMenuItem.Text = "Processed " + processed;
                    notifyIcon1.Icon = new Icon(GetType(), "sbiconsmall.ico");
                }
                else
                {
                    progressMenuItem.Text = "Processed " + processed + "/" + (processed + total);
                    notifyIcon1.Icon = new Icon(GetType(), "sbicondotdotdotsmall.ico");
                }
                // Hands the processed count to the searcher.
                searcher.numTracksProcessed = processed;
                // Update checks are driven from progress polling, so none is attempted until the
                // analysis service has answered at least once. The flag is set before the request
                // goes out, so one check is in flight at a time; a failed check clears it again,
                // and the next progress completion tries once more.
                if (!haveCheckedForUpdates)
                {
                    haveCheckedForUpdates = true;
                    checkForUpdates();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception while getting progress update : " + e.ToString());

                // Any failure, including a failed End call, leads to a server restart when the
                // hosting process has exited.
                if (serverProc.HasExited)
                {
                    Console.WriteLine("Noticed sbserver has died. Restarting...");
                    startServer();
                }
            }
        }

        /// <summary>
        /// Completes an update check. A Yes answer opens the download page in the default browser.
        /// Any failure clears the flag, so the next progress completion sends the check again.
        /// </summary>
        private void onCompletedCheckForUpdates(System.IAsyncResult asyncResult)
        {
            Console.WriteLine("Got checkForUpdates response.");
            try
            {
                bool updateAvailable = reportReceiver.EndcheckForUpdatesWithID(asyncResult);
                if (updateAvailable)
                {
                    Console.WriteLine(" New version available ! Alerting user.");
                    if (System.Windows.Forms.MessageBox.Show("A new version of SoundBite is available !\n" +
                        "Would you like to download it now ?", "New version available !",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
                    {
                        Process.Start("http://downloads.example/DownloadSoundBite.html");
                    }
                }
                else
                {
                    Console.WriteLine(" No new version available :(");
                }
            }
            catch (System.Net.WebException e)
            {
                Console.WriteLine("WebException while checking for updates... will try again. " + e.ToString());
                haveCheckedForUpdates = false;
            }
            catch (Exception e)
            {
                // A fault from the service must not escape this thread-pool callback.
                Console.WriteLine("Exception while checking for updates... will try again. " + e.ToString());
                haveCheckedForUpdates = false;
            }
        }
        #endregion
        #region main
        [STAThread]
        static void Main()
        {
            // GetUpperBound(0) is the process count minus one; with this process and one earlier
            // instance it is 1, so the new instance warns and returns before any setup runs.
            if (System.Diagnostics.Process.GetProcessesByName(System.Diagnostics.Process.GetCurrentProcess().ProcessName)
                .GetUpperBound(0) > 0)
            {
                System.Windows.Forms.MessageBox.Show("SoundBite is already running, please quit the existing instance " +
                    "before trying to run again.",
                    "Already running !",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }
            Console.WriteLine("Spawning the GUI");
            SBClient client = new SBClient();
            Console.WriteLine("Handing over control to GUI.");
            // Runs the message loop until Application.Exit is called from the Quit handler.
            Application.Run(client);
        }


        /// <summary>
        /// Saves prefs to disk, hides and minimizes the window, then starts the search directly
        /// without the icon flash used by doSearch.
        /// </summary>
        private void createPlaylistButton_Click(object sender, EventArgs e)
        {
            SoundBiteClient.Properties.UserPrefs.Default.Save();
            this.Hide();
            WindowState = FormWindowState.Minimized;
            this.searcher.search();

        }

        private void prefs_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // we don't want to close the window just hide it so save changes to the prefs
            SoundBiteClient.Properties.UserPrefs.Default.Save();
            // A log off or shut down must not be blocked, so that close goes ahead.
            if (e is FormClosingEventArgs && ((FormClosingEventArgs)e).CloseReason == CloseReason.WindowsShutDown)
            {
                return;
            }
            // Any other close is cancelled so the form and tray icon stay alive. Quitting only
            // happens through the Quit menu item.
            this.Hide();
            WindowState = FormWindowState.Minimized;
            e.Cancel = true;    // this cancels the close event.
        }




        #endregion
        #region update checking
        /// <summary>
        /// The server id is fetched with a blocking call. If that fails, the request still goes out
        /// with the initial value, together with the version and the saved email address.
        /// </summary>
        private void checkForUpdates()
        {
            Console.WriteLine("Checking for updates...");
            String sbuid = "";
            try
            {
                sbuid = sbserver.getsbuid();
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception while getting SBUID from sbserver : " + e);
            }
            Console.WriteLine("sbserver reports SBUID = " + sbuid);

            reportReceiver.BegincheckForUpdatesWithID(VERSION,
                  sbuid, SoundBiteClient.Properties.UserPrefs.Default.emailaddress, checkForUpdatesCallback, 0);
        }
        #endregion
        #region library list refreshing
        /// <summary>
        /// Asks the server for newline-separated playlist names. The first entry is always
        /// overwritten with the full-library label, so "x\nRock\nJazz" becomes Full Music Library,
        /// Rock, Jazz. The stored selection is restored by exact match; if it is missing, index 0
        /// is selected and written back to prefs. Any failure is only logged.
        /// </summary>
        private void refreshLibraryList()
        {
            Console.WriteLine("Requesting library list from sbserver...");

            String oldSelection = SoundBiteClient.Properties.UserPrefs.Default.sublibrary;
            try
            {
                int total = -1;
                String playlistNamesString = "";
                sbserver.getplaylistnames(out playlistNamesString, out total);
                String[] playlistNames = playlistNamesString.Split('\n');
                playlistNames[0] = "Full Music Library";
                libraryComboBox.Items.Clear();
                libraryComboBox.Items.AddRange(playlistNames);
                int oldSelectionIndex = libraryComboBox.FindStringExact(oldSelection);
                if (oldSelectionIndex == -1)
                {
                    oldSelectionIndex = 0;
                    SoundBiteClient.Properties.UserPrefs.Default.sublibrary = playlistNames[0];
                }
                libraryComboBox.SelectedIndex = oldSelectionIndex;
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception while getting playlist names : " + e.ToString());
            }

        }
        #endregion
        #region user pref reflection / user pref event handlers.

        /// <summary>
        /// Like the handlers below, this one changes the pref in memory only; it reaches disk
        /// through Save in createPlaylistButton_Click or prefs_Closing.
        /// </summary>
        private void playlistNameTextBox_TextChanged(object sender, EventArgs e)
        {
            SoundBiteClient.Properties.UserPrefs.Default.playlistname = playlistNameTextBox.Text;
            Console.WriteLine("Updated playlistname pref to : " + SoundBiteClient.Properties.UserPrefs.Default.playlistname);
        }

        private void excludeAlbumCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            SoundBiteClient.Properties.UserPrefs.Default.excludeSeedAlbum = excludeAlbumCheckBox.Checked;
            Console.WriteLine("Updated excludeSeedAlbum pref to : " + SoundBiteClient.Properties.UserPrefs.Default.excludeSeedAlbum);
        }

        private void excludeArtistCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            SoundBiteClient.Properties.UserPrefs.Default.excludeSeedArtist = excludeArtistCheckBox.Checked;
            Console.WriteLine("Updated excludeSeedArtist pref to : " + SoundBiteClient.Properties.UserPrefs.Default.excludeSeedArtist);
        }

        private void emailAddressTextBox_TextChanged(object sender, EventArgs e)
        {
            SoundBiteClient.Properties.UserPrefs.Default.emailaddress = emailAddressTextBox.Text;
            Console.WriteLine("Updated emailaddress pref to : " + SoundBiteClient.Properties.UserPrefs.Default.emailaddress);
        }

        private void nTracksSelector_ValueChanged(object sender, EventArgs e)
        {
            // The control's minimum of 3 is set in InitializeComponent, and its default maximum is
            // 100, so the cast always yields a small positive int.
            SoundBiteClient.Properties.UserPrefs.Default.ntracks = (int)nTracksSelector.Value;
            Console.WriteLine("Updated ntracks pref to : " + SoundBiteClient.Properties.UserPrefs.Default.ntracks);
        }

        private void reloadButton_Click(object sender, EventArgs e)
        {
            Console.WriteLine("User chose to refresh library list...");
            // Unlike setupPrefsWindow, this re-queries the server without reloading the other
            // prefs.
            refreshLibraryList();
        }

        private void libraryComboBox_SelectionChangeCommitted(object sender, EventArgs e)
        {
            // SelectionChangeCommitted fires only for user choices, not for the programmatic
            // SelectedIndex set in refreshLibraryList, so a refresh does not overwrite the pref
            // here.
            SoundBiteClient.Properties.UserPrefs.Default.sublibrary = libraryComboBox.SelectedItem.ToString();
            Console.WriteLine("Updated sublibrary pref to : " + SoundBiteClient.Properties.UserPrefs.Default.sublibrary);

        }


        
        #endregion


 

    }
}
