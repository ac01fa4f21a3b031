/*
 * Runs a two-mode installer. With a /S argument it updates an existing install silently and exits
 * with a status code. Otherwise it shows a WPF wizard loaded from embedded XAML. The wizard steps
 * through location, options and review pages and then a progress page. That page shows either a
 * success state or a failure state. The actual copy, validation and shortcut work is delegated to
 * InstallEngine, which both modes call with an InstallChoices object. The wizard runs that engine
 * on a thread-pool thread and marshals its status messages and final result back through the
 * window's Dispatcher.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Path = System.IO.Path;

/// <summary>
/// Chooses between the silent update path and the interactive wizard before any window is created.
/// </summary>
internal static class SetupEntry
{
    /// <summary>
    /// WPF requires the UI thread to be single-threaded apartment, so the attribute must stay on
    /// Main.
    /// </summary>
    [STAThread]
    private static void Main(string[] args)
    {
        // "/S" is matched anywhere in the argument list and in any letter case, so "/s" placed
        // after other switches still selects silent mode.
        foreach (string argument in args)
        {
            if (string.Equals(argument, "/S", StringComparison.OrdinalIgnoreCase))
            {
                Environment.Exit(SilentUpdate(args));
                return;
            }
        }

        // Run blocks until the wizard window closes, so Main returns only after the user finishes
        // or cancels.
        Application app = new Application();
        SetupWindow window = new SetupWindow();
        app.Run(window.Window);
    }

    // Silent in-place update: /S [/NORESTART].
    // Exit codes: 1 no existing install, 2 app still running, otherwise the install result.
    private static int SilentUpdate(string[] args)
    {
        // A null path means no earlier install was found; silent mode only updates and never does
        // a fresh install.
        string existing = InstallEngine.GetExistingInstallPath();
        if (existing == null)
            return 1;

        // Each pass sleeps 250 ms and there are at most 40 passes, so the app gets about 10
        // seconds to exit on its own before it is killed.
        int patience = 0;
        while (patience < 40 && AppRunning())
        {
            Thread.Sleep(250);
            patience++;
        }

        // Kill failures are swallowed per process. Success is judged only by polling again for
        // another 10 seconds; if any instance still remains, the update is abandoned with code 2.
        if (AppRunning())
        {
            foreach (Process process in Process.GetProcessesByName("torvilin-tweaks"))
            {
                try { process.Kill(); process.WaitForExit(5000); } catch { }
            }

            patience = 0;
            while (patience < 40 && AppRunning())
            {
                Thread.Sleep(250);
                patience++;
            }

            if (AppRunning())
                return 2;
        }

        // Destination and ExistingPath are set to the same folder, so the update overwrites in
        // place. No shortcut flags are set here.
        InstallChoices choices = new InstallChoices
        {
            Destination = existing,
            ExistingPath = existing,
        };

        // The empty delegate discards progress messages, because there is no UI to show them in
        // silent mode.
        InstallResult result = InstallEngine.RunInstall(choices, delegate { });

        // "/NORESTART" is scanned separately from "/S"; when it is absent, the app is started
        // again after the update.
        bool norestart = false;
        foreach (string argument in args)
        {
            if (string.Equals(argument, "/NORESTART", StringComparison.OrdinalIgnoreCase))
                norestart = true;
        }

        if (!norestart)
        {
            // The install path is read again after the update in case the engine recorded a
            // different folder. The earlier path is the fallback when nothing is found.
            string installedDir = InstallEngine.GetExistingInstallPath() ?? existing;
            string exe = Path.Combine(installedDir, "torvilin-tweaks.exe");
            if (File.Exists(exe) && !AppRunning())
            {
                try
                {
                    ProcessStartInfo psi = new ProcessStartInfo();
                    psi.FileName = exe;
                    psi.WorkingDirectory = installedDir;
                    psi.UseShellExecute = true;
                    Process.Start(psi);
                }
                catch { }
            }
        }

        // The restart attempt never changes the exit code. The caller sees only the engine's
        // result code.
        return result.Code;
    }

    /// <summary>
    /// Process names are compared without the ".exe" extension, and every matching process in the
    /// session counts.
    /// </summary>
    private static bool AppRunning()
    {
        return Process.GetProcessesByName("torvilin-tweaks").Length > 0;
    }
}

/// <summary>
/// Wraps the XAML-loaded window and keeps the wizard's state. page runs 0 location, 1 options, 2
/// review, 3 installing, 4 success, 5 failure. installing blocks navigation and closing while the
/// worker thread runs.
/// </summary>
internal sealed class SetupWindow
{
    private const string AppVersion = "2.5.5";
    private const string TermsUrl = "https://vendor-site.example/tos.html";
    private const string PrivacyUrl = "https://vendor-site.example/privacy.html";
    private const string DefaultNote = "Requires no administrator access";
    private const string AccentHex = "#7C6EF7";

    internal readonly Window Window;
    private bool installing;
    /// <summary>
    /// Index of the current wizard page, 0 to 5. PrimaryAction and the close handlers branch on it.
    /// </summary>
    private int page;
    private InstallChoices choices;
    /// <summary>
    /// Created only after a successful install when launch-after is chosen. It is stopped on close
    /// or on a manual launch so it cannot fire after the window is gone.
    /// </summary>
    private DispatcherTimer completion;
    /// <summary>
    /// Guards EnsureAppLaunched, which can be reached from the button, the timer, HandleClose,
    /// Closing and Closed in one shutdown.
    /// </summary>
    private bool appLaunched;
    /// <summary>
    /// Length of the embedded payload, used only for the size label. It stays 0 if the resource is
    /// missing or unreadable.
    /// </summary>
    private long payloadBytes;

    /// <summary>
    /// Builds the whole UI from embedded resources, fills defaults from any existing install and
    /// wires every control event. It ends by showing page 0.
    /// </summary>
    internal SetupWindow()
    {
        Assembly assembly = Assembly.GetExecutingAssembly();
        using (Stream xamlStream = assembly.GetManifestResourceStream("TorvilinInstallerLayout"))
        {
            Window = (Window)XamlReader.Load(xamlStream);
        }
        using (Stream stream = assembly.GetManifestResourceStream("TorvilinInstallerBrand"))
        {
            // OnLoad makes the bitmap read the stream fully during EndInit, so the using block can
            // dispose the stream afterward. Freeze makes the image usable as both Source and Icon.
            BitmapImage mark = new BitmapImage();
            mark.BeginInit();
            mark.CacheOption = BitmapCacheOption.OnLoad;
            mark.StreamSource = stream;
            mark.EndInit();
            mark.Freeze();
            Find<Image>("Logo").Source = mark;
            Window.Icon = mark;
        }

        try
        {
            // A failure to read the payload only leaves the size label empty; it never stops the
            // wizard.
            using (Stream payload = assembly.GetManifestResourceStream("TorvilinInstallerPayload"))
            {
                if (payload != null)
                    payloadBytes = payload.Length;
            }
        }
        catch { }

        string existing = InstallEngine.GetExistingInstallPath();
        Find<TextBlock>("Version").Text = "v" + AppVersion;
        Find<TextBox>("Folder").Text = existing ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Torvilin Tweaks"
        );
        // A fresh install defaults both shortcut boxes to checked. An update keeps a box checked
        // only if the matching shortcut file already exists, so an update does not recreate
        // shortcuts the user deleted.
        Find<CheckBox>("Desktop").IsChecked = existing == null || File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Torvilin Tweaks.lnk"));
        Find<CheckBox>("StartMenu").IsChecked = existing == null || File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Torvilin Tweaks.lnk"));
        if (existing != null)
            Find<TextBlock>("LocationSub").Text = "Torvilin Tweaks is already installed here. It will be updated in place.";
        // Adding half a megabyte before the integer division rounds to the nearest MB. For
        // example, 3,000,000 bytes becomes 3,524,288 / 1,048,576, which shows "3 MB".
        Find<TextBlock>("DownloadSize").Text = payloadBytes > 0L
            ? ((payloadBytes + (512L * 1024L)) / (1024L * 1024L)).ToString() + " MB to install"
            : "";

        Find<Button>("Minimize").Click += delegate { Window.WindowState = WindowState.Minimized; };
        Find<Button>("Close").Click += delegate { HandleClose(); };
        Find<Button>("Browse").Click += Browse;
        // Back works only on pages 1 and 2; once the install starts, there is no way back.
        Find<Button>("Back").Click += delegate { if (!installing && page > 0 && page < 3) ShowPage(page - 1); };
        Find<Button>("Install").Click += PrimaryAction;
        Find<Grid>("DragArea").MouseLeftButtonDown += delegate { Window.DragMove(); };
        Find<Hyperlink>("SiteLink").Click += delegate { OpenLink("https://vendor-site.example"); };
        Find<Hyperlink>("TermsLink").Click += delegate { OpenLink(TermsUrl); };
        Find<Hyperlink>("PrivacyLink").Click += delegate { OpenLink(PrivacyUrl); };
        // Install stays disabled on the review page until the agreement box is ticked; ShowPage
        // applies the same rule when page 2 opens.
        Find<CheckBox>("Agree").Click += delegate { Find<Button>("Install").IsEnabled = Find<CheckBox>("Agree").IsChecked == true; };
        Find<TextBox>("Folder").TextChanged += delegate { UpdateFreeSpace(); };
        Find<TextBox>("Folder").GotKeyboardFocus += delegate
        {
            Border border = Find<Border>("FolderBorder");
            if (border != null) { border.BorderBrush = Brush(AccentHex); border.Background = Brush("#141522"); }
        };
        Find<TextBox>("Folder").LostKeyboardFocus += delegate
        {
            Border border = Find<Border>("FolderBorder");
            if (border != null) { border.BorderBrush = Brush("#232532"); border.Background = Brush("#111219"); }
        };
        // Closing is cancelled during an install. After a successful install with launch-after
        // set, any close path starts the app first.
        Window.Closing += delegate(object sender, CancelEventArgs e)
        {
            if (installing) e.Cancel = true;
            else if (page == 4 && choices != null && choices.LaunchAfter) EnsureAppLaunched();
        };
        // Closed repeats the launch check. The appLaunched flag keeps this from starting a second
        // copy after Closing already did.
        Window.Closed += delegate
        {
            if (completion != null) completion.Stop();
            if (page == 4 && choices != null && choices.LaunchAfter) EnsureAppLaunched();
        };
        Window.Loaded += delegate { Animate(Find<Grid>("Root")); };
        UpdateFreeSpace();
        ShowPage(0);
    }

    /// <summary>
    /// Returns null when the name is missing or has another type. Only some callers check for null,
    /// and the rest assume the XAML defines the element.
    /// </summary>
    internal T Find<T>(string name) where T : class
    {
        return Window.FindName(name) as T;
    }

    /// <summary>
    /// Parses a hex colour string into a new brush on every call; nothing is cached.
    /// </summary>
    private static SolidColorBrush Brush(string color)
    {
        return (SolidColorBrush)new BrushConverter().ConvertFromString(color);
    }

    /// <summary>
    /// Shell execution hands the URL to the default browser. Any failure is ignored.
    /// </summary>
    private static void OpenLink(string url)
    {
        try
        {
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = url;
            psi.UseShellExecute = true;
            Process.Start(psi);
        }
        catch { }
    }

    /// <summary>
    /// Replays an entrance effect: opacity fades in over 240 ms while a new TranslateTransform
    /// moves the element up from 8 px below. It replaces any existing RenderTransform.
    /// </summary>
    private static void Animate(FrameworkElement element)
    {
        if (element == null) return;
        element.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0d, 1d, TimeSpan.FromMilliseconds(240d)));
        TranslateTransform transform = new TranslateTransform();
        element.RenderTransform = transform;
        DoubleAnimation rise = new DoubleAnimation(8d, 0d, TimeSpan.FromMilliseconds(280d));
        // CubicEase has no constructor arguments, so the easing mode is set on the instance.
        CubicEase ease = new CubicEase();
        ease.EasingMode = EasingMode.EaseOut;
        rise.EasingFunction = ease;
        transform.BeginAnimation(TranslateTransform.YProperty, rise);
    }

    private void UpdateFreeSpace()
    {
        TextBlock free = Find<TextBlock>("FreeSpace");
        if (free == null) return;
        free.Text = "";

        try
        {
            string folder = Find<TextBox>("Folder").Text.Trim();
            // Relative or very short text leaves the label empty instead of resolving against the
            // installer's working directory.
            if (folder.Length < 2 || !Path.IsPathRooted(folder)) return;
            string root = Path.GetPathRoot(Path.GetFullPath(folder));
            DriveInfo drive = new DriveInfo(root);
            if (!drive.IsReady) return;
            // Free bytes are divided by 2^30, so 53,687,091,200 bytes shows "50.0 GB free on C:"
            // once the trailing backslash is trimmed.
            free.Text = (drive.AvailableFreeSpace / 1073741824d).ToString("0.0") + " GB free on " + root.TrimEnd('\\');
        }
        catch { }
    }

    /// <summary>
    /// Paints the four step indicators. Indices below step are done, the one equal to step is
    /// current, and the rest are pending. Step 4 marks all four done with none current.
    /// </summary>
    private void SetStep(int step)
    {
        for (int index = 0; index < 4; index++)
        {
            Border border = Find<Border>("Dot" + index);
            FrameworkElement tick = Find<FrameworkElement>("Tick" + index);
            Ellipse pip = Find<Ellipse>("Pip" + index);
            TextBlock label = Find<TextBlock>("Label" + index);
            Border line = Find<Border>("Line" + index);
            bool done = index < step;
            bool current = index == step;

            border.Background = done ? Brush(AccentHex) : Brushes.Transparent;
            border.BorderBrush = done ? Brush(AccentHex) : current ? Brush("#A99BFF") : Brush("#4B4F6A");
            tick.Visibility = done ? Visibility.Visible : Visibility.Collapsed;
            pip.Visibility = current ? Visibility.Visible : Visibility.Collapsed;
            label.Foreground = current ? Brush("#FFFFFF") : done ? Brush("#D5D3EE") : Brush("#6E7188");
            label.FontWeight = current ? FontWeights.SemiBold : FontWeights.Normal;
            // Connector lines are optional, so a missing one is skipped; the dots, ticks, pips and
            // labels must exist.
            if (line != null) line.Background = done ? Brush(AccentHex) : Brush("#2A2C3F");
        }
    }

    private void SetNote(string text, string color)
    {
        TextBlock note = Find<TextBlock>("Note");
        note.Text = text;
        note.Foreground = Brush(color);
    }

    /// <summary>
    /// Shows one page, updates the step bar and resets the buttons and note. Pages 3 to 5 all map
    /// to the shared progress panel, which Finish restyles for success or failure.
    /// </summary>
    private void ShowPage(int target)
    {
        page = target;
        // The second array lists each distinct panel once, so all four are hidden before one is
        // shown.
        string[] pages = { "PageLocation", "PageOptions", "PageReview", "ProgressPage", "ProgressPage", "ProgressPage" };
        foreach (string name in new[] { "PageLocation", "PageOptions", "PageReview", "ProgressPage" })
            Find<FrameworkElement>(name).Visibility = Visibility.Collapsed;

        FrameworkElement visible = Find<FrameworkElement>(pages[target]);
        visible.Visibility = Visibility.Visible;
        Animate(visible);
        SetStep(target < 3 ? target : target == 3 ? 3 : 4);

        Button back = Find<Button>("Back");
        Button install = Find<Button>("Install");
        back.Visibility = target > 0 && target < 3 ? Visibility.Visible : Visibility.Collapsed;
        install.IsEnabled = true;
        SetNote(DefaultNote, "#6E7188");

        if (target == 0 || target == 1)
            install.Content = "Continue";
        if (target == 2)
        {
            install.Content = "Install";
            // Entering review re-applies the agreement rule and copies the current folder and
            // shortcut choices into the summary.
            install.IsEnabled = Find<CheckBox>("Agree").IsChecked == true;
            Find<TextBlock>("SumDest").Text = Find<TextBox>("Folder").Text.Trim();
            bool desktop = Find<CheckBox>("Desktop").IsChecked == true;
            bool startMenu = Find<CheckBox>("StartMenu").IsChecked == true;
            Find<TextBlock>("SumShort").Text = desktop && startMenu ? "Desktop and Start menu" : desktop ? "Desktop" : startMenu ? "Start menu" : "None";
            Find<TextBlock>("SumVer").Text = "v" + AppVersion;
        }
    }

    /// <summary>
    /// Uses the modern folder picker when it is available. The Windows Forms dialog is used only
    /// when that picker is unavailable, so a null result while it is available counts as no
    /// selection.
    /// </summary>
    private void Browse(object sender, RoutedEventArgs e)
    {
        IntPtr owner = new System.Windows.Interop.WindowInteropHelper(Window).Handle;
        string current = Find<TextBox>("Folder").Text;
        string selectedPath = ModernFolderPicker.Pick(owner, "Choose where to install Torvilin Tweaks", current);
        if (selectedPath == null && !ModernFolderPicker.Available)
        {
            using (System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                dialog.Description = "Choose where to install Torvilin Tweaks";
                if (Directory.Exists(current)) dialog.SelectedPath = current;
                // DialogOwner wraps the WPF window handle so the Forms dialog is modal to the
                // wizard.
                if (dialog.ShowDialog(new DialogOwner(owner)) == System.Windows.Forms.DialogResult.OK)
                    selectedPath = dialog.SelectedPath;
            }
        }
        if (!string.IsNullOrEmpty(selectedPath))
        {
            // TrimEnd makes "D:\Apps\" yield the leaf "Apps". A non-empty folder that is neither
            // named "Torvilin Tweaks" nor holds the exe gets a subfolder added, so "D:\Apps"
            // becomes "D:\Apps\Torvilin Tweaks".
            string leaf = Path.GetFileName(selectedPath.TrimEnd(Path.DirectorySeparatorChar));
            if (!string.Equals(leaf, "Torvilin Tweaks", StringComparison.OrdinalIgnoreCase) &&
                Directory.Exists(selectedPath) &&
                Directory.GetFileSystemEntries(selectedPath).Length > 0 &&
                !File.Exists(Path.Combine(selectedPath, "torvilin-tweaks.exe")))
                selectedPath = Path.Combine(selectedPath, "Torvilin Tweaks");
            Find<TextBox>("Folder").Text = selectedPath;
        }
    }

    /// <summary>
    /// Ignored while installing. Otherwise it honours launch-after on the success page before
    /// closing.
    /// </summary>
    private void HandleClose()
    {
        if (installing)
            return;
        if (page == 4 && choices != null && choices.LaunchAfter)
            EnsureAppLaunched();
        Window.Close();
    }

    /// <summary>
    /// Starts the installed app only if its exe exists and no instance is running. Either way it
    /// marks the app as launched, so later calls do nothing.
    /// </summary>
    private void EnsureAppLaunched()
    {
        if (appLaunched)
            return;
        try
        {
            if (choices != null && !string.IsNullOrEmpty(choices.Destination))
            {
                string exePath = Path.Combine(choices.Destination, "torvilin-tweaks.exe");
                if (File.Exists(exePath))
                {
                    if (Process.GetProcessesByName("torvilin-tweaks").Length == 0)
                    {
                        ProcessStartInfo psi = new ProcessStartInfo();
                        psi.FileName = exePath;
                        psi.WorkingDirectory = choices.Destination;
                        psi.UseShellExecute = true;
                        Process.Start(psi);
                    }
                    // The flag stays false when the exe is missing or Process.Start throws, so a
                    // later caller can try again.
                    appLaunched = true;
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// The one main button does the current page's action: launch on success, reset on failure,
    /// advance on pages 0 and 1, and install on page 2.
    /// </summary>
    private void PrimaryAction(object sender, RoutedEventArgs e)
    {
        if (installing)
            return;

        if (page == 4)
        {
            if (completion != null) completion.Stop();
            appLaunched = false;
            // Clearing the flag and forcing LaunchAfter makes this click start the app even if
            // launch-after was unchecked. The Closing handler then finds it already launched.
            choices.LaunchAfter = true;
            EnsureAppLaunched();
            Window.Close();
            return;
        }

        if (page == 5)
        {
            Reset();
            return;
        }

        if (page == 1)
        {
            ShowPage(2);
            return;
        }

        // Leaving page 0 requires a destination the engine accepts and the app not running. Any
        // exception message is shown in the note and the page stays put.
        if (page == 0)
        {
            try
            {
                InstallEngine.ValidDestination(Find<TextBox>("Folder").Text);
                if (Process.GetProcessesByName("torvilin-tweaks").Length > 0)
                    throw new InvalidOperationException("Please close Torvilin Tweaks before continuing.");
            }
            catch (Exception exception)
            {
                SetNote(exception.Message, "#F0A0A7");
                return;
            }
            ShowPage(1);
            return;
        }

        // The destination is validated again here because the folder text may have changed after
        // page 0.
        string destination;
        try
        {
            destination = InstallEngine.ValidDestination(Find<TextBox>("Folder").Text);
            string existing = InstallEngine.GetExistingInstallPath();
            choices = new InstallChoices
            {
                Destination = destination,
                ExistingPath = existing,
                DesktopShortcut = Find<CheckBox>("Desktop").IsChecked == true,
                StartMenuShortcut = Find<CheckBox>("StartMenu").IsChecked == true,
                LaunchAfter = Find<CheckBox>("Launch").IsChecked == true,
            };
        }
        catch (Exception exception)
        {
            SetNote(exception.Message, "#F0A0A7");
            return;
        }

        // installing is set before the UI changes so Back, Close and the main button all refuse
        // input until Finish clears it.
        installing = true;
        ShowPage(3);
        Find<Button>("Install").IsEnabled = Find<Button>("Close").IsEnabled = false;
        Find<Button>("Install").Content = "Installing…";
        Find<TextBlock>("Status").Text = "Installing Torvilin Tweaks…";
        Find<TextBlock>("Details").Text = "This should only take a few moments.";
        SetNote("Installation takes only a few seconds.", "#6E7188");
        Find<Border>("StateBadge").Background = Brush("#167C6EF7");
        Find<Border>("StateBadge").BorderBrush = Brush("#4A428F");
        Find<TextBlock>("StateIcon").Text = "\uE896";
        Find<TextBlock>("StateIcon").Foreground = Brush("#B0A3FF");
        Find<Border>("ProgressTrack").Visibility = Visibility.Visible;
        DoubleAnimation indeterminate = new DoubleAnimation(-150d, 300d, TimeSpan.FromSeconds(1.5));
        indeterminate.RepeatBehavior = RepeatBehavior.Forever;
        Find<TranslateTransform>("ProgressMotion").BeginAnimation(TranslateTransform.XProperty, indeterminate);
        // The install runs off the UI thread. Status messages and the final result are posted back
        // with BeginInvoke, since controls can be touched only on the Dispatcher thread.
        ThreadPool.QueueUserWorkItem(delegate
        {
            InstallResult result = InstallEngine.RunInstall(choices, delegate(string message)
            {
                Window.Dispatcher.BeginInvoke(new Action(delegate { Find<TextBlock>("Status").Text = message; }));
            });
            Window.Dispatcher.BeginInvoke(new Action(delegate { Finish(result); }));
        });
    }

    /// <summary>
    /// Runs on the UI thread after the worker ends. It stops the progress animation and re-enables
    /// the buttons, then shows the failure state (page 5) or the success state (page 4).
    /// </summary>
    private void Finish(InstallResult result)
    {
        installing = false;
        Find<TranslateTransform>("ProgressMotion").BeginAnimation(TranslateTransform.XProperty, null);
        Find<Border>("ProgressTrack").Visibility = Visibility.Collapsed;
        Find<Button>("Install").IsEnabled = Find<Button>("Close").IsEnabled = true;

        // Any non-zero code is a failure. The step bar stays at step 3 and the code is shown in
        // the details text.
        if (result.Code != 0)
        {
            page = 5;
            SetStep(3);
            Find<Border>("StateBadge").Background = Brush("#2D1418");
            Find<Border>("StateBadge").BorderBrush = Brush("#F43F5E");
            Find<TextBlock>("StateIcon").Text = "\uE783";
            Find<TextBlock>("StateIcon").Foreground = Brush("#FB7185");
            Find<TextBlock>("Status").Text = "Setup didn't finish";
            Find<TextBlock>("Details").Text = "Your existing data and settings were kept. Check the folder and try again. (Code " + result.Code + ")";
            SetNote("No changes were saved.", "#FB7185");
            Find<Button>("Install").Content = "Try again";
            Animate(Find<StackPanel>("ProgressPage"));
            return;
        }

        page = 4;
        SetStep(4);
        // Shortcuts are applied only after a successful install, so a failed run leaves them
        // untouched.
        InstallEngine.ApplyShortcutChoices(choices);
        Find<Border>("StateBadge").Background = Brush("#102A1E");
        Find<Border>("StateBadge").BorderBrush = Brush("#10B981");
        Find<TextBlock>("StateIcon").Text = "\uE73E";
        Find<TextBlock>("StateIcon").Foreground = Brush("#34D399");
        Find<TextBlock>("Status").Text = "Torvilin Tweaks is ready";
        Find<TextBlock>("Details").Text = "Installed to " + choices.Destination;
        Find<Button>("Install").Content = "Launch Torvilin Tweaks";
        Find<Button>("Install").MinWidth = 190d;
        // With launch-after set, a 2.2 second timer launches the app and closes the window unless
        // the user clicks or closes first.
        if (choices.LaunchAfter)
        {
            SetNote("Opening Torvilin Tweaks…", "#34D399");
            completion = new DispatcherTimer();
            completion.Interval = TimeSpan.FromMilliseconds(2200d);
            completion.Tick += delegate
            {
                completion.Stop();
                EnsureAppLaunched();
                Window.Close();
            };
            completion.Start();
        }
        else
        {
            SetNote("Installation complete.", "#9598A9");
        }
        Animate(Find<StackPanel>("ProgressPage"));
    }

    /// <summary>
    /// Restores the button width that the success state widens to 190 and returns to the first page
    /// for another try.
    /// </summary>
    private void Reset()
    {
        Find<Button>("Install").MinWidth = 124d;
        Find<Border>("ProgressTrack").Visibility = Visibility.Visible;
        ShowPage(0);
    }

    /// <summary>
    /// Adapts a raw window handle to the Windows Forms owner interface for ShowDialog.
    /// </summary>
    private sealed class DialogOwner : System.Windows.Forms.IWin32Window
    {
        private readonly IntPtr handle;
        internal DialogOwner(IntPtr handle) { this.handle = handle; }
        public IntPtr Handle { get { return handle; } }
    }
}
