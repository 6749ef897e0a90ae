using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using SoundBiteClient;
using SoundBiteClient.Properties;
using Xunit;

/// <summary>
/// The jobs of SBClient, driven through its own handlers under Xvfb, with the stand-ins set up as
/// the README's start command sets them up: a temporary APPDATA and a library of WAV tracks.
/// </summary>
public class JobTests : IDisposable
{
    private static readonly string OutputFolder = Path.GetDirectoryName(typeof(JobTests).Assembly.Location);
    private static readonly string StubsFolder = Path.GetFullPath(Path.Combine(OutputFolder, "../../../../stubs"));
    /// <summary>
    /// xUnit makes a new instance for each test, so each test has its own folder for logs, sbuid,
    /// music and library.
    /// </summary>
    private readonly string appData = Path.Combine(Path.GetTempPath(), "sbclient-test-" + Guid.NewGuid().ToString("N"));
    private readonly string library;
    private readonly string music;
    private SBClient client;

    public JobTests()
    {
        Directory.CreateDirectory(Path.Combine(appData, "SoundBite"));
        music = Directory.CreateDirectory(Path.Combine(appData, "music")).FullName;
        library = Path.Combine(appData, "library.txt");
        Environment.SetEnvironmentVariable("APPDATA", appData);
        Environment.SetEnvironmentVariable("PROGRAMFILES", OutputFolder);
        Environment.SetEnvironmentVariable("ITUNES_LIBRARY", library);
        Environment.SetEnvironmentVariable("PATH", StubsFolder + ":" + Environment.GetEnvironmentVariable("PATH"));
        Environment.CurrentDirectory = OutputFolder;
        // The seed a.wav has the RMS 700; by likeness the others rank d, b, c, e.
        StringBuilder lines = new StringBuilder();
        foreach (string[] t in new[] {
            new[] { "a", "Art1", "Alb1", "700" }, new[] { "b", "Art1", "Alb2", "850" }, new[] { "c", "Art2", "Alb1", "2100" },
            new[] { "d", "Art3", "Alb3", "640" }, new[] { "e", "Art4", "Alb4", "5600" } })
        {
            // Distances from a's RMS of 700: d is 60 away, b 150, c 1400 and e 4900. That gives
            // the nearest-first order the existing comment names.
            WriteWav(Track(t[0]), short.Parse(t[3]));
            lines.Append("track\t" + Track(t[0]) + "\tSong " + t[0].ToUpper() + "\t" + t[1] + "\t" + t[2] + "\n");
        }
        foreach (string p in new[] { "Mix\tb", "Mix\tc", "Mix\te", "Chill\td", "Solo\ta" })
        {
            // "Mix\tb" becomes "playlist", "Mix" and the full path of b.wav, so Mix holds b, c and
            // e, Chill holds d and Solo holds only a.
            lines.Append("playlist\t" + p.Split('\t')[0] + "\t" + Track(p.Split('\t')[1]) + "\n");
        }
        // The single selected line makes a the seed for every search.
        File.WriteAllText(library, lines + "selected\t" + Track("a") + "\n");
        // Reset restores every user setting to its default, so a value saved by an earlier test
        // does not carry over.
        UserPrefs.Default.Reset();
    }

    public void Dispose()
    {
        // Quitting through the client's own handler lets it shut the analysis service down. The
        // kills after it remove whatever is left, including processes from a test that failed
        // partway.
        if (client != null && !client.IsDisposed)
        {
            Call("quitMenuItem_Click");
        }
        foreach (string name in new[] { "sbwebserver", "iTunes", "SBClient" })
        {
            foreach (Process process in Process.GetProcessesByName(name))
            {
                process.Kill();
            }
        }
    }

    private string Track(string name) => Path.Combine(music, name + ".wav");

