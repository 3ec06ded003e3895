/*
 * Drives the app window: a setup view collects the Entra tenant, client and certificate details
 * plus the AD share-scan limits, and a workspace offers SharePoint, Active Directory and Report
 * tabs. Settings live on disk through AppSettings and are reloaded before each job, so discovery,
 * permission scans and AD audits use saved values rather than whatever is typed in the boxes. Each
 * job replaces its own CancellationTokenSource, disables its buttons, shows a busy bar and the
 * shared wait cursor, and awaits a service that writes into the local database. It then re-reads
 * the database into the grids. Export turns the chosen or latest SharePoint and AD runs into HTML
 * and merges them into one file.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ConnectAudit.Storage;

namespace ConnectAudit.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Bounds and defaults for the two AD share-scan settings. The XAML labels "0–8" and "1–5000"
    /// repeat these numbers, so changing a bound means changing the label text as well.
    /// </summary>
    private const int DefaultAdShareDepth = 3;
    private const int DefaultAdShareFolderCap = 300;
    private const int MinAdShareDepth = 0;
    private const int MaxAdShareDepth = 8;
    private const int MinAdShareFolderCap = 1;
    private const int MaxAdShareFolderCap = 5000;

    /// <summary>
    /// Set once in MainWindow_OnLoaded from the application base directory, then used by every
    /// database call in the window.
    /// </summary>
    private string _databasePath = "";
    /// <summary>
    /// Both collections become grid sources in the constructor and are refilled in place with Clear
    /// and Add, so the grids update without rebinding.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<LibraryInventoryRow> _libraryRows = new();
    private readonly System.Collections.ObjectModel.ObservableCollection<OuSelectableRow> _ouRows = new();
    /// <summary>
    /// Chosen through Browse; export refuses to start while this is null or blank.
    /// </summary>
    private string? _exportPath;
    /// <summary>
    /// One token source per kind of job. Starting a job cancels and disposes the previous source of
    /// the same kind and creates a new one, so each run gets a fresh token.
    /// </summary>
    private CancellationTokenSource? _discoverCts;
    private CancellationTokenSource? _auditCts;
    private CancellationTokenSource? _adAuditCts;
    private CancellationTokenSource? _ouScanCts;
    /// <summary>
    /// Starts as unavailable, with a placeholder message, until
    /// RefreshActiveDirectoryCapabilityAsync replaces it, so AD actions stay blocked until
    /// detection finishes.
    /// </summary>
    private ActiveDirectoryAuditService.Capability _adCapability = new(false, "Checking Active Directory availability...", -1, false);

    /// <summary>Themed UI color, with an RGB fallback when the resource is missing.</summary>
    private Brush ThemeBrush(string key, byte fallbackR, byte fallbackG, byte fallbackB)
    {
        // TryFindResource searches the element tree and the application resources. A resource
        // under the key that is not a Brush counts as missing, and the fallback color is built
        // instead.
        if (TryFindResource(key) is Brush b)
        {
            return b;
        }

        return new SolidColorBrush(System.Windows.Media.Color.FromRgb(fallbackR, fallbackG, fallbackB));
    }

    /// <summary>
    /// Counts overlapping busy operations so the wait cursor stays while at least one runs. Running
    /// discovery and an AD audit together gives depth 2, and the cursor clears only when both have
    /// popped back to 0.
    /// </summary>
    private int _uiBusyDepth;

    private void PushUiBusy()
    {
        _uiBusyDepth++;
        if (_uiBusyDepth == 1)
        {
            Mouse.OverrideCursor = Cursors.Wait;
        }
    }

    private void PopUiBusy()
    {
        // Clamped at zero so an extra pop cannot leave the count at -1; otherwise the next push
        // would bring it only to 0 and never set the wait cursor.
        _uiBusyDepth = Math.Max(0, _uiBusyDepth - 1);
        if (_uiBusyDepth == 0)
        {
            Mouse.OverrideCursor = null;
        }
    }

    /// <summary>
    /// Collapses the bar rather than hiding it, so an idle bar takes no layout space. The
    /// indeterminate animation runs only while the bar is visible.
    /// </summary>
    private static void SetBusyLine(System.Windows.Controls.ProgressBar bar, bool busy)
    {
        if (busy)
        {
            bar.Visibility = Visibility.Visible;
            bar.IsIndeterminate = true;
        }
        else
        {
            bar.IsIndeterminate = false;
            bar.Visibility = Visibility.Collapsed;
        }
    }

    public MainWindow()
    {
        InitializeComponent();
        // Bound once here; later refreshes only clear and refill these collections.
        LibraryGrid.ItemsSource = _libraryRows;
        OuGrid.ItemsSource = _ouRows;
    }

    private void MainWindow_OnLoaded(object sender, RoutedEventArgs e)
    {
        // The database lives under the application base directory. The path is kept even if
        // creation fails, so Open data folder and Test database can still use it.
        _databasePath = AuditDatabase.GetDefaultDatabasePath(AppContext.BaseDirectory);
        try
        {
            AuditDatabase.EnsureCreated(_databasePath);
            DatabasePathBox.Text = _databasePath;
            DbStatusText.Text = "Database ready.";
            DbStatusText.Foreground = ThemeBrush("StatusSuccessBrush", 5, 150, 105);
        }
        catch (Exception ex)
        {
            // A database failure is shown in the status line but does not stop settings from
            // loading or the view from being chosen.
            DatabasePathBox.Text = _databasePath;
            DbStatusText.Text = ex.Message;
            DbStatusText.Foreground = ThemeBrush("StatusErrorBrush", 220, 38, 38);
        }

        var settings = AppSettings.Load();
        ApplySettingsToFields(settings);
        // A saved SetupCompleted flag goes straight to the workspace. A first run lands on setup
        // with the Back bar hidden, so the user has to save a configuration to get past it.
        if (settings.SetupCompleted)
        {
            ShowWorkspaceView();
        }
        else
        {
            ShowSetupView(fromSettings: false);
        }
        // Started without awaiting so window load is not held up by AD detection; the result
        // arrives later through ApplyActiveDirectoryCapabilityUi.
        _ = RefreshActiveDirectoryCapabilityAsync();
    }

    private void ApplySettingsToFields(AppSettings settings)
    {
        TenantIdBox.Text = settings.TenantId;
        ClientIdBox.Text = settings.ClientId;
        ThumbprintBox.Text = settings.CertificateThumbprint;
        // Stored numbers pass the same range check, so a stored depth of 20 shows as 3 rather than
        // as an out-of-range value.
        AdShareDepthBox.Text = NormalizeAdShareDepth(settings.AdShareScanMaxDepth).ToString(CultureInfo.InvariantCulture);
        AdShareFolderCapBox.Text = NormalizeAdShareFolderCap(settings.AdShareScanMaxSubfoldersPerShare).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Out-of-range values fall back to the default instead of being clamped: 9 becomes 3, not 8,
    /// while 0 stays 0 because both bounds are inclusive.
    /// </summary>
    private static int NormalizeAdShareDepth(int value)
        => value is >= MinAdShareDepth and <= MaxAdShareDepth ? value : DefaultAdShareDepth;

    /// <summary>
    /// Same rule for the per-share folder cap: 0 or 6000 become 300, and any value from 1 to 5000
    /// is kept.
    /// </summary>
    private static int NormalizeAdShareFolderCap(int value)
        => value is >= MinAdShareFolderCap and <= MaxAdShareFolderCap ? value : DefaultAdShareFolderCap;

    /// <summary>
    /// Strict counterpart of the Normalize methods, used by Save configuration: it reports the
    /// first problem instead of correcting it. The out values are meaningful only when it returns
    /// true, because a failed parse leaves 0 in the out value in place of the default.
    /// </summary>
    private bool TryGetAdShareScanSettingsFromUi(out int depth, out int folderCap, out string? validationError)
    {
        depth = DefaultAdShareDepth;
        folderCap = DefaultAdShareFolderCap;
        validationError = null;

        // Checks run in this order: depth parse, depth range, cap parse, cap range. The first
        // failure wins, so with both boxes wrong only the depth message appears. Text is trimmed,
        // so " 4 " is accepted.
        if (!int.TryParse(AdShareDepthBox.Text.Trim(), out depth))
        {
            validationError = "Subfolder depth must be a whole number.";
            return false;
        }

        if (depth is < MinAdShareDepth or > MaxAdShareDepth)
        {
            validationError = $"Subfolder depth must be between {MinAdShareDepth} and {MaxAdShareDepth}.";
            return false;
        }

        if (!int.TryParse(AdShareFolderCapBox.Text.Trim(), out folderCap))
        {
            validationError = "Folder cap per share must be a whole number.";
            return false;
        }

        if (folderCap is < MinAdShareFolderCap or > MaxAdShareFolderCap)
        {
            validationError = $"Folder cap per share must be between {MinAdShareFolderCap} and {MaxAdShareFolderCap}.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Fills the PEM box and status line from the local certificate stores. A typed thumbprint that
    /// resolves takes priority. Otherwise the app-generated certificate, if one exists, is adopted:
    /// its thumbprint replaces the box and is saved to disk at once, without marking setup
    /// complete. If neither is found, the status explains what is missing and the PEM box stays
    /// empty.
    /// </summary>
    private void RefreshEntraCertificateUi()
    {
        // Cleared first so a PEM left over from an earlier thumbprint never sits next to a new
        // status.
        EntraCertStatusText.Text = "";
        DevCertPemTextBox.Text = "";
        var thumb = ThumbprintBox.Text.Trim();
        if (!string.IsNullOrEmpty(thumb))
        {
            // The found certificate is disposed when the method leaves; only its PEM text is kept
            // in the box.
            using var byThumb = CertificateHelper.FindByThumbprint(thumb);
            if (byThumb is not null)
            {
                DevCertPemTextBox.Text = LocalCertificateFactory.ToPublicKeyPem(byThumb);
                EntraCertStatusText.Text =
                    "Certificate found for the thumbprint above. PEM is shown for upload to Entra (Certificates & secrets → Certificates).";
                EntraCertStatusText.Foreground = ThemeBrush("StatusSuccessBrush", 5, 150, 105);
                return;
            }
        }

        using var dev = CertificateHelper.FindAppGeneratedCertificate();
        if (dev is not null)
        {
            ThumbprintBox.Text = dev.Thumbprint;
            DevCertPemTextBox.Text = LocalCertificateFactory.ToPublicKeyPem(dev);
            SaveCurrentFieldsToDisk(markSetupCompleted: false);
            EntraCertStatusText.Text =
                "Found the Connect Audit dev certificate already in Personal (Current user or Local machine). Thumbprint was filled in.";
            EntraCertStatusText.Foreground = ThemeBrush("StatusMutedBrush", 100, 116, 139);
            return;
        }

        EntraCertStatusText.Text = string.IsNullOrEmpty(thumb)
            ? "Enter a thumbprint or use Generate dev certificate."
            : "Thumbprint not found in the certificate store. Generate a dev certificate or correct the thumbprint.";
        EntraCertStatusText.Foreground = ThemeBrush("StatusMutedBrush", 100, 116, 139);
    }

    /// <summary>
    /// Three gates must all pass before anything is created: the confirmation box, a non-empty
    /// password from the prompt, and a target file from the save dialog. Cancelling any of them
    /// returns with the stores and settings unchanged.
    /// </summary>
    private void GenerateDevCertificateButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(
                "This creates a self-signed certificate for development only (subject CN=ConnectAudit-Graph-AppOnly). It is imported into Current user → Personal and you save a password-protected .pfx backup. Any previous Connect Audit dev certificate in Current user → Personal is removed first.\n\nFor production, use certificates from your organization.\n\nContinue?",
                "Generate dev certificate",
                MessageBoxButton.OKCancel,
                MessageBoxImage.Information) != MessageBoxResult.OK)
        {
            return;
        }

        var dialog = new PasswordPromptWindow
        {
            Owner = this
        };
        if (dialog.ShowDialog() != true || string.IsNullOrEmpty(dialog.Password))
        {
            return;
        }

        var save = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "PFX (*.pfx)|*.pfx|All files (*.*)|*.*",
            DefaultExt = ".pfx",
            FileName = "ConnectAudit-Graph-AppOnly.pfx"
        };
        if (save.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // The PFX bytes are written before the certificate is imported, so a failed write
            // jumps to the catch below before the Current user store is touched.
            var (pfxBytes, cert) = LocalCertificateFactory.CreateAndPersist(dialog.Password);
            try
            {
                File.WriteAllBytes(save.FileName, pfxBytes);
                CertificateHelper.AddToCurrentUserMy(cert);

                // The new thumbprint is saved at once, so the stored settings point at this
                // certificate even if Save configuration is never pressed; setup is not marked
                // complete.
                ThumbprintBox.Text = cert.Thumbprint;
                DevCertPemTextBox.Text = LocalCertificateFactory.ToPublicKeyPem(cert);
                SaveCurrentFieldsToDisk(markSetupCompleted: false);
                EntraCertStatusText.Text =
                    "Certificate saved to \"" + save.FileName +
                    "\" and imported into Personal (Current user). Copy the PEM above into Entra.";
                EntraCertStatusText.Foreground = ThemeBrush("StatusSuccessBrush", 5, 150, 105);
            }
            finally
            {
                // Only this certificate handle is released here; the thumbprint and PEM text
                // already copied into the boxes do not depend on it.
                cert.Dispose();
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Certificate generation failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void CopyDevCertPemButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Trimmed, so a box holding only whitespace counts as empty and nothing is copied.
        var pem = DevCertPemTextBox.Text.Trim();
        if (string.IsNullOrEmpty(pem))
        {
            MessageBox.Show("No PEM to copy yet.", "Connect Audit", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Clipboard access can throw; the failure is shown in a message box and the status line is
        // left as it was.
        try
        {
            Clipboard.SetText(pem);
            EntraCertStatusText.Text = "PEM copied to the clipboard.";
            EntraCertStatusText.Foreground = ThemeBrush("StatusSuccessBrush", 5, 150, 105);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Copy failed", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Loads the saved settings first and overwrites only the fields on the setup form, so other
    /// stored values survive. Non-numeric or out-of-range share-scan text is replaced by the
    /// default without any message: "abc" and "20" both store depth 3. Passing false never clears
    /// an existing SetupCompleted flag; it leaves the flag as stored.
    /// </summary>
    private void SaveCurrentFieldsToDisk(bool markSetupCompleted)
    {
        var current = AppSettings.Load();
        current.TenantId = TenantIdBox.Text.Trim();
        current.ClientId = ClientIdBox.Text.Trim();
        current.CertificateThumbprint = ThumbprintBox.Text.Trim();
        current.AdShareScanMaxDepth = NormalizeAdShareDepth(
            int.TryParse(AdShareDepthBox.Text.Trim(), out var depthValue) ? depthValue : DefaultAdShareDepth);
        current.AdShareScanMaxSubfoldersPerShare = NormalizeAdShareFolderCap(
            int.TryParse(AdShareFolderCapBox.Text.Trim(), out var folderCapValue) ? folderCapValue : DefaultAdShareFolderCap);
        if (markSetupCompleted)
        {
            current.SetupCompleted = true;
        }

        current.Save();
    }

    /// <summary>
    /// Reads the saved file, not the text boxes, so Discover turns on only for credentials that
    /// were actually saved. Whitespace-only values count as missing.
    /// </summary>
    private static bool HasSavedCredentials()
    {
        var settings = AppSettings.Load();
        return !string.IsNullOrWhiteSpace(settings.TenantId)
               && !string.IsNullOrWhiteSpace(settings.ClientId)
               && !string.IsNullOrWhiteSpace(settings.CertificateThumbprint);
    }

    /// <summary>
    /// Discover stays off while discovery or a permission scan runs; a busy bar is shown exactly
    /// while its job runs, so a job that ends first cannot turn Discover on under the other.
    /// </summary>
    private void UpdateDiscoverButtonEnabled()
        => DiscoverButton.IsEnabled = HasSavedCredentials()
                                      && DiscoverBusyBar.Visibility != Visibility.Visible
                                      && AuditBusyBar.Visibility != Visibility.Visible;

    /// <summary>
    /// Both audit buttons need saved credentials and at least one scannable row in the library
    /// grid; red skipped-site rows alone leave them off. They also stay off while a permission
    /// scan runs, even when a discovery ends during it.
    /// </summary>
    private void UpdateAuditButtonsEnabled()
    {
        var canScan = HasSavedCredentials() && _libraryRows.Any(r => r.IsScannable)
                      && AuditBusyBar.Visibility != Visibility.Visible;
        AuditAllButton.IsEnabled = canScan;
        AuditSelectedButton.IsEnabled = canScan;
    }

    /// <summary>
    /// Scan OUs follows AD availability; the two audit buttons also need rows in the OU grid.
    /// </summary>
    private void UpdateAdAuditButtonsEnabled()
    {
        ScanOusButton.IsEnabled = _adCapability.IsAvailable;
        var canAudit = _adCapability.IsAvailable && _ouRows.Count > 0;
        RunAdAuditAllButton.IsEnabled = canAudit;
        RunAdAuditSelectedButton.IsEnabled = canAudit;
    }

    /// <summary>
    /// SharePoint counterpart of ApplyActiveDirectoryCapabilityUi for the Report tab. SharePoint is
    /// available when saved credentials exist or the database already holds an audit run. Unlike
    /// the AD checkbox it is only unticked when unavailable, never re-ticked, so a tick the user
    /// cleared stays cleared and an AD-only export remains possible. With credentials but no run,
    /// the box stays enabled and the export's own "No SharePoint audit runs yet" message explains.
    /// </summary>
    private void ApplySharePointReportAvailabilityUi()
    {
        bool hasRun;
        try
        {
            hasRun = AuditRepository.GetLatestAuditRunId(_databasePath) is not null;
        }
        catch
        {
            // An unreadable database counts as holding no run; the export reports its own error.
            hasRun = false;
        }

        var available = HasSavedCredentials() || hasRun;
        ReportIncludeSharePointCheckBox.IsEnabled = available;
        if (!available)
        {
            ReportIncludeSharePointCheckBox.IsChecked = false;
        }
    }

    /// <summary>
    /// Opened from Settings, it shows the Back bar and reloads the fields from disk, which discards
    /// unsaved edits. On first run the bar stays hidden and the fields keep what the Loaded handler
    /// set.
    /// </summary>
    private void ShowSetupView(bool fromSettings)
    {
        SetupViewPanel.Visibility = Visibility.Visible;
        WorkspaceViewPanel.Visibility = Visibility.Collapsed;
        SetupBottomBar.Visibility = fromSettings ? Visibility.Visible : Visibility.Collapsed;

        if (fromSettings)
        {
            ApplySettingsToFields(AppSettings.Load());
        }

        RefreshEntraCertificateUi();
    }

    /// <summary>
    /// Each time the workspace appears, both grids are refilled from the database. Every button
    /// state, plus the report and AD availability UI, is recomputed, so changes made in setup take
    /// effect here.
    /// </summary>
    private void ShowWorkspaceView()
    {
        SetupViewPanel.Visibility = Visibility.Collapsed;
        WorkspaceViewPanel.Visibility = Visibility.Visible;
        RefreshLibraryGridFromDb();
        RefreshOuGridFromDb();
        UpdateAuditButtonsEnabled();
        UpdateAdAuditButtonsEnabled();
        UpdateDiscoverButtonEnabled();
        ApplySharePointReportAvailabilityUi();
        ApplyActiveDirectoryCapabilityUi(_adCapability);
    }

    private void OpenSettingsButton_OnClick(object sender, RoutedEventArgs e)
        => ShowSetupView(fromSettings: true);

    private void EntraHelpButton_OnClick(object sender, RoutedEventArgs e)
    {
        var dialog = new EntraHelpWindow
        {
            Owner = this
        };
        dialog.ShowDialog();
    }

    private void BackToWorkspaceButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Reloading before the switch drops unsaved edits in the setup fields, so the form again
        // matches what is stored.
        ApplySettingsToFields(AppSettings.Load());
        ShowWorkspaceView();
    }

    private void OpenDataFolderButton_OnClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // Directory of the database file. An empty result, as with an empty path, ends the
            // handler without opening anything.
            var folder = System.IO.Path.GetDirectoryName(_databasePath);
            if (string.IsNullOrEmpty(folder))
            {
                return;
            }

            // The folder is created first so the shell has something to open even before the
            // database exists. UseShellExecute must be true to open a folder path, because .NET
            // defaults it to false.
            Directory.CreateDirectory(folder);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = folder,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Connect Audit", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void TestDbButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Runs synchronously on the UI thread. The button is disabled for the duration and
        // re-enabled in finally, whatever the outcome.
        TestDbButton.IsEnabled = false;
        DbStatusText.Text = "Checking…";
        try
        {
            AuditDatabase.EnsureCreated(_databasePath);
            // Creation runs before validation, so a missing database is made first and then
            // checked. The returned message is shown either way, colored by the ok flag.
            var (ok, message) = AuditRepository.ValidateSchema(_databasePath);
            DbStatusText.Text = message;
            DbStatusText.Foreground = ok ? ThemeBrush("StatusSuccessBrush", 5, 150, 105) : ThemeBrush("StatusErrorBrush", 220, 38, 38);
        }
        catch (Exception ex)
        {
            DbStatusText.Text = ex.Message;
            DbStatusText.Foreground = ThemeBrush("StatusErrorBrush", 220, 38, 38);
        }
        finally
        {
            TestDbButton.IsEnabled = true;
        }
    }

    private void SaveSettingsButton_OnClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // Only the validation outcome is used here; SaveCurrentFieldsToDisk parses the numbers
            // again itself.
            if (!TryGetAdShareScanSettingsFromUi(out _, out _, out var validationError))
            {
                MessageBox.Show(validationError ?? "Invalid AD share scan settings.", "Connect Audit", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Only this handler marks setup complete, which is what makes the next launch open the
            // workspace.
            SaveCurrentFieldsToDisk(markSetupCompleted: true);
            MessageBox.Show(
                "Configuration saved. You can continue to the SharePoint, Active Directory, and Report tabs.",
                "Connect Audit",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            ShowWorkspaceView();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Save failed", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Tests the values currently in the boxes rather than the saved ones, so edits can be checked
    /// before saving. A success saves them without marking setup complete, which lets
    /// UpdateDiscoverButtonEnabled turn Discover on in finally.
    /// </summary>
    private async void TestConnectionButton_OnClick(object sender, RoutedEventArgs e)
    {
        DiscoverButton.IsEnabled = false;
        ConnectionStatusText.Text = "Testing…";
        ConnectionStatusText.Foreground = ThemeBrush("StatusMutedBrush", 100, 116, 139);
        TestConnectionButton.IsEnabled = false;

        var tenant = TenantIdBox.Text.Trim();
        var clientId = ClientIdBox.Text.Trim();
        var thumb = ThumbprintBox.Text.Trim();

        try
        {
            // All three values are required. The early returns still pass through finally, which
            // restores both buttons.
            if (string.IsNullOrEmpty(tenant) || string.IsNullOrEmpty(clientId) || string.IsNullOrEmpty(thumb))
            {
                ConnectionStatusText.Text = "Enter tenant ID, client ID, and certificate thumbprint.";
                ConnectionStatusText.Foreground = ThemeBrush("StatusErrorBrush", 220, 38, 38);
                return;
            }

            using var cert = CertificateHelper.FindByThumbprint(thumb);
            if (cert is null)
            {
                ConnectionStatusText.Text = "Certificate not found in Current user or Local machine → Personal (My).";
                ConnectionStatusText.Foreground = ThemeBrush("StatusErrorBrush", 220, 38, 38);
                return;
            }

            using var graph = new GraphAppClient(tenant, clientId, cert);
            // ConfigureAwait(true) resumes on the UI thread, which the status-text updates after
            // the await require.
            await graph.TestConnectionAsync().ConfigureAwait(true);
            SaveCurrentFieldsToDisk(markSetupCompleted: false);
            ConnectionStatusText.Text = "Connection OK. Save configuration to enable the audit tabs (if you have not yet), then discover libraries.";
            ConnectionStatusText.Foreground = ThemeBrush("StatusSuccessBrush", 5, 150, 105);
        }
        catch (Exception ex)
        {
            ConnectionStatusText.Text = ex.Message;
            ConnectionStatusText.Foreground = ThemeBrush("StatusErrorBrush", 220, 38, 38);
        }
        finally
        {
            TestConnectionButton.IsEnabled = true;
            UpdateDiscoverButtonEnabled();
        }
    }

    /// <summary>
    /// Uses only saved settings, so discovery targets what is on disk even if the setup boxes were
    /// edited afterward.
    /// </summary>
    private async void DiscoverButton_OnClick(object sender, RoutedEventArgs e)
    {
        var settings = AppSettings.Load();
        var tenant = settings.TenantId.Trim();
        var clientId = settings.ClientId.Trim();
        var thumb = settings.CertificateThumbprint.Trim();
        if (string.IsNullOrEmpty(tenant) || string.IsNullOrEmpty(clientId) || string.IsNullOrEmpty(thumb))
        {
            MessageBox.Show("Open settings and save your Entra configuration first.", "Connect Audit",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The earlier discovery token is cancelled and disposed before a new one is made.
        _discoverCts?.Cancel();
        _discoverCts?.Dispose();
        _discoverCts = new CancellationTokenSource();

        DiscoverButton.IsEnabled = false;
        TestConnectionButton.IsEnabled = false;
        DiscoverProgressText.Text = "Discovering…";
        // Push and pop are paired through finally, including the early return when the certificate
        // is missing, so the busy count stays balanced.
        PushUiBusy();
        SetBusyLine(DiscoverBusyBar, true);
        try
        {
            using var cert = CertificateHelper.FindByThumbprint(thumb);
            if (cert is null)
            {
                MessageBox.Show("Certificate not found. Update thumbprint in settings.", "Connect Audit",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            using var graph = new GraphAppClient(tenant, clientId, cert);
            // Each progress message from the service is written to the discovery status line on
            // the UI thread.
            var progress = new Progress<string>(s => Dispatcher.Invoke(() => DiscoverProgressText.Text = s, DispatcherPriority.Normal));
            var result = await SharePointDiscoveryService
                .RunAsync(_databasePath, graph, progress, _discoverCts.Token)
                .ConfigureAwait(true);

            // The grid is rebuilt from the latest successful discovery run in the database, not
            // from the result object, so it shows exactly what was stored, including skipped-site
            // rows.
            RefreshLibraryGridFromDb();
            UpdateAuditButtonsEnabled();

            // Any unreadable site switches to the warning dialog. With 3 of 40 sites unreadable,
            // it shows the library count, 3 skipped sites and their details. The contentstorage
            // note is added only on the clean path.
            if (result.SkippedSites == 0)
            {
                var message = "Libraries are listed below and ready for permission scanning.";
                if (result.ExcludedContentStorageSites > 0)
                {
                    message +=
                        $"\n\n{result.ExcludedContentStorageSites} internal contentstorage site(s) were excluded " +
                        "(Microsoft 365 system storage, not user document libraries).";
                }

                AppMessageDialog.ShowInformation(this, "Discovery completed", message);
            }
            else
            {
                AppMessageDialog.ShowWarning(
                    this,
                    "Discovery completed with warnings",
                    $"{result.LibraryCount} library/libraries were inventoried. {result.SkippedSites} site(s) could not be read and are highlighted in red in the Libraries list.",
                    "Skipped sites are listed below and in the grid Status column.",
                    result.SkippedSiteDetails);
            }
        }
        catch (OperationCanceledException)
        {
            DiscoverProgressText.Text = "Cancelled.";
        }
        catch (Exception ex)
        {
            DiscoverProgressText.Text = ex.Message;
            AppMessageDialog.ShowError(this, "Discovery failed", ex.Message);
        }
        finally
        {
            SetBusyLine(DiscoverBusyBar, false);
            PopUiBusy();
            UpdateDiscoverButtonEnabled();
            TestConnectionButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Clears first, so an error or a missing successful run leaves an empty grid rather than stale
    /// rows. Exceptions are swallowed because this only feeds the display.
    /// </summary>
    private void RefreshLibraryGridFromDb()
    {
        _libraryRows.Clear();
        try
        {
            AuditDatabase.EnsureCreated(_databasePath);
            var repo = new DiscoveryRepository(_databasePath);
            var runId = repo.GetLatestSuccessfulDiscoveryRunId();
            if (runId is null)
            {
                return;
            }

            foreach (var row in repo.GetLibrariesForRun(runId.Value))
            {
                _libraryRows.Add(row);
            }
        }
        catch
        {
            // UI best-effort.
        }
    }

    /// <summary>
    /// Wraps each stored OU in a new selectable row on every refresh. The previous row objects, and
    /// any Include ticks on them, are discarded.
    /// </summary>
    private void RefreshOuGridFromDb()
    {
        _ouRows.Clear();
        try
        {
            AuditDatabase.EnsureCreated(_databasePath);
            var repo = new OuDiscoveryRepository(_databasePath);
            var runId = repo.GetLatestSuccessfulDiscoveryRunId();
            if (runId is null)
            {
                return;
            }

            foreach (var row in repo.GetOusForRun(runId.Value))
            {
                _ouRows.Add(new OuSelectableRow(row.Id, row.DistinguishedName, row.Name));
            }
        }
        catch
        {
            // UI best-effort.
        }
    }

    /// <summary>
    /// Scans every scannable library of the latest successful discovery run, read from the database
    /// rather than from the grid, so grid sorting or selection has no effect.
    /// </summary>
    private async void AuditAllButton_OnClick(object sender, RoutedEventArgs e)
    {
        var repo = new DiscoveryRepository(_databasePath);
        var runId = repo.GetLatestSuccessfulDiscoveryRunId();
        if (runId is null)
        {
            MessageBox.Show("Run discovery first.", "Connect Audit", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var libraries = repo.GetLibrariesForRun(runId.Value)
            .Where(x => x.IsScannable)
            .ToList();
        if (libraries.Count == 0)
        {
            MessageBox.Show(
                "No scannable libraries in the latest discovery run. Red rows are skipped sites and cannot be scanned.",
                "Connect Audit",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        await RunPermissionScanAsync(libraries, "all scannable libraries in the latest discovery run")
            .ConfigureAwait(true);
    }

    /// <summary>
    /// Works from the grid selection and drops rows that are not scannable, which the XAML trigger
    /// on IsScannable paints red. With 5 selected and 2 red, a notice reports the 2 exclusions and
    /// 3 are scanned; with all selected rows red, nothing runs.
    /// </summary>
    private async void AuditSelectedButton_OnClick(object sender, RoutedEventArgs e)
    {
        var selected = LibraryGrid.SelectedItems.Cast<LibraryInventoryRow>().ToList();
        if (selected.Count == 0)
        {
            MessageBox.Show("Select one or more rows in the grid.", "Connect Audit",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var toScan = selected.Where(x => x.IsScannable).ToList();
        if (toScan.Count == 0)
        {
            AppMessageDialog.ShowWarning(
                this,
                "Cannot scan selection",
                "The selected rows are skipped sites (highlighted in red) and do not have inventoried libraries.",
                "Run discovery again or select rows with Status = Ready.");
            return;
        }

        if (toScan.Count < selected.Count)
        {
            AppMessageDialog.ShowWarning(
                this,
                "Some rows skipped",
                $"Scanning {toScan.Count} of {selected.Count} selected row(s). Skipped-site rows were excluded.");
        }

        // A successful discovery run must still exist in the database, even though the rows came
        // from the grid.
        var repo = new DiscoveryRepository(_databasePath);
        if (repo.GetLatestSuccessfulDiscoveryRunId() is null)
        {
            MessageBox.Show("Run discovery first.", "Connect Audit", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        await RunPermissionScanAsync(toScan, $"{toScan.Count} selected library/libraries").ConfigureAwait(true);
    }

    /// <summary>
    /// Shared by both audit buttons. Like discovery, it reads saved credentials, replaces its token
    /// source and disables the audit and discover buttons. It restores them in finally through the
    /// Update helpers and re-applies the SharePoint report availability UI.
    /// </summary>
    private async Task RunPermissionScanAsync(IReadOnlyList<LibraryInventoryRow> libraries, string scopeDescription)
    {
        if (libraries.Count == 0)
        {
            MessageBox.Show("No libraries to scan.", "Connect Audit", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var settings = AppSettings.Load();
        var tenant = settings.TenantId.Trim();
        var clientId = settings.ClientId.Trim();
        var thumb = settings.CertificateThumbprint.Trim();
        if (string.IsNullOrEmpty(tenant) || string.IsNullOrEmpty(clientId) || string.IsNullOrEmpty(thumb))
        {
            MessageBox.Show("Open settings and save your Entra configuration first.", "Connect Audit",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        _auditCts?.Cancel();
        _auditCts?.Dispose();
        _auditCts = new CancellationTokenSource();

        AuditAllButton.IsEnabled = false;
        AuditSelectedButton.IsEnabled = false;
        DiscoverButton.IsEnabled = false;
        AuditProgressText.Text = "Scanning…";
        PushUiBusy();
        SetBusyLine(AuditBusyBar, true);
        try
        {
            using var cert = CertificateHelper.FindByThumbprint(thumb);
            if (cert is null)
            {
                MessageBox.Show("Certificate not found. Update thumbprint in settings.", "Connect Audit",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            using var graph = new GraphAppClient(tenant, clientId, cert);
            var progress = new Progress<string>(s => Dispatcher.Invoke(() => AuditProgressText.Text = s, DispatcherPriority.Normal));
            // The service returns the new run ID and its counts. The ID goes into the Report tab's
            // run box, so an export straight afterward uses this run.
            var (runId, libCount, rowCount, issueCount) = await PermissionScanService
                .RunAsync(_databasePath, graph, libraries, progress, _auditCts.Token)
                .ConfigureAwait(true);

            AuditRunIdBox.Text = runId.ToString(CultureInfo.InvariantCulture);
            AuditProgressText.Text = $"Completed · run {runId} · {rowCount} row(s) · {issueCount} issue(s).";
            // Any skipped or error markers make the result window a warning: run 7 with 12
            // libraries, 3400 rows and 2 issues shows as a warning, and the same counts with 0
            // issues show as success.
            var kind = (issueCount > 0) ? ConnectAuditMessageKind.Warning : ConnectAuditMessageKind.Success;
            ConnectAuditMessageWindow.Show(
                this,
                kind,
                "Permission scan completed",
                "Finished for " + scopeDescription + ".",
                $"Run {runId} · {libCount} libraries · {rowCount} rows · {issueCount} skipped/error markers");
        }
        catch (OperationCanceledException)
        {
            AuditProgressText.Text = "Cancelled.";
        }
        catch (Exception ex)
        {
            AuditProgressText.Text = "Failed.";
            AppMessageDialog.ShowError(this, "Permission scan failed", ex.Message);
        }
        finally
        {
            SetBusyLine(AuditBusyBar, false);
            PopUiBusy();
            UpdateDiscoverButtonEnabled();
            UpdateAuditButtonsEnabled();
            ApplySharePointReportAvailabilityUi();
        }
    }

    private void BrowseButton_OnClick(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "HTML report (*.html)|*.html|All files (*.*)|*.*",
            DefaultExt = ".html",
            FileName = "Connect-Audit-report.html"
        };
        if (dialog.ShowDialog() == true)
        {
            _exportPath = dialog.FileName;
            OutputPathBox.Text = _exportPath;
        }
    }

    /// <summary>
    /// Blocked while the detected capability says AD is unavailable. On success the OU grid is
    /// refilled from the database, and the user ticks OUs there for an audit.
    /// </summary>
    private async void ScanOusButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (!_adCapability.IsAvailable)
        {
            MessageBox.Show("Active Directory is not available on this host.", "Connect Audit", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        _ouScanCts?.Cancel();
        _ouScanCts?.Dispose();
        _ouScanCts = new CancellationTokenSource();

        ScanOusButton.IsEnabled = false;
        OuScanProgressText.Text = "Scanning organizational units…";
        PushUiBusy();
        SetBusyLine(OuScanBusyBar, true);
        try
        {
            var progress = new Progress<string>(s => Dispatcher.Invoke(() => OuScanProgressText.Text = s, DispatcherPriority.Normal));
            var ouCount = await ActiveDirectoryAuditService
                .ScanOrganizationalUnitsAsync(_databasePath, progress, _ouScanCts.Token)
                .ConfigureAwait(true);

            RefreshOuGridFromDb();
            UpdateAdAuditButtonsEnabled();
            OuScanProgressText.Text = $"Found {ouCount} organizational unit(s). Select OUs to include, then run an audit.";
        }
        catch (OperationCanceledException)
        {
            OuScanProgressText.Text = "OU scan cancelled.";
        }
        catch (Exception ex)
        {
            OuScanProgressText.Text = "OU scan failed.";
            MessageBox.Show(ex.Message, "OU scan failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            SetBusyLine(OuScanBusyBar, false);
            PopUiBusy();
            UpdateAdAuditButtonsEnabled();
            // Re-applying the capability UI also re-runs UpdateAdAuditButtonsEnabled and, when AD
            // is unavailable, clears the AD status lines.
            ApplyActiveDirectoryCapabilityUi(_adCapability);
        }
    }

    /// <summary>
    /// Both buttons share one routine; they differ only in how it picks the OU list.
    /// </summary>
    private async void RunAdAuditAllButton_OnClick(object sender, RoutedEventArgs e)
        => await RunActiveDirectoryAuditAsync(AdAuditScopeKind.AllOusFromLatestScan).ConfigureAwait(true);

    private async void RunAdAuditSelectedButton_OnClick(object sender, RoutedEventArgs e)
        => await RunActiveDirectoryAuditAsync(AdAuditScopeKind.SelectedOus).ConfigureAwait(true);

    /// <summary>
    /// Detection runs on a thread-pool thread so the window stays responsive. The await resumes on
    /// the UI thread, where the field and the controls are updated.
    /// </summary>
    private async Task RefreshActiveDirectoryCapabilityAsync()
    {
        var capability = await Task.Run(() => ActiveDirectoryAuditService.DetectCapability()).ConfigureAwait(true);
        _adCapability = capability;
        ApplyActiveDirectoryCapabilityUi(capability);
    }

    /// <summary>
    /// Applies a capability to the AD tab and the report options. The AD report checkbox is enabled
    /// and checked to match availability every time this runs, including at the end of each OU
    /// scan, AD audit and export, so a manual untick of Active Directory does not survive those.
    /// </summary>
    private void ApplyActiveDirectoryCapabilityUi(ActiveDirectoryAuditService.Capability capability)
    {
        AdCapabilityText.Text = capability.Message;
        AdCapabilityText.Foreground = capability.IsAvailable
            ? ThemeBrush("StatusSuccessBrush", 5, 150, 105)
            : ThemeBrush("StatusMutedBrush", 100, 116, 139);
        ReportIncludeAdCheckBox.IsEnabled = capability.IsAvailable;
        ReportIncludeAdCheckBox.IsChecked = capability.IsAvailable;

        // When AD is unavailable, the AD status lines and the AD run ID box are blanked, so export
        // falls back to looking up the latest completed run.
        if (!capability.IsAvailable)
        {
            AdAuditProgressText.Text = "";
            AdAuditRunIdBox.Text = "";
            OuScanProgressText.Text = "";
        }

        UpdateAdAuditButtonsEnabled();
    }

    /// <summary>
    /// The OU list comes from the grid, which holds the latest successful OU scan, and blank
    /// distinguished names are dropped in both scopes. The share-scan limits come from saved
    /// settings after normalization, so unsaved text in the setup boxes has no effect.
    /// </summary>
    private async Task RunActiveDirectoryAuditAsync(AdAuditScopeKind scopeKind)
    {
        if (!_adCapability.IsAvailable)
        {
            MessageBox.Show("Active Directory is not available on this host.", "Connect Audit", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        IReadOnlyList<string> ouDistinguishedNames;
        switch (scopeKind)
        {
            case AdAuditScopeKind.AllOusFromLatestScan:
                ouDistinguishedNames = _ouRows
                    .Select(r => r.DistinguishedName)
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .ToList();
                if (ouDistinguishedNames.Count == 0)
                {
                    MessageBox.Show("No organizational units in the latest scan. Run Scan OUs first.", "Connect Audit", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                break;
            case AdAuditScopeKind.SelectedOus:
                ouDistinguishedNames = _ouRows
                    .Where(r => r.IsSelected)
                    .Select(r => r.DistinguishedName)
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .ToList();
                if (ouDistinguishedNames.Count == 0)
                {
                    MessageBox.Show("Select one or more organizational units (Include column), or use Audit all OUs.", "Connect Audit", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                break;
            // Any other enum value ends the method before any state changes.
            default:
                return;
        }

        _adAuditCts?.Cancel();
        _adAuditCts?.Dispose();
        _adAuditCts = new CancellationTokenSource();

        RunAdAuditAllButton.IsEnabled = false;
        RunAdAuditSelectedButton.IsEnabled = false;
        ScanOusButton.IsEnabled = false;
        // Export is disabled as well, so a report cannot be built while this audit is writing its
        // run.
        ExportButton.IsEnabled = false;
        AdAuditProgressText.Text = "Running Active Directory audit...";
        PushUiBusy();
        SetBusyLine(AdAuditBusyBar, true);
        try
        {
            var progress = new Progress<string>(s => Dispatcher.Invoke(() => AdAuditProgressText.Text = s, DispatcherPriority.Normal));
            var opts = new ActiveDirectoryAuditService.ShareScanOptions(
                NormalizeAdShareDepth(AppSettings.Load().AdShareScanMaxDepth),
                NormalizeAdShareFolderCap(AppSettings.Load().AdShareScanMaxSubfoldersPerShare));
            var summary = await ActiveDirectoryAuditService.RunAuditAsync(
                    _databasePath,
                    ouDistinguishedNames,
                    progress,
                    _adAuditCts.Token,
                    opts)
                .ConfigureAwait(true);

            AdAuditRunIdBox.Text = summary.RunId.ToString(CultureInfo.InvariantCulture);
            AdAuditProgressText.Text =
                $"Completed · run {summary.RunId} · users {summary.UserCount} · groups {summary.GroupCount} · shares {summary.ShareCount} · printers {summary.PrinterCount}.";
        }
        catch (OperationCanceledException)
        {
            AdAuditProgressText.Text = "Active Directory audit cancelled.";
        }
        catch (Exception ex)
        {
            AdAuditProgressText.Text = "Active Directory audit failed.";
            MessageBox.Show(ex.Message, "AD audit failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            SetBusyLine(AdAuditBusyBar, false);
            PopUiBusy();
            // Export is re-enabled directly; the AD buttons come back through
            // ApplyActiveDirectoryCapabilityUi on the next line.
            ExportButton.IsEnabled = true;
            ApplyActiveDirectoryCapabilityUi(_adCapability);
        }
    }

    /// <summary>
    /// Builds the report in order: check the output path and the chosen sections, resolve each run
    /// ID (typed value or latest), validate the schema, render each section's HTML, then merge and
    /// write. Parse errors and missing data return early. Finally re-enables export and restores
    /// the AD controls.
    /// </summary>
    private async void ExportButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Called before the checkboxes are read, so whatever it changes on the report tab is in
        // place first.
        ApplySharePointReportAvailabilityUi();

        if (string.IsNullOrWhiteSpace(_exportPath))
        {
            MessageBox.Show("Choose an output .html file first.", "Connect Audit", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var includeSharePoint = ReportIncludeSharePointCheckBox.IsChecked == true;
        var includeAd = ReportIncludeAdCheckBox.IsChecked == true;
        if (!includeSharePoint && !includeAd)
        {
            MessageBox.Show("Select at least one of SharePoint or Active Directory for the report.", "Connect Audit", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        long? sharePointRunIdFromUi = null;
        if (includeSharePoint)
        {
            // Empty means the latest run. A typed value must parse as a long, so "12" selects run
            // 12 and "12a" stops the export before any work.
            var spText = AuditRunIdBox.Text.Trim();
            if (!string.IsNullOrEmpty(spText))
            {
                if (!long.TryParse(spText, out var explicitSpId))
                {
                    MessageBox.Show("SharePoint audit run ID must be a number or empty for latest.", "Connect Audit", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                sharePointRunIdFromUi = explicitSpId;
            }
        }

        // The AD buttons are disabled because the export may start an AD audit itself further
        // down.
        ExportButton.IsEnabled = false;
        RunAdAuditAllButton.IsEnabled = false;
        RunAdAuditSelectedButton.IsEnabled = false;
        ScanOusButton.IsEnabled = false;
        try
        {
            // The schema is checked before either section is built, so a bad database stops the
            // export before any HTML is rendered.
            AuditDatabase.EnsureCreated(_databasePath);
            var (ok, schemaMessage) = AuditRepository.ValidateSchema(_databasePath);
            if (!ok)
            {
                MessageBox.Show(schemaMessage, "Database check failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string? sharePointHtml = null;
            if (includeSharePoint)
            {
                if (sharePointRunIdFromUi is null)
                {
                    sharePointRunIdFromUi = AuditRepository.GetLatestAuditRunId(_databasePath);
                    if (sharePointRunIdFromUi is null)
                    {
                        MessageBox.Show(
                            "No SharePoint audit runs yet. Complete a permission scan on the SharePoint tab, run the ingest seed tool, or clear SharePoint from the report.",
                            "Connect Audit",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                        return;
                    }
                }

                sharePointHtml = AuditRepository.BuildSharePointHtml(_databasePath, sharePointRunIdFromUi.Value);
            }

            string? adHtml = null;
            if (includeAd)
            {
                long? adRunId = null;
                var adText = AdAuditRunIdBox.Text.Trim();
                if (!string.IsNullOrEmpty(adText))
                {
                    if (!long.TryParse(adText, out var explicitAdId))
                    {
                        MessageBox.Show("AD run ID must be a number or empty for latest completed run.", "Connect Audit", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    adRunId = explicitAdId;
                }

                // When no AD run is typed and none has completed, export runs a fresh AD audit
                // itself if AD is available. It switches to the Active Directory tab (index 1 in
                // the tab order), passes no OU list, runs without a cancellation token, and
                // reports the new run as the AD tab does.
                if (adRunId is null)
                {
                    adRunId = AdAuditRepository.GetLatestCompletedRunId(_databasePath);
                    if (adRunId is null)
                    {
                        if (!_adCapability.IsAvailable)
                        {
                            MessageBox.Show(
                                "No AD audit data and Active Directory is not available on this host. Uncheck Active Directory or run an AD audit on a domain controller.",
                                "Connect Audit",
                                MessageBoxButton.OK,
                                MessageBoxImage.Information);
                            return;
                        }

                        var progress = new Progress<string>(s => Dispatcher.Invoke(() => AdAuditProgressText.Text = s, DispatcherPriority.Background));
                        WorkspaceTabControl.SelectedIndex = 1;
                        var summary = await ActiveDirectoryAuditService.RunAuditAsync(
                                _databasePath,
                                null,
                                progress,
                                CancellationToken.None,
                                new ActiveDirectoryAuditService.ShareScanOptions(
                                    NormalizeAdShareDepth(AppSettings.Load().AdShareScanMaxDepth),
                                    NormalizeAdShareFolderCap(AppSettings.Load().AdShareScanMaxSubfoldersPerShare)))
                            .ConfigureAwait(true);

                        adRunId = summary.RunId;
                        AdAuditRunIdBox.Text = summary.RunId.ToString(CultureInfo.InvariantCulture);
                        AdAuditProgressText.Text =
                            $"Completed · run {summary.RunId} · users {summary.UserCount} · groups {summary.GroupCount} · shares {summary.ShareCount} · printers {summary.PrinterCount}.";
                    }
                }

                adHtml = ActiveDirectoryAuditService.BuildReportHtmlFromDatabase(_databasePath, adRunId.Value);
            }

            // Either argument is null when its section was not selected.
            var merged = CombinedHtmlReportBuilder.Build(sharePointHtml, adHtml);
            // Written as UTF-8 with a byte order mark. The blank check at the top guarantees the
            // path is set, which the null-forgiving operator relies on.
            File.WriteAllText(_exportPath!, merged, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
            AppMessageDialog.ShowSuccess(this, "Export complete", "Your HTML report was saved successfully.", _exportPath);
        }
        catch (Exception ex)
        {
            AppMessageDialog.ShowError(this, "Export failed", ex.Message);
        }
        finally
        {
            ExportButton.IsEnabled = true;
            ApplyActiveDirectoryCapabilityUi(_adCapability);
        }
    }

    /// <summary>
    /// The two ways RunActiveDirectoryAuditAsync can choose its OU list.
    /// </summary>
    private enum AdAuditScopeKind
    {
        AllOusFromLatestScan,
        SelectedOus
    }
}