    private static void WriteWav(string path, short amplitude)
    {
        using (BinaryWriter writer = new BinaryWriter(File.Create(path)))
        {
            writer.Write(Encoding.ASCII.GetBytes("RIFF"));
            // The RIFF size counts everything after this field: 4 bytes of "WAVE", 24 of the fmt
            // chunk and 8 of the data header make 36, plus 400 data bytes.
            writer.Write(36 + 400);
            writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            // The fmt chunk is 16 bytes: PCM (1), one channel, 8000 Hz, 16000 bytes per second
            // (8000 × 2), 2-byte blocks and 16-bit samples.
            writer.Write(16);
            writer.Write((short)1);
            writer.Write((short)1);
            writer.Write(8000);
            writer.Write(16000);
            writer.Write((short)2);
            writer.Write((short)16);
            writer.Write(Encoding.ASCII.GetBytes("data"));
            // 400 data bytes hold the 200 16-bit samples the loop writes.
            writer.Write(400);
            for (int i = 0; i < 200; i++)
            {
                // Alternating signs keep every square equal to amplitude², so the RMS comes out as
                // the amplitude itself: 700 for a.
                writer.Write((short)(i % 2 == 0 ? amplitude : -amplitude));
            }
        }
    }

    /// <summary>
    /// Creates SBClient, then waits for the answer to its first progress request, so that no two
    /// answers set the tray icon at once (Mono's NotifyIcon fails when two threads do).
    /// </summary>
    private void Start()
    {
        client = new SBClient();
        // Either log line counts as the first answer being handled, whether or not the service
        // answered, so a slow service start does not fail Start.
        WaitFor(() => ReadAppData("current.log").Contains("Checking for updates...")
            || ReadAppData("current.log").Contains("Exception while getting progress update"), "the first progress answer");
    }

    /// <summary>
    /// If no field has this name, GetField returns null and the GetValue call throws, so renaming a
    /// field in SBClient breaks these tests at run time.
    /// </summary>
    private object Field(string name) =>
        typeof(SBClient).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(client);

    /// <summary>
    /// Calls a private event handler as the UI would, with the client as sender and EventArgs.Empty
    /// unless args is given. The handler runs on the test thread.
    /// </summary>
    private void Call(string handler, EventArgs args = null) =>
        typeof(SBClient).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(client, new object[] { client, args ?? EventArgs.Empty });

    private string Menu => ((MenuItem)Field("progressMenuItem")).Text;

    private NotifyIcon Tray => (NotifyIcon)Field("notifyIcon1");

    private string ReadAppData(string name)
    {
        // FileShare.ReadWrite lets the file open while another handle still has it open for
        // writing, as the client's log does.
        using (StreamReader reader = new StreamReader(new FileStream(Path.Combine(appData, "SoundBite", name), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
        {
            return reader.ReadToEnd();
        }
    }

    /// <summary>
    /// Returns the member locations in the order they were appended, which for a new playlist is
    /// the order SBSearch added them.
    /// </summary>
    private List<string> Playlist(string name) =>
        File.ReadAllLines(library).Where(l => l.StartsWith("playlist\t" + name + "\t")).Select(l => l.Split('\t')[2]).ToList();

    /// <summary>
    /// Waits up to 120 s: now and then Mono's web client leaves a read answer uncompleted until
    /// its 100 s timeout, and the polls behind it wait as long.
    /// </summary>
    private static void WaitFor(Func<bool> condition, string what)
    {
        // Polls every 300 ms and tries the condition at once. After 120 s the test fails with the
        // text of what.
        for (DateTime end = DateTime.Now.AddSeconds(120); DateTime.Now < end; Thread.Sleep(300))
        {
            if (condition())
            {
                return;
            }
        }
        Assert.Fail("Timed out waiting for " + what);
    }

    /// <summary>Opens the tray menu until it shows the given progress, one answer at a time.</summary>
    private void WaitForProgress(string text)
    {
        SBSearch searcher = (SBSearch)Field("searcher");
        WaitFor(() =>
        {
            // -1 marks that no answer has come yet. The loop below gives the popup's progress
            // request up to 20 × 100 ms = 2 s to set a real count, so menu openings do not pile up
            // requests.
            searcher.numTracksProcessed = -1;
            Call("contextMenu1_Popup");
            for (int i = 0; i < 20 && searcher.numTracksProcessed < 0; i++)
            {
                Thread.Sleep(100);
            }
            // The menu text is checked even when no answer came within 2 s; if it does not match,
            // WaitFor opens the menu again.
            return Menu == text;
        }, text + ", menu shows " + Menu);
    }

    /// <summary>
    /// Opens the tray menu until the log shows the given text. A poll that fails, or that Mono now
    /// and then loses, leaves the menu as it was, so the menu is opened again as a user would.
    /// </summary>
    private void OpenMenuUntilLogged(string text) => WaitFor(() =>
    {
        // 5 is the number of tracks the constructor writes, so this step waits until every one has
        // been analysed.
        WaitForProgress("Processed 5");
        return ReadAppData("current.log").Contains(text);
    }, text);

    /// <summary>
    /// Whether a process has ended. Mono can't wait for a process that it didn't start, and an
    /// ended one whose parent has gone stays a zombie where nothing reaps orphans.
    /// </summary>
    private static bool Ended(int pid)
    {
        try
        {
            // In the stat line the state follows the parenthesised name, and "Z" marks a zombie. A
            // missing /proc entry throws FileNotFoundException or DirectoryNotFoundException, both
            // IOExceptions, which count as ended.
            return File.ReadAllText("/proc/" + pid + "/stat").Contains(") Z ");
        }
        catch (IOException)
        {
            return true;
        }
    }

    private static void KillAnalysisService()
    {
        foreach (Process server in Process.GetProcessesByName("sbwebserver"))
        {
            // Each server is killed and waited for before the next step, so a later progress poll
            // fails instead of reaching the old service.
            server.Kill();
            server.WaitForExit();
        }
    }

    private static Process Run(string file, string arguments)
    {
        return Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = OutputFolder });
    }

    [Fact]
    public void Start_RotatesTheLogStartsITunesAndTheAnalysisService()
    {
        // The content of an earlier run's log, which Start must move to previous.log.
        File.WriteAllText(Path.Combine(appData, "SoundBite", "current.log"), "earlier run\n");
        // Any running iTunes is killed first, so the assertion below can only pass for an iTunes
        // that the client started.
        foreach (Process iTunes in Process.GetProcessesByName("iTunes"))
        {
            iTunes.Kill();
            iTunes.WaitForExit();
        }
        Start();
        Assert.Equal("earlier run\n", ReadAppData("previous.log"));
        Assert.Contains("Log started.", ReadAppData("current.log"));
        // Ended skips zombies from killed processes, which GetProcessesByName still lists.
        Assert.Contains(Process.GetProcessesByName("iTunes"), iTunes => !Ended(iTunes.Id));
        WaitForProgress("Processed 5");
    }

    [Fact]
    public void SecondCopy_SaysAlreadyRunningAndLeavesTheFirstAlone()
    {
        // iTunes runs already, so that no copy leaves it behind when it is killed.
        Run(Path.Combine(OutputFolder, "iTunes", "iTunes.exe"), "");
        Process first = Run("./SBClient", "SBClient.exe");
        // The "Handing over control" line shows that the first copy has got that far before the
        // second one starts.
        WaitFor(() => File.Exists(Path.Combine(appData, "SoundBite", "current.log")) && ReadAppData("current.log").Contains("Handing over control"), "the first copy");
        Process second = Run("./SBClient", "SBClient.exe");
        // With --sync, xdotool blocks until a window with this title exists, so its exit within 20
        // s shows that the message appeared.
        Process dialog = Run("xdotool", "search --sync --name \"Already running !\"");
        Assert.True(dialog.WaitForExit(20000), "no \"Already running !\" message");
        Assert.False(second.HasExited);
        // With no previous.log, neither copy rotated the log: the first copy found none, and the
        // second copy left the first one's log alone.
        Assert.False(File.Exists(Path.Combine(appData, "SoundBite", "previous.log")));
        first.Kill();
        second.Kill();
    }

    [Fact]
    public void Progress_ShowsTheTracksLeftUntilAllAreAnalysed()
    {
        // A track on a pipe holds the analysis until something is written to it.
        string slow = Path.Combine(music, "slow.wav");
        // Opening a named pipe for reading blocks until some process opens it for writing, so the
        // analysis of slow.wav waits.
        Process.Start("mkfifo", slow).WaitForExit();
        // The slow track is put first because the service takes up unanalysed tracks in file
        // order, so nothing else gets analysed while it waits.
        File.WriteAllText(library, "track\t" + slow + "\tSlow\tArt5\tAlb5\n" + File.ReadAllText(library));
        Start();
        // With the first track stuck, the count is 0 of the 6 tracks.
        WaitForProgress("Processed 0/6");
        // Opening and closing the pipe for writing releases the reader with no data. The empty
        // read fails the WAVE check, so the track counts as analysed but unreadable.
        new FileStream(slow, FileMode.Open, FileAccess.Write).Dispose();
        WaitForProgress("Processed 6");
        // The progress answer counts all 6 tracks, the unreadable one included.
        Assert.Equal(6, ((SBSearch)Field("searcher")).numTracksProcessed);
    }

    [Fact]
    public void Progress_RestartsAnAnalysisServiceThatDied()
    {
        Start();
        WaitForProgress("Processed 5");
        // Once the service is gone, a poll fails; the menu must then get back to Processed 5
        // through a restarted service that analyses the tracks again.
        KillAnalysisService();
        OpenMenuUntilLogged("Noticed sbserver has died. Restarting...");
        WaitForProgress("Processed 5");
    }

    [Fact]
    public void CreatePlaylist_NamesItByThePatternAndFillsItWithTheNearestTracks()
    {
        // With ntracks 3, only d, b and c come back, nearest first, and the name becomes "Art1:
        // Song A (3)".
        UserPrefs.Default.playlistname = "%a: %t (%n)";
        UserPrefs.Default.ntracks = 3;
        Start();
        WaitForProgress("Processed 5");
        Call("createPlaylistMenuItem_Click");
        Assert.Equal(new[] { Track("d"), Track("b"), Track("c") }, Playlist("Art1: Song A (3)"));
        Assert.Contains("Art1: Song A (3)", Tray.BalloonTipText);
    }

    [Fact]
    public void CreatePlaylist_TakesTheLibraryAndExclusionFromThePrefs()
    {
        // Mix holds b, c and e. Leaving out the seed's album Alb1 drops c, which leaves b (150
        // away) before e (4900 away).
        UserPrefs.Default.sublibrary = "Mix";
        UserPrefs.Default.excludeSeedAlbum = true;
        Start();
        WaitForProgress("Processed 5");
        Call("createPlaylistMenuItem_Click");
        Assert.Equal(new[] { Track("b"), Track("e") }, Playlist("Like Song A by Art1"));
    }

    [Fact]
    public void CreatePlaylist_TellsWhatWentWrongWhenNoPlaylistCanBeMade()
    {
        // Solo holds only the seed, which the search leaves out, so no locations come back.
        UserPrefs.Default.sublibrary = "Solo";
        Start();
        WaitForProgress("Processed 5");
        Call("createPlaylistMenuItem_Click");
        Assert.Contains("No similar tracks found yet. 5 tracks", Tray.BalloonTipText);

        File.WriteAllLines(library, File.ReadAllLines(library).Where(l => !l.StartsWith("selected")));
        Call("createPlaylistMenuItem_Click");
        Assert.Contains("select a seed track", Tray.BalloonTipText);

        File.AppendAllText(library, "selected\t" + Track("a") + "\n");
        // With the service killed, the search call throws. The 5 playlist lines checked below are
        // exactly the constructor's, so nothing was added.
        KillAnalysisService();
        Call("createPlaylistMenuItem_Click");
        Assert.Contains("Could not reach the SoundBite service", Tray.BalloonTipText);
        Assert.Contains("Exception while searching for similar tracks", ReadAppData("current.log"));
        Assert.Equal(5, File.ReadAllLines(library).Count(l => l.StartsWith("playlist")));
    }

    [Fact]
    public void Preferences_ListsTheLibrariesAndSavesAnEditOnClose()
    {
        Start();
        WaitForProgress("Processed 5");
        Call("preferencesMenuItem_Click");
        ComboBox libraries = (ComboBox)Field("libraryComboBox");
        // The full-library entry comes first. The playlist names follow once each, in the order of
        // the library file.
        Assert.Equal(new[] { "Full Music Library", "Mix", "Chill", "Solo" }, libraries.Items.Cast<string>());
        ((TextBox)Field("playlistNameTextBox")).Text = "Edited %t";
        FormClosingEventArgs closing = new FormClosingEventArgs(CloseReason.UserClosing, false);
        // A close by the user is cancelled and the edit is stored; Reload below proves the storing
        // by reading the saved value back.
        Call("prefs_Closing", closing);
        Assert.True(closing.Cancel);
        UserPrefs.Default.Reload();
        Assert.Equal("Edited %t", UserPrefs.Default.playlistname);
        // A log off or shut down isn't blocked.
        FormClosingEventArgs sessionEnd = new FormClosingEventArgs(CloseReason.WindowsShutDown, false);
        Call("prefs_Closing", sessionEnd);
        Assert.False(sessionEnd.Cancel);
    }

    [Fact]
    public void Preferences_KeepTheSavedLibraryOrFallBackToTheFullLibrary()
    {
        UserPrefs.Default.sublibrary = "Chill";
        Start();
        WaitForProgress("Processed 5");
        ComboBox libraries = (ComboBox)Field("libraryComboBox");
        Call("reloadButton_Click");
        Assert.Equal("Chill", libraries.SelectedItem);
        // Removing Chill's only line leaves the saved library unlisted, so the reload falls back
        // and also changes the saved preference.
        File.WriteAllLines(library, File.ReadAllLines(library).Where(l => !l.Contains("Chill")));
        Call("reloadButton_Click");
        Assert.Equal("Full Music Library", libraries.SelectedItem);
        Assert.Equal("Full Music Library", UserPrefs.Default.sublibrary);
    }

    [Fact]
    public void UpdateCheck_ReportsToTheUpdateServiceOnceItAnswers()
    {
        UserPrefs.Default.emailaddress = "user@example.org";
        Start();
        // No update service listens yet, so the check fails with a WebException.
        OpenMenuUntilLogged("WebException while checking for updates");
        // The update service names the version SBClient reports as the latest.
        string port = new Uri(ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None)
            .AppSettings.Settings["SoundBiteClient.com.cylanex.quaretec.ReportReceiverService"].Value).Port.ToString();
        // Without a latest version the update service answers with a fault, which is logged and
        // tried again.
        Process faultingService = Run("mono", Path.Combine(StubsFolder, "out", "ReportReceiver.exe") + " " + port);
        try
        {
            Assert.StartsWith("Listening", faultingService.StandardOutput.ReadLine());
            OpenMenuUntilLogged("Exception while checking for updates... will try again. System.Web.Services.Protocols.Soap");
        }
        finally
        {
            faultingService.Kill();
            faultingService.WaitForExit();
        }
        Process updateService = Run("mono", Path.Combine(StubsFolder, "out", "ReportReceiver.exe") + " " + port + " win-beta-0.1");
        try
        {
            Assert.StartsWith("Listening", updateService.StandardOutput.ReadLine());
            OpenMenuUntilLogged(" No new version available");
            // Skips the line with the time and operation that Soap.Serve prints before the handler
            // prints the report.
            updateService.StandardOutput.ReadLine();
            // The reported sbuid must be the one stored in APPDATA/SoundBite/sbuid.
            Assert.Equal("Report: version=win-beta-0.1 sbuid=" + ReadAppData("sbuid") + " email=user@example.org", updateService.StandardOutput.ReadLine());
        }
        finally
        {
            updateService.Kill();
        }
    }

    [Fact]
    public void Controller_KeepsTheAnalysisServiceAtIdlePriority()
    {
        Start();
        // The controller checks every 3 s. Zombies are skipped, so only a live sbwebserver set to
        // Idle satisfies this.
        WaitFor(() => Process.GetProcessesByName("sbwebserver").Any(p => !Ended(p.Id) && p.PriorityClass == ProcessPriorityClass.Idle), "an idle sbwebserver");
        Assert.Contains("to idle priority.", ReadAppData("current.log"));
    }

    [Fact]
    public void Quit_ShutsTheAnalysisServiceDownAndClosesTheLog()
    {
        Start();
        WaitForProgress("Processed 5");
        Process[] servers = Process.GetProcessesByName("sbwebserver");
        bool trayIconDisposed = false;
        // Records whether quitting disposes the tray icon.
        Tray.Disposed += (sender, e) => trayIconDisposed = true;
        Call("quitMenuItem_Click");
        Assert.True(trayIconDisposed);
        WaitFor(() => servers.All(server => Ended(server.Id)), "the analysis service to end");
        // The closing line must be the last one written to the log.
        Assert.EndsWith("Closing log...\n", ReadAppData("current.log"));
        Console.WriteLine("after quit");
        // Console output reached the log until quit, as the idle-priority message shows, so this
        // line must not appear in it afterwards.
        Assert.DoesNotContain("after quit", ReadAppData("current.log"));
    }
}
