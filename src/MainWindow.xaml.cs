/*
 * Main window that runs the whole workflow: it finds iPhone backups at startup, lets the user pick
 * one (from the scan list, a wizard, a folder or a raw database file), decrypts sms.db, contacts
 * and attachments into a temp folder, then loads conversations through DatabaseManager into the
 * list. Selecting a conversation loads its messages on a background thread into a
 * ConversationViewModel. Search narrows the visible list, and PDF and CSV exports read either the
 * selected conversation or the visible list. Shared state runs through `_databaseManager`, which
 * must have loaded a database before selection or bulk export can query it. It also runs through
 * the `_all`/visible conversation lists and the `_current*` fields, which are set only after a
 * selection finishes loading. The window also starts daily update checks and updates licence
 * indicators on the menu.
 */
using AutoUpdaterDotNET;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EvveVex.Services;
using EvveVex.ViewModels;
using EvveVex.Views;

namespace EvveVex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The list currently bound to ConversationsList. Search replaces it with a filtered copy,
        /// and the bulk PDF and CSV exports iterate it, so those exports cover only the
        /// conversations the search leaves visible.
        /// </summary>
        private List<Models.Conversation> _conversations = new();
        /// <summary>
        /// Unfiltered set from the last successful LoadDatabase. Search always filters from this
        /// list, which is why clearing the search box brings every conversation back.
        /// </summary>
        private List<Models.Conversation> _allConversations = new();
        /// <summary>
        /// One manager for the window's lifetime. Each LoadDatabase call reloads it,
        /// GetMessagesForConversation queries whichever database it loaded last, and OnClosed
        /// disposes it.
        /// </summary>
        private DatabaseManager _databaseManager = new();
        /// <summary>
        /// Holds contacts loaded either automatically from beside the database or from the contacts
        /// menu. It is passed into DatabaseManager.LoadDatabase, so names are applied to
        /// conversations at load time, not afterwards.
        /// </summary>
        private ContactManager _contactManager = new();
        /// <summary>
        /// Shared by the single and multi-conversation CSV exports.
        /// </summary>
        private CsvExporter _csvExporter = new();
        /// <summary>
        /// Set only when a selection's messages finish loading and BackToHome clears it. Together
        /// with `_currentMessages`, it is the precondition for both single-conversation exports.
        /// </summary>
        private Models.Conversation? _currentConversation = null;
        /// <summary>
        /// Date-ordered messages of `_currentConversation`; when a conversation id names several
        /// chats, their messages are merged into this one list.
        /// </summary>
        private List<Models.Message>? _currentMessages = null;
        /// <summary>
        /// Recorded only after a database loads without error, then handed to each new
        /// ConversationViewModel.
        /// </summary>
        private string? _currentDatabasePath = null;
        /// <summary>
        /// Null when the loaded database's folder matches neither the iPhone nor the Messages app
        /// attachment layout that LoadDatabase checks for.
        /// </summary>
        private string? _currentAttachmentBasePath = null;
        /// <summary>
        /// Result of the last backup scan. It is empty when nothing was found, and keeps its
        /// previous value when a scan throws, because the assignment never happens.
        /// </summary>
        private List<BackupInfo> _allBackups = new();
        /// <summary>
        /// Drives the daily background update check; it stays null if update setup throws before it
        /// is created, and OnClosed stops it.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer? _updateTimer = null;

        // ✨ Threshold for large conversation warning (messages)
        private const int LARGE_CONVERSATION_THRESHOLD = 20000;

        // ✨ Command for LoadiPhoneBackupMenuItem binding to backup list items
        public ICommand LoadBackupCommand { get; private set; }

        /// <summary>
        /// Only wiring happens here; the slower startup work waits for the Loaded event.
        /// </summary>
        public MainWindow()
        {
            // The command is created before DataContext is set, so bindings that resolve against
            // this window find it already assigned.
            InitializeComponent();

            // Initialize command for backup list item context menu
            LoadBackupCommand = new RelayCommand<BackupInfo>(LoadBackupFromList);

            // Set data context for binding backup list menu
            this.DataContext = this;

            // Scanning and the update check run after the window is shown, keeping construction
            // quick.
            Loaded += MainWindow_Loaded;
        }

        /// <summary>
        /// The scan is awaited before the crown indicator is updated, so the crown appears once
        /// scanning completes. Both called methods catch their own exceptions, so this async void
        /// handler does not throw from them.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // The update check starts before the scan and does not wait for it.
            InitializeAutoUpdater();
            // Awaiting keeps the UI thread free while the scan runs on the thread pool.
            await ScanForBackupsAsync();

            // Add PRO crown indicators to PDF and Create iPhone Backup features
            UpdateProFeatureIndicators();
        }

        /// <summary>
        /// Starts one update check immediately, then repeats it every 24 hours from a
        /// DispatcherTimer, so ticks run on the UI thread. A failure anywhere is written to the
        /// console and the app carries on; if Start throws, the timer is never created.
        /// </summary>
        private void InitializeAutoUpdater()
        {
            try
            {
                // Configure AutoUpdater.NET
                AutoUpdater.RunUpdateAsAdmin = false; // Run update as normal user, not admin
                AutoUpdater.ShowRemindLaterButton = true; // Show "Remind Me Later" button
                AutoUpdater.ReportErrors = false; // Don't report errors for background checks
                AutoUpdater.Synchronous = false; // Run asynchronously

                // Configure update parameters
                AutoUpdater.AppTitle = "EvveVex for Windows";

                // Start automatic update check
                AutoUpdater.Start("https://www.vendor.example/updates/update-windows.xml");

                // Set up daily update checks
                _updateTimer = new System.Windows.Threading.DispatcherTimer();
                // With a 24-hour interval, the first timed check happens a full day after startup,
                // in addition to the immediate check above.
                _updateTimer.Interval = TimeSpan.FromHours(24); // Check daily
                // The tick resets ReportErrors because it is a static setting that the manual
                // check in CheckForUpdates_Click turns on. Without the reset, background checks
                // after a manual one would show error dialogs.
                _updateTimer.Tick += (s, args) =>
                {
                    AutoUpdater.ReportErrors = false;
                    AutoUpdater.Start("https://www.vendor.example/updates/update-windows.xml");
                };
                // The timer keeps the updater running until OnClosed stops it.
                _updateTimer.Start();
            }
            catch (Exception ex)
            {
                // Only logged; the user sees nothing when update setup fails.
                System.Console.WriteLine($"Failed to initialize auto-updater: {ex.Message}");
            }
        }

        /// <summary>
        /// Runs BackupScanner.ScanBackups on the thread pool so the window stays responsive, then
        /// replaces `_allBackups` with the result. On an exception the old list is left as it was
        /// and only a console line is written.
        /// </summary>
        private async Task ScanForBackupsAsync()
        {
            try
            {
                System.Console.WriteLine("🔍 Scanning for iPhone backups on startup...");
                // The continuation after this await returns to the calling context, which is the
                // UI thread when called from Loaded or BackToHome.
                _allBackups = await Task.Run(() => BackupScanner.ScanBackups());

                // The count is only logged; the backup dialogs read `_allBackups` directly.
                if (_allBackups.Count > 0)
                {
                    System.Console.WriteLine($"✅ Found {_allBackups.Count} backup(s)");
                }
                else
                {
                    System.Console.WriteLine("ℹ️ No backups found");
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"⚠️ Error scanning for backups: {ex.Message}");
            }
        }

        /// <summary>
        /// Target of LoadBackupCommand and of the View All Backups dialog. A null item is ignored,
        /// and the encryption flag recorded by the scan is passed through without rereading the
        /// manifest.
        /// </summary>
        private void LoadBackupFromList(BackupInfo? backup)
        {
            if (backup != null)
            {
                System.Console.WriteLine($"📱 Loading backup: {backup.DeviceName}");
                // Returns as soon as ExtractBackup reaches its first await, because ExtractBackup
                // is async void.
                ExtractBackup(backup.BackupPath, backup.IsEncrypted);
            }
        }

        /// <summary>
        /// Shows the new-backup wizard and, when it is accepted with a path, reads IsEncrypted from
        /// that folder's Manifest.plist before extracting. A missing file, a missing key or a
        /// non-boolean value all leave the flag false. A file that cannot be parsed sets it true,
        /// so the user is asked for a password.
        /// </summary>
        private void BackupiPhone_Click(object sender, RoutedEventArgs e)
        {
            var wizard = new NewBackupWizard();
            // Owner centres the wizard on this window and keeps it in front.
            wizard.Owner = this;

            // Both checks are needed: the wizard can return true without ever setting
            // SelectedBackupPath.
            if (wizard.ShowDialog() == true && wizard.SelectedBackupPath != null)
            {
                // Determine if backup is encrypted by reading the Manifest.plist
                bool isEncrypted = false;
                try
                {
                    // Unlike the manual-folder path, a missing manifest here does not stop
                    // extraction; the backup is treated as unencrypted.
                    var manifestPath = Path.Combine(wizard.SelectedBackupPath, "Manifest.plist");
                    if (File.Exists(manifestPath))
                    {
                        using var stream = File.OpenRead(manifestPath);
                        var plist = PListNet.PList.Load(stream);
                        // Only a dictionary root containing the key is read. A plist with any
                        // other root type falls through and keeps the default of false.
                        if (plist is PListNet.Nodes.DictionaryNode dict && dict.ContainsKey("IsEncrypted"))
                        {
                            var encryptedNode = dict["IsEncrypted"];
                            if (encryptedNode is PListNet.Nodes.BooleanNode boolNode)
                            {
                                // Only a genuine boolean node sets the flag; a string such as
                                // "true" is ignored.
                                isEncrypted = boolNode.Value;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure opening or parsing the file lands here, including a locked file.
                    System.Console.WriteLine($"⚠️ Could not parse Manifest.plist: {ex.Message}");
                    // Default to encrypted if we can't tell
                    isEncrypted = true;
                }

                // Extract and load the backup
                ExtractBackup(wizard.SelectedBackupPath, isEncrypted);
            }
        }

        /// <summary>
        /// Opens a file picker for a messages database and loads the chosen file directly, with no
        /// decryption step. The picker starts in the extracted-databases folder when it exists. A
        /// null InitialDirectory leaves the dialog at its default location.
        /// </summary>
        private void LoadDatabaseFile_Click(object sender, RoutedEventArgs e)
        {
            // Try to pre-select the EvveVex backup folder if it exists
            var evveVexBackupsRoot = BackupScanner.GetExtractedDatabasesLocation();
            // GetExtractedDatabasesLocation only supplies a path; whether the folder exists is
            // checked here.
            var initialDir = Directory.Exists(evveVexBackupsRoot)
                ? evveVexBackupsRoot
                : null;

            var dialog = new OpenFileDialog
            {
                Title = "Select Messages Database",
                Filter = "Database Files (*.db)|*.db|All Files (*.*)|*.*",
                CheckFileExists = true,
                InitialDirectory = initialDir
            };

            // Cancelling the dialog leaves the currently loaded database untouched.
            if (dialog.ShowDialog() == true)
            {
                LoadDatabase(dialog.FileName);
            }
        }

        /// <summary>
        /// Works from the cached scan and does not rescan. With no backups it shows guidance and
        /// stops before opening the selection dialog.
        /// </summary>
        private void ViewAllBackups_Click(object sender, RoutedEventArgs e)
        {
            if (_allBackups.Count == 0)
            {
                MessageBox.Show(
                    "No iPhone backups were found on this computer.\n\n" +
                    "To create a backup:\n" +
                    "1. Connect your iPhone via USB\n" +
                    "2. Open the Apple Devices app\n" +
                    "3. Select your iPhone and create a backup",
                    "No Backups Found",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                // Returns before building the dialog, so BackupSelectionDialog never receives an
                // empty list from this handler.
                return;
            }

            var dialog = new BackupSelectionDialog(_allBackups);
            dialog.Owner = this;

            // Routed through LoadBackupFromList, which uses the scanned encryption flag.
            if (dialog.ShowDialog() == true && dialog.SelectedBackup != null)
            {
                LoadBackupFromList(dialog.SelectedBackup);
            }
        }

        /// <summary>
        /// Same picker as LoadDatabaseFile_Click. A Messages app chat.db is handled by
        /// LoadDatabase's check for an Attachments folder beside the file.
        /// </summary>
        private void LoadMacMessages_Click(object sender, RoutedEventArgs e)
        {
            LoadDatabaseFile_Click(sender, e);
        }

        /// <summary>
        /// Unlike ViewAllBackups_Click, this opens the selection dialog even when the scan found
        /// nothing. The dialog can also hand off to the plain database-file picker.
        /// </summary>
        private void LoadiPhoneBackup_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new BackupSelectionDialog(_allBackups);
            dialog.Owner = this;

            if (dialog.ShowDialog() == true)
            {
                // The hand-off request is checked first, so it wins even if a backup is also
                // selected.
                if (dialog.LoadOtherDatabaseRequested)
                {
                    LoadDatabaseFile_Click(sender, e);
                }
                else if (dialog.SelectedBackup != null)
                {
                    // Calls ExtractBackup directly with the scanned flag, skipping
                    // LoadBackupFromList and its log line.
                    ExtractBackup(dialog.SelectedBackup.BackupPath, dialog.SelectedBackup.IsEncrypted);
                }
            }
        }

        /// <summary>
        /// Menu entry for picking an arbitrary backup folder by hand.
        /// </summary>
        private void ExtractBackupTest_Click(object sender, RoutedEventArgs e)
        {
            ExtractBackupManually();
        }

        /// <summary>
        /// Pro-only entry point for creating a backup. Free users get an upgrade prompt and nothing
        /// is created; Pro users go through the same wizard flow as BackupiPhone_Click.
        /// </summary>
        private void ConnectiPhoneBackup_Click(object sender, RoutedEventArgs e)
        {
            // Check if user is Pro - Create iPhone Backups is a Pro-only feature
            if (!LicenseManager.IsPro())
            {
                // YesNo prompt: only Yes opens the purchase page, and both answers end the
                // handler.
                var result = MessageBox.Show(
                    "Creating iPhone Backups is a EvveVex Pro feature.\n\n" +
                    "Upgrade to EvveVex Pro to unlock:\n" +
                    "• Create encrypted backups directly from your iPhone\n" +
                    "• Export conversations to professional PDF format\n" +
                    "• View unlimited messages (free users limited to 250 per conversation)\n\n" +
                    "Click 'Yes' to purchase EvveVex Pro ($9.99 USD).",
                    "Upgrade to EvveVex Pro",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information);

                // The purchase page opens in the browser and this method returns straight after,
                // without waiting.
                if (result == MessageBoxResult.Yes)
                {
                    OpenPurchasePage();
                }
                return;
            }

            // The same wizard as the home screen's, which reads the new backup's encryption flag
            // before extracting it.
            BackupiPhone_Click(sender, e);
        }

        /// <summary>
        /// Lets the user pick a backup folder, insists it contains Manifest.plist, reads the
        /// IsEncrypted flag with the same rules as BackupiPhone_Click, then starts extraction.
        /// </summary>
        private void ExtractBackupManually()
        {
            // Show folder browser
            var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "Select iPhone Backup Folder",
                ShowNewFolderButton = false
            };

            // Any result other than OK, including closing the dialog, ends the method.
            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                return;

            var backupPath = dialog.SelectedPath;

            // Check if Manifest.plist exists
            var manifestPath = Path.Combine(backupPath, "Manifest.plist");
            // Without a manifest the folder is rejected outright, which is stricter than the
            // wizard path.
            if (!File.Exists(manifestPath))
            {
                MessageBox.Show(
                    "The selected folder does not appear to be a valid iPhone backup.\n\n" +
                    "Please select a backup folder that contains a Manifest.plist file.",
                    "Invalid Backup",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                // Nothing is extracted and no password is requested for a rejected folder.
                return;
            }

            // Determine if backup is encrypted
            bool isEncrypted = false;
            try
            {
                // The using block closes the manifest file before extraction opens the backup.
                using (var stream = File.OpenRead(manifestPath))
                {
                    var plist = PListNet.PList.Load(stream);
                    // A dictionary root containing the key is the only case that reads the flag.
                    if (plist is PListNet.Nodes.DictionaryNode dict && dict.ContainsKey("IsEncrypted"))
                    {
                        var encryptedNode = dict["IsEncrypted"];
                        if (encryptedNode is PListNet.Nodes.BooleanNode boolNode)
                        {
                            // Any non-boolean value leaves the flag false.
                            isEncrypted = boolNode.Value;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A manifest that exists but cannot be parsed is treated as encrypted, matching
                // the wizard path.
                System.Console.WriteLine($"⚠️ Could not parse Manifest.plist: {ex.Message}");
                isEncrypted = true; // Assume encrypted if we can't tell
            }

            // Extract the backup
            ExtractBackup(backupPath, isEncrypted);
        }

        /// <summary>
        /// Decrypts a backup into a fixed temp folder and loads its messages. It asks for a
        /// password only when the backup is encrypted, then runs the extraction on the thread pool
        /// behind a modeless progress dialog. sms.db is required and any failure extracting it ends
        /// the run; contacts and attachments are optional. Loading runs back on the UI thread
        /// through the dispatcher. Failures reach the outer catch, which closes the dialog and
        /// shows the message with its stack trace.
        /// </summary>
        private async void ExtractBackup(string backupPath, bool isEncrypted)
        {
            // Prompt for password if encrypted
            string password = string.Empty;
            // Unencrypted backups pass an empty password to the decryptor.
            if (isEncrypted)
            {
                var passwordDialog = new PasswordDialog();
                // Cancelling the password prompt returns before any dialog or file work has
                // started.
                if (passwordDialog.ShowDialog() != true)
                {
                    return;
                }
                // The password is captured once here and used only to construct the decryptor.
                password = passwordDialog.Password;
            }

            // Show progress dialog
            var progressDialog = new ExtractionProgressDialog();
            // Owner keeps the progress window above the main window.
            progressDialog.Owner = this;
            // Show rather than ShowDialog, so this method continues to the await while the dialog
            // stays visible.
            progressDialog.Show();

            try
            {
                // Run extraction on background thread
                await Task.Run(() =>
                {
                    // Create decryptor
                    progressDialog.UpdateStatus("Initializing backup decryptor...", "");
                    // The using also disposes the decryptor when a step below throws.
                    using var decryptor = new BackupDecryptor(backupPath, password);
                    // Must run before any ExtractFile call. An exception here skips every later
                    // step and is reported by the outer catch.
                    decryptor.Initialize();

                    // Create temp directory
                    var tempDir = Path.Combine(Path.GetTempPath(), "EvveVex_Backup");
                    // The folder name is the same for every extraction and CreateDirectory does
                    // nothing if it already exists, so each run writes into the same folder.
                    // LoadDatabase also tests for this folder name in a path to tag a load as
                    // coming from an iPhone backup.
                    Directory.CreateDirectory(tempDir);

                    // LoadDatabase looks for AddressBook.sqlitedb in the same folder as the
                    // database it opens. Extracting both files here lets contacts auto-load
                    // without a separate step.
                    var smsDbPath = Path.Combine(tempDir, "sms.db");
                    var addressBookPath = Path.Combine(tempDir, "AddressBook.sqlitedb");

                    // Extract sms.db
                    progressDialog.UpdateStatus("Extracting messages database...", "Library/SMS/sms.db");
                    // The bar moves in fixed steps of 25, 50, 75 and 95 at stage boundaries, not
                    // in proportion to the work done.
                    progressDialog.SetProgress(25);
                    // This call has no local catch, so a backup without sms.db ends the whole
                    // extraction with the failure message.
                    decryptor.ExtractFile("Library/SMS/sms.db", smsDbPath);
                    System.Console.WriteLine($"✅ Extracted sms.db to {smsDbPath}");

                    // Extract contacts database
                    progressDialog.UpdateStatus("Extracting contacts database...", "Library/AddressBook/AddressBook.sqlitedb");
                    progressDialog.SetProgress(50);
                    // The contacts file is optional; without it conversations show raw handles
                    // instead of names.
                    try
                    {
                        decryptor.ExtractFile("Library/AddressBook/AddressBook.sqlitedb", addressBookPath);
                        System.Console.WriteLine($"✅ Extracted AddressBook.sqlitedb to {addressBookPath}");
                    }
                    catch
                    {
                        System.Console.WriteLine("⚠️ AddressBook.sqlitedb not found in backup");
                        // An earlier backup's contacts file in this folder would be auto-loaded
                        // for this one; the pool is cleared so the file can be deleted.
                        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
                        // Deleting a file that does not exist does not throw, so this is harmless
                        // when no earlier copy is present.
                        File.Delete(addressBookPath);
                        addressBookPath = string.Empty;
                    }

                    // Extract attachments
                    progressDialog.UpdateStatus("Extracting attachments...", "This may take a few minutes");
                    // Attachment extraction reads the sms.db extracted above, so it has to come
                    // after that step.
                    progressDialog.SetProgress(75);

                    System.Console.WriteLine($"📎 Starting attachment extraction to: {tempDir}");
                    try
                    {
                        // The callback's Progress value is a fraction formatted with P0. For
                        // example, 0.42 is printed as 42 percent, with the culture's spacing and
                        // symbol.
                        decryptor.ExtractAttachments(smsDbPath, tempDir, (progress) =>
                        {
                            progressDialog.UpdateStatus("Extracting attachments...", progress.Message);
                            System.Console.WriteLine($"   {progress.Message} ({progress.Progress:P0})");
                        });
                        // Reached only when ExtractAttachments returns without throwing; otherwise
                        // the catch below logs the error and extraction continues.
                        System.Console.WriteLine("✅ Finished extracting attachments");
                    }
                    catch (Exception ex)
                    {
                        // Continue anyway - database is more important than attachments
                        System.Console.WriteLine($"⚠️ Warning: Could not extract some attachments: {ex.Message}");
                    }

                    // Clean up
                    decryptor.Dispose();

                    // Load the extracted database on the UI thread
                    Dispatcher.Invoke(() =>
                    {
                        // This work runs on a thread-pool thread, so dispatcher calls are used for
                        // these steps. Invoke waits until the delegate has run.
                        progressDialog.UpdateStatus("Loading conversations...", "Reading database");
                        // 95 is the last fixed step; the dialog closes rather than reaching 100.
                        progressDialog.SetProgress(95);
                    });

                    // Wait a moment to show completion before loading
                    System.Threading.Thread.Sleep(100);

                    // LoadDatabase sets UI controls and ItemsSource, so it must run on the UI
                    // thread. Because Invoke is synchronous, the awaited task completes only after
                    // the load.
                    Dispatcher.Invoke(() =>
                    {
                        try
                        {
                            // LoadDatabase catches and reports its own failures, so a database
                            // that will not open still lets the dialog close normally below.
                            LoadDatabase(smsDbPath);
                            // Closing the dialog here ends the success path; nothing follows the
                            // await.
                            progressDialog.Close();
                        }
                        catch (Exception)
                        {
                            // The dialog is closed before rethrowing so it does not stay on screen
                            // behind the error message.
                            progressDialog.Close();
                            // The rethrow leaves Invoke and the Task.Run delegate and surfaces at
                            // the await, where the outer catch reports it.
                            throw;
                        }
                    });
                });
            }
            catch (Exception ex)
            {
                // Reached for failures in decryptor setup, in sms.db extraction, or rethrown from
                // the dispatcher step.
                progressDialog.Close();
                MessageBox.Show(
                    $"Failed to extract iPhone backup:\n\n{ex.Message}\n\n{ex.StackTrace}",
                    "Extraction Failed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Loads an AddressBook database chosen by the user into the shared ContactManager. Names
        /// are applied only when a messages database is loaded, so conversations already on screen
        /// keep their old names until a reload; the first message tells the user this.
        /// </summary>
        private void LoadContacts_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Select Contacts Database (AddressBook.sqlitedb)",
                Filter = "Database Files (*.db;*.sqlitedb)|*.db;*.sqlitedb|All Files (*.*)|*.*",
                CheckFileExists = true
            };

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    // The wait cursor is cleared on both the success and failure paths.
                    Mouse.OverrideCursor = Cursors.Wait;
                    // A failure here skips straight to the catch, so neither success message is
                    // shown.
                    _contactManager.LoadContacts(dialog.FileName);
                    Mouse.OverrideCursor = null;

                    // Reload messages with updated contacts
                    if (_conversations.Count > 0 && !string.IsNullOrEmpty(_databaseManager.ToString()))
                    {
                        MessageBox.Show(
                            "Contacts loaded successfully!\n\nNote: Reload the messages database to apply contact names to conversations.",
                            "Contacts Loaded",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                    }
                    else
                    {
                        MessageBox.Show(
                            "Contacts loaded successfully!",
                            "Contacts Loaded",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                    }
                }
                catch (Exception ex)
                {
                    // The cursor is reset before the dialog so it does not stay as a wait cursor
                    // behind the error.
                    Mouse.OverrideCursor = null;
                    MessageBox.Show(
                        $"Failed to load contacts:\n\n{ex.Message}",
                        "Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Returns to the welcome panel without unloading the database: both conversation lists and
        /// `_databaseManager` stay as they were. Only the selection-related state is cleared, and
        /// the backup list is refreshed in the background.
        /// </summary>
        private void BackToHome_Click(object sender, RoutedEventArgs e)
        {
            // Clear current conversation and messages
            _currentConversation = null;
            // Clearing these disables the single-conversation exports until a conversation is
            // opened again.
            _currentMessages = null;

            // Clear selection and hide conversation view
            ConversationsList.SelectedItem = null;
            // Setting SelectedItem to null above raises SelectionChanged, which does nothing when
            // no conversation is selected.
            ConversationsPanel.Visibility = Visibility.Collapsed;
            WelcomePanel.Visibility = Visibility.Visible;

            // Hide back to home button
            BackToHomeMenuItem.Visibility = Visibility.Collapsed;
            // The rescan that follows is not awaited; ScanForBackupsAsync catches its own errors.
            BackToHomeSeparator.Visibility = Visibility.Collapsed;

            // Disable export menu
            ExportMenu.IsEnabled = false;

            // Scan for backups again to show any newly available backups
            _ = ScanForBackupsAsync();
        }

        /// <summary>
        /// Opens a messages database and makes it the window's current data. It first works out
        /// where attachments live and auto-loads a contacts file sitting beside the database. Then
        /// DatabaseManager builds the conversation list using those contacts. Finally the state
        /// fields are updated and the UI switches to the conversation list. On failure the earlier
        /// lists and paths are left as they were, the cursor is reset, and the error is shown with
        /// its stack trace.
        /// </summary>
        private void LoadDatabase(string databasePath)
        {
            System.Console.WriteLine($"🎯 LoadDatabase called with path: {databasePath}");
            try
            {
                // Loading runs on the UI thread, so the wait cursor is the only sign of activity.
                Mouse.OverrideCursor = Cursors.Wait;

                // Determine attachment base path based on database location
                // For iPhone backups: Messages/sms.db -> Library/SMS/Attachments
                // For Messages app: Messages/chat.db -> Attachments
                string? attachmentBasePath = null;
                // GetDirectoryName returns null for a root path, which skips attachment detection
                // and the contacts auto-load.
                var messagesDir = Path.GetDirectoryName(databasePath);
                if (messagesDir != null)
                {
                    // Example: C:\Temp\EvveVex_Backup\sms.db with
                    // C:\Temp\EvveVex_Backup\Library\SMS\Attachments present gives a base of
                    // C:\Temp\EvveVex_Backup.
                    var iPhoneAttachmentCheck = Path.Combine(messagesDir, "Library", "SMS", "Attachments");
                    // The iPhone layout is checked first. Its base is the database folder itself,
                    // and the fixed Library\SMS\Attachments part lies below it.
                    if (Directory.Exists(iPhoneAttachmentCheck))
                    {
                        // iPhone backup structure
                        attachmentBasePath = messagesDir;
                        System.Console.WriteLine($"   📱 Detected iPhone backup structure, using base path: {attachmentBasePath}");
                    }
                    else
                    {
                        // Messages app structure
                        var messagesAppAttachmentCheck = Path.Combine(messagesDir, "Attachments");
                        // For the Messages app layout the base is the Attachments folder itself,
                        // not its parent. When neither layout is found the base stays null and is
                        // logged as none.
                        if (Directory.Exists(messagesAppAttachmentCheck))
                        {
                            attachmentBasePath = messagesAppAttachmentCheck;
                            System.Console.WriteLine($"   💬 Detected Messages app structure, using Attachments folder");
                        }
                    }

                    // Auto-load contacts database if it exists
                    var addressBookPath = Path.Combine(messagesDir, "AddressBook.sqlitedb");
                    // Contacts are loaded before the database, so DatabaseManager can resolve
                    // names while it builds the conversations.
                    if (File.Exists(addressBookPath))
                    {
                        try
                        {
                            // A contacts file that fails to load is only logged; the messages
                            // database still loads without names.
                            _contactManager.LoadContacts(addressBookPath);
                            System.Console.WriteLine($"✅ Auto-loaded contacts from: {addressBookPath}");
                        }
                        catch (Exception ex)
                        {
                            System.Console.WriteLine($"⚠️ Failed to auto-load contacts: {ex.Message}");
                        }
                    }
                }

                // Load database
                System.Console.WriteLine($"📞 Calling DatabaseManager.LoadDatabase...");
                System.Console.WriteLine($"   Database path: {databasePath}");
                System.Console.WriteLine($"   Attachments path: {attachmentBasePath ?? "none"}");
                System.Console.WriteLine($"   Contact manager: {(_contactManager != null ? "loaded" : "not loaded")}");

                // The callback only logs progress. progressValue is printed with P0, so 0.5
                // appears as 50 percent.
                _conversations = _databaseManager.LoadDatabase(databasePath, attachmentBasePath, _contactManager, (message, progressValue) =>
                {
                    System.Console.WriteLine($"{message} - {progressValue:P0}");
                });
                // These are assigned only after DatabaseManager succeeds, so a failed load keeps
                // the previous paths.
                _currentDatabasePath = databasePath;
                _currentAttachmentBasePath = attachmentBasePath;

                // The count returned here is what both conversation lists start from.
                System.Console.WriteLine($"📋 DatabaseManager.LoadDatabase returned {_conversations.Count} conversations");

                // Store all conversations
                int totalMessages = _conversations.Sum(c => c.MessageCount);

                // Track database loaded
                var dbSource = databasePath.Contains("EvveVex_Backup") ? "iphone_backup" : "database_file";
                // A path containing the fixed extraction folder name is tagged as an iPhone
                // backup. That includes a database later picked by hand from that folder.
                AnalyticsManager.TrackDatabaseLoaded(totalMessages, _conversations.Count, 0, dbSource);
                // A separate copy, so search can replace `_conversations` without losing the full
                // set.
                _allConversations = new List<Models.Conversation>(_conversations);

                // Display in UI
                ConversationsList.ItemsSource = _conversations;
                // The welcome panel is hidden only after a successful load.
                WelcomePanel.Visibility = Visibility.Collapsed;
                ConversationsPanel.Visibility = Visibility.Visible;

                // Enable export menu and show back to home button
                ExportMenu.IsEnabled = true;
                // The back button is shown only once there is a loaded list to go back from.
                BackToHomeMenuItem.Visibility = Visibility.Visible;
                BackToHomeSeparator.Visibility = Visibility.Visible;
                // PDF crown visibility is now handled by UpdateProFeatureIndicators() in Loaded event

                Mouse.OverrideCursor = null;
            }
            catch (Exception ex)
            {
                // Reset first so the wait cursor does not stay during the error dialog.
                Mouse.OverrideCursor = null;
                System.Console.WriteLine($"❌❌❌ EXCEPTION IN LoadDatabase ❌❌❌");
                System.Console.WriteLine($"   Type: {ex.GetType().Name}");
                System.Console.WriteLine($"   Message: {ex.Message}");
                System.Console.WriteLine($"   Stack trace:\n{ex.StackTrace}");
                // Only the first level of inner exception is logged.
                if (ex.InnerException != null)
                {
                    System.Console.WriteLine($"   Inner exception: {ex.InnerException.Message}");
                }
                // The stack trace is shown to the user, not just logged.
                MessageBox.Show(
                    $"Failed to load database:\n\n{ex.Message}\n\nStack Trace:\n{ex.StackTrace}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// This is async void and fires again whenever the selection changes, including being set
        /// to null. A load that finishes after another conversation was selected is dropped.
        /// </summary>
        private async void ConversationsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null selection, as set by BackToHome or by declining the warning, does nothing.
            if (ConversationsList.SelectedItem is Models.Conversation conversation)
            {
                // ✨ Check if conversation is large and warn user
                if (conversation.MessageCount >= LARGE_CONVERSATION_THRESHOLD)
                {
                    // The check uses the count stored on the conversation, before any message is
                    // fetched. With the threshold at 20000, a chat of 20,000 messages triggers the
                    // warning and one of 19,999 does not.
                    AnalyticsManager.TrackLargeConversationWarning(conversation.MessageCount);

                    // N0 adds group separators in the current culture, so 25000 appears as
                    // "25,000" under an English locale.
                    var warningResult = MessageBox.Show(
                        $"This conversation has {conversation.MessageCount:N0} messages.\n\n" +
                        $"Very large conversations may take longer to load and could use significant memory, " +
                        $"especially when exporting to PDF with images.\n\n" +
                        $"Would you like to proceed?",
                        "Large Conversation",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning);

                    // Declining clears the selection, which re-enters this handler with null and
                    // returns at once; nothing is loaded.
                    if (warningResult != MessageBoxResult.Yes)
                    {
                        // Deselect the conversation
                        ConversationsList.SelectedItem = null;
                        return;
                    }

                    // Recorded only once the user has agreed to continue.
                    AnalyticsManager.TrackLargeConversationProceeded(conversation.MessageCount);
                }

                // Failures in the background fetch, including a malformed id, surface at the await
                // below and are handled by the catch.
                try
                {
                    // Show loading indicator
                    LoadingOverlay.Visibility = Visibility.Visible;
                    // Uses the stored count, which may differ from the number of messages actually
                    // fetched.
                    LoadingText.Text = $"Loading {conversation.MessageCount} messages...";

                    // Hide conversation and empty message while loading
                    ConversationView.Visibility = Visibility.Collapsed;
                    // Both are hidden so neither the previous conversation nor the empty notice
                    // shows through while loading.
                    EmptyMessageText.Visibility = Visibility.Collapsed;

                    // Get messages for this conversation
                    System.Console.WriteLine($"📱 Loading conversation: {string.Join(", ", conversation.Participants)} (ID: '{conversation.Id}')");

                    // Load messages on background thread to prevent UI blocking
                    var (messages, chatIDStrings) = await Task.Run(() =>
                    {
                        var allMessages = new List<Models.Message>();
                        // A conversation id may join several chat ids with '+', and their messages
                        // are merged. For example "12+47" fetches chat 12 and then chat 47, and
                        // Trim accepts "12 + 47". A part that is not a number throws
                        // FormatException, which the catch reports.
                        var idStrings = conversation.Id.Split('+');

                        foreach (var id in idStrings)
                        {
                            if (!long.TryParse(id.Trim(), out long chatID))
                            {
                                throw new FormatException($"Invalid conversation ID component: '{id}' in '{conversation.Id}'");
                            }

                            System.Console.WriteLine($"   Fetching messages for chat ID {chatID}...");
                            // This query runs on the thread pool against whichever database
                            // `_databaseManager` last loaded.
                            var chatMessages = _databaseManager.GetMessagesForConversation(chatID);
                            allMessages.AddRange(chatMessages);
                        }

                        // Sort combined messages by date
                        allMessages = allMessages.OrderBy(m => m.Date).ToList();
                        // OrderBy is a stable sort, so messages with the same Date keep their
                        // fetch order, which is the order of the ids in the conversation id.
                        return (allMessages, idStrings);
                    });

                    // The fetched count is logged before the stale check, so a dropped result
                    // still appears in the log.
                    System.Console.WriteLine($"   ✅ Loaded {messages.Count} total messages from {chatIDStrings.Length} conversation(s)");

                    // A conversation selected during the load has its own load; this result is
                    // dropped so it cannot replace that one.
                    if (ConversationsList.SelectedItem is Models.Conversation selected && selected != conversation)
                    {
                        // The result is dropped only when a different conversation is selected;
                        // when the selection is empty, it is still applied.
                        return;
                    }

                    // Store current conversation and messages for export
                    _currentConversation = conversation;
                    // From here the single-conversation exports use this exact list.
                    _currentMessages = messages;

                    // Create ViewModel and bind to ConversationView
                    var viewModel = new ConversationViewModel();
                    // Receives the paths recorded by the last successful LoadDatabase.
                    viewModel.LoadConversation(conversation, messages, _currentDatabasePath, _currentAttachmentBasePath);
                    // A new view model is created for each load instead of reusing the previous
                    // one.
                    ConversationView.DataContext = viewModel;

                    // Show conversation view and hide empty message
                    ConversationView.Visibility = Visibility.Visible;
                    // Shown only after the view model is in place.
                    EmptyMessageText.Visibility = Visibility.Collapsed;

                    // Hide loading indicator
                    LoadingOverlay.Visibility = Visibility.Collapsed;

                    // Track conversation opened
                    bool hasMedia = messages.Any(m => m.Attachments?.Count > 0);
                    // Three or more participants count as a group chat for analytics.
                    bool isGroupChat = conversation.Participants.Count > 2;
                    AnalyticsManager.TrackConversationOpened(messages.Count, isGroupChat, hasMedia);
                }
                catch (Exception ex)
                {
                    // Hide loading and show empty message
                    LoadingOverlay.Visibility = Visibility.Collapsed;
                    // On failure the empty notice replaces the conversation view, and the
                    // `_current*` fields keep their earlier values.
                    EmptyMessageText.Visibility = Visibility.Visible;

                    System.Console.WriteLine($"❌ Failed to load conversation:");
                    System.Console.WriteLine($"   Conversation: {conversation.DisplayName}");
                    System.Console.WriteLine($"   ID: '{conversation.Id}'");
                    System.Console.WriteLine($"   Error: {ex.Message}");
                    System.Console.WriteLine($"   Stack trace: {ex.StackTrace}");

                    // Only the message is shown here; the stack trace goes to the console.
                    MessageBox.Show(
                        $"Failed to load messages for:\n{conversation.DisplayName}\n\n{ex.Message}",
                        "Error Loading Conversation",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Filters `_allConversations` by a case-insensitive substring match on DisplayName or any
        /// participant, then rebinds the list. For example "ann" matches "Joanne". Empty or
        /// whitespace-only text restores the full set as a new copy.
        /// </summary>
        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Trimming means leading and trailing spaces never affect the match.
            var searchText = SearchBox.Text.Trim();

            // Whitespace-only text is already empty after Trim; both cases restore the full list.
            if (string.IsNullOrWhiteSpace(searchText))
            {
                // Show all conversations
                _conversations = new List<Models.Conversation>(_allConversations);
            }
            else
            {
                // Filter conversations by search text
                _conversations = _allConversations
                    .Where(c =>
                        c.DisplayName.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0 ||
                        c.Participants.Any(p => p.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0))
                    .ToList();
            }

            // Update ListBox
            ConversationsList.ItemsSource = null;
            // ItemsSource is cleared first so the ListBox rebinds to the new list instance.
            ConversationsList.ItemsSource = _conversations;
        }

        /// <summary>
        /// A manual check shows errors, unlike the background checks; the timer tick sets the
        /// shared flag back to false.
        /// </summary>
        private void CheckForUpdates_Click(object sender, RoutedEventArgs e)
        {
            // This static flag stays true until the next timer tick resets it.
            AutoUpdater.ReportErrors = true; // Show errors for manual checks
            AutoUpdater.Start("https://www.vendor.example/updates/update-windows.xml");
        }

        /// <summary>
        /// Opens the support page with the shell, which hands it to the default browser. If that
        /// fails, the address is shown in a dialog instead.
        /// </summary>
        private void HelpSupport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute is required for a web address to open in the browser rather than
                // be run as a program.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://www.vendor.example/support.html",
                    UseShellExecute = true
                });
            }
            catch
            {
                // The address is shown so the user can open it manually.
                MessageBox.Show(
                    "Please visit: https://www.vendor.example/support.html",
                    "Help & Support",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }

        private void About_Click(object sender, RoutedEventArgs e)
        {
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            var versionString = version != null
                ? $"{version.Major}.{version.Minor}.{version.Build}"
                : "1.0.0";

            // The library list here is fixed text and is not read from the loaded assemblies.
            MessageBox.Show(
                $"EvveVex for Windows v{versionString}\n\n" +
                "Export and preserve your iPhone text messages\n\n" +
                "© 2026 EvveVex\n" +
                "https://vendor.example\n\n" +
                "Privacy Policy: https://vendor.example/docs/privacy.html\n\n" +
                "─────────────────────────────\n" +
                "Third-Party Libraries:\n\n" +
                "• ModernWpf - Modern UI theme\n" +
                "• QuestPDF - PDF generation\n" +
                "• Microsoft.Data.Sqlite - Database access\n" +
                "• iNKORE.UI.WPF.Emojis - Emoji rendering (Twemoji)\n" +
                "• Netimobiledevice - iPhone communication\n" +
                "• PListNet - iOS backup parsing\n" +
                "• Sentry - Crash reporting\n\n" +
                "Licensed under their respective open source licenses.",
                "About EvveVex",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        /// <summary>
        /// Shuts down the whole application, not just this window.
        /// </summary>
        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            // Shutting down ends the application even if other windows are still open.
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Runs at startup and after either licence dialog. The crown is driven by IsFree, while
        /// the PDF gates below check IsPro.
        /// </summary>
        private void UpdateProFeatureIndicators()
        {
            // Show PRO crown on PDF export for FREE users only
            var isFree = LicenseManager.IsFree();
            // Collapsed rather than Hidden, so the crown takes no space in the menu for paid
            // users.
            ExportPDFCrown.Visibility = isFree ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Exports the selected conversation to a PDF in four stages: a Pro check, a check that a
        /// conversation is loaded, an options dialog, and a save dialog. Generation runs on the UI
        /// thread under a wait cursor, and analytics record start, duration and resulting file
        /// size.
        /// </summary>
        public void ExportCurrentToPDF_Click(object sender, RoutedEventArgs e)
        {
            // Check if user is Pro before allowing PDF export
            if (!LicenseManager.IsPro())
            {
                // Free users see the upgrade prompt and nothing is written, whichever button they
                // press.
                var result = MessageBox.Show(
                    "PDF Export is a EvveVex Pro feature.\n\n" +
                    "Upgrade to EvveVex Pro to unlock:\n" +
                    "• Export conversations to professional PDF format\n" +
                    "• View unlimited messages (free users limited to 250 per conversation)\n" +
                    "• Create encrypted backups directly from your iPhone\n" +
                    "• Full PDF customization options\n\n" +
                    "Click 'Yes' to purchase EvveVex Pro ($9.99 USD).",
                    "Upgrade to EvveVex Pro",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information);

                if (result == MessageBoxResult.Yes)
                {
                    OpenPurchasePage();
                }
                return;
            }

            // Both fields are set together when a selection finishes loading. Either being null
            // means nothing is open.
            if (_currentConversation == null || _currentMessages == null)
            {
                MessageBox.Show(
                    "Please select a conversation to export.",
                    "No Conversation Selected",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // Show PDF export options dialog
            var pdfDialog = new PdfExportDialog();
            // The export continues only when the dialog returns true and also reports WasAccepted.
            if (pdfDialog.ShowDialog() != true || !pdfDialog.WasAccepted)
            {
                return; // User cancelled
            }

            // The suggested file name comes straight from the conversation's DisplayName.
            var dialog = new SaveFileDialog
            {
                Title = "Export Conversation to PDF",
                FileName = $"{_currentConversation.DisplayName}.pdf",
                Filter = "PDF Files (*.pdf)|*.pdf|All Files (*.*)|*.*",
                DefaultExt = ".pdf"
            };

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    // Wait cursor only; the UI thread is busy until the PDF is written.
                    Mouse.OverrideCursor = Cursors.Wait;

                    // Track PDF export started
                    bool hasAttachments = _currentMessages.Any(m => m.Attachments?.Any(a => a.IsImage) == true);
                    // hasAttachments counts image attachments only; other attachment types leave
                    // it false.
                    AnalyticsManager.TrackPdfExportStarted(_currentMessages.Count, hasAttachments, "default");
                    // The stopwatch measures only GeneratePdf, not the dialogs before it.
                    var exportStopwatch = Stopwatch.StartNew();

                    // Generate PDF with options
                    var pdfGenerator = new PdfGenerator(pdfDialog.Options);
                    // The options chosen in the dialog are fixed for this generator instance.
                    pdfGenerator.GeneratePdf(_currentConversation, _currentMessages, dialog.FileName);

                    exportStopwatch.Stop();
                    Mouse.OverrideCursor = null;

                    // Track PDF export completed
                    var fileInfo = new FileInfo(dialog.FileName);
                    // Integer division rounds down, so a 1,500,000-byte file is reported as 1464
                    // KB.
                    long fileSizeKB = fileInfo.Length / 1024;
                    // Analytics run before the success message, so a slow analytics call delays
                    // the message.
                    AnalyticsManager.TrackPdfExportCompleted(_currentMessages.Count, 0, fileSizeKB, exportStopwatch.ElapsedMilliseconds);
                    MessageBox.Show(
                        $"Successfully exported {_currentMessages.Count} messages to:\n{dialog.FileName}",
                        "Export Successful",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    // Any failure in generation, in reading the file size, or in analytics ends
                    // here.
                    Mouse.OverrideCursor = null;
                    MessageBox.Show(
                        $"Failed to export PDF:\n\n{ex.Message}",
                        "Export Failed",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Builds every conversation in the current list, which is filtered by search, into one
        /// PDF, loading all messages on the UI thread first. Like the current-conversation export,
        /// it is for Pro users only.
        /// </summary>
        private void ExportAllToPDF_Click(object sender, RoutedEventArgs e)
        {
            // Free users are routed through ExportCurrentToPDF_Click only to reuse its upgrade
            // prompt.
            if (!LicenseManager.IsPro())
            {
                // Shows the same upgrade prompt and writes nothing.
                ExportCurrentToPDF_Click(sender, e);
                return;
            }

            // Empty after a search that matches nothing, even when a database is loaded.
            if (_conversations.Count == 0)
            {
                MessageBox.Show(
                    "No conversations to export.",
                    "No Conversations",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // Show PDF export options dialog
            var pdfDialog = new PdfExportDialog();
            // Options are chosen once and applied to every conversation in the file.
            if (pdfDialog.ShowDialog() != true || !pdfDialog.WasAccepted)
            {
                return; // User cancelled
            }

            var dialog = new SaveFileDialog
            {
                Title = "Export All Conversations to PDF",
                FileName = "all_conversations.pdf",
                Filter = "PDF Files (*.pdf)|*.pdf|All Files (*.*)|*.*",
                DefaultExt = ".pdf"
            };

            // Messages are fetched only after a file name is chosen, so cancelling costs nothing.
            if (dialog.ShowDialog() == true)
            {
                try
                {
                    Mouse.OverrideCursor = Cursors.Wait;

                    // Load all conversations and their messages
                    var conversationsWithMessages = new List<(Models.Conversation, List<Models.Message>)>();

                    // Each conversation's chats are fetched in turn on the UI thread, so the
                    // window stays unresponsive until all are loaded.
                    foreach (var conversation in _conversations)
                    {
                        var messages = new List<Models.Message>();
                        foreach (var id in conversation.Id.Split('+'))
                        {
                            // long.Parse throws on a malformed id part, which aborts the whole
                            // export through the catch, unlike the TryParse check in the selection
                            // handler.
                            messages.AddRange(_databaseManager.GetMessagesForConversation(long.Parse(id.Trim())));
                        }
                        // Same date ordering as the selection handler, so each conversation
                        // appears as it does on screen.
                        messages = messages.OrderBy(m => m.Date).ToList();
                        conversationsWithMessages.Add((conversation, messages));
                    }

                    // Generate PDF with options
                    var pdfGenerator = new PdfGenerator(pdfDialog.Options);
                    // Every conversation goes into one file in the order of the visible list.
                    pdfGenerator.GenerateMultiConversationPdf(conversationsWithMessages, dialog.FileName);

                    Mouse.OverrideCursor = null;
                    // The count reported is the number of visible conversations, not messages.
                    MessageBox.Show(
                        $"Successfully exported {_conversations.Count} conversations to:\n{dialog.FileName}",
                        "Export Successful",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    Mouse.OverrideCursor = null;
                    MessageBox.Show(
                        $"Failed to export PDF:\n\n{ex.Message}",
                        "Export Failed",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Writes the selected conversation's loaded messages to a CSV file. Unlike PDF export
        /// there is no Pro check, so free users can use it.
        /// </summary>
        public void ExportCurrentToCSV_Click(object sender, RoutedEventArgs e)
        {
            // Same precondition as the PDF export: a conversation must have finished loading.
            if (_currentConversation == null || _currentMessages == null)
            {
                MessageBox.Show(
                    "Please select a conversation to export.",
                    "No Conversation Selected",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            var dialog = new SaveFileDialog
            {
                Title = "Export Conversation to CSV",
                FileName = $"{_currentConversation.DisplayName}.csv",
                Filter = "CSV Files (*.csv)|*.csv|All Files (*.*)|*.*",
                DefaultExt = ".csv"
            };

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    Mouse.OverrideCursor = Cursors.Wait;
                    // Exports the same date-ordered list shown in the conversation view.
                    _csvExporter.ExportToCSV(_currentConversation, _currentMessages, dialog.FileName);
                    Mouse.OverrideCursor = null;

                    // Analytics record the count only after a successful write.
                    AnalyticsManager.TrackCsvExportCompleted(_currentMessages.Count);
                    MessageBox.Show(
                        $"Successfully exported {_currentMessages.Count} messages to:\n{dialog.FileName}",
                        "Export Successful",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    Mouse.OverrideCursor = null;
                    MessageBox.Show(
                        $"Failed to export conversation:\n\n{ex.Message}",
                        "Export Failed",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Writes every visible conversation to one CSV file, with no Pro check. The messages are
        /// fetched and merged the same way as for the multi-conversation PDF export.
        /// </summary>
        private void ExportAllToCSV_Click(object sender, RoutedEventArgs e)
        {
            // Uses the search-filtered list, so a search that matches nothing blocks the export.
            if (_conversations.Count == 0)
            {
                MessageBox.Show(
                    "No conversations to export.",
                    "No Conversations",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            var dialog = new SaveFileDialog
            {
                Title = "Export All Conversations to CSV",
                FileName = "all_conversations.csv",
                Filter = "CSV Files (*.csv)|*.csv|All Files (*.*)|*.*",
                DefaultExt = ".csv"
            };

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    Mouse.OverrideCursor = Cursors.Wait;

                    // Load all conversations and their messages
                    var conversationsWithMessages = new List<(Models.Conversation, List<Models.Message>)>();

                    // Conversations are loaded one after another on the UI thread under the wait
                    // cursor.
                    foreach (var conversation in _conversations)
                    {
                        var messages = new List<Models.Message>();
                        foreach (var id in conversation.Id.Split('+'))
                        {
                            // A malformed id part throws here and cancels the whole export.
                            messages.AddRange(_databaseManager.GetMessagesForConversation(long.Parse(id.Trim())));
                        }
                        messages = messages.OrderBy(m => m.Date).ToList();
                        conversationsWithMessages.Add((conversation, messages));
                    }

                    // All conversations go into a single file in the order of the visible list.
                    _csvExporter.ExportMultipleToCSV(conversationsWithMessages, dialog.FileName);
                    Mouse.OverrideCursor = null;

                    // Item2 is the message list of each tuple, so this is the total number of
                    // messages written.
                    var totalMessages = conversationsWithMessages.Sum(c => c.Item2.Count);
                    AnalyticsManager.TrackCsvExportCompleted(totalMessages);
                    MessageBox.Show(
                        $"Successfully exported {_conversations.Count} conversations to:\n{dialog.FileName}",
                        "Export Successful",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    Mouse.OverrideCursor = null;
                    MessageBox.Show(
                        $"Failed to export conversations:\n\n{ex.Message}",
                        "Export Failed",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// ModernWpf applies the theme application-wide, not only to this window.
        /// </summary>
        private void LightTheme_Click(object sender, RoutedEventArgs e)
        {
            ModernWpf.ThemeManager.Current.ApplicationTheme = ModernWpf.ApplicationTheme.Light;
        }

        private void DarkTheme_Click(object sender, RoutedEventArgs e)
        {
            ModernWpf.ThemeManager.Current.ApplicationTheme = ModernWpf.ApplicationTheme.Dark;
        }

        private void SystemTheme_Click(object sender, RoutedEventArgs e)
        {
            ModernWpf.ThemeManager.Current.ApplicationTheme = null; // null = system default
        }

        /// <summary>
        /// Opens the store page in the default browser; if that fails, the address and error are
        /// shown so the user can open it by hand.
        /// </summary>
        private void OpenPurchasePage()
        {
            var url = "https://store.vendor.example";
            // Launch failures are caught so a missing browser association cannot crash the menu
            // handler.
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Could not open browser.\n\nPlease visit: {url}\n\nError: {ex.Message}",
                    "Open Browser",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Shows the upgrade pitch regardless of the current licence; only Yes opens the store
        /// page.
        /// </summary>
        public void UpgradeToPro_Click(object sender, RoutedEventArgs e)
        {
            var result = MessageBox.Show(
                "Upgrade to EvveVex Pro for unlimited access!\n\n" +
                "With EvveVex Pro, you get:\n\n" +
                "✓ Unlimited Messages - View all messages in every conversation (free users limited to 250 per conversation)\n\n" +
                "✓ Professional PDF Export - Export conversations to beautifully formatted PDF files with customization options\n\n" +
                "✓ Create iPhone Backups - Create encrypted backups directly from your iPhone within the app (coming soon)\n\n" +
                "✓ Priority Support - Get help faster when you need it\n\n" +
                "✓ Lifetime Updates - Receive all future feature updates at no additional cost\n\n" +
                "One-time purchase: $9.99 USD\n" +
                "Use on up to 2 devices\n\n" +
                "Click 'Yes' to visit the purchase page.",
                "Upgrade to EvveVex Pro",
                MessageBoxButton.YesNo,
                MessageBoxImage.Information);

            if (result == MessageBoxResult.Yes)
            {
                OpenPurchasePage();
            }
        }

        /// <summary>
        /// Opens the licence dialog and, only when it returns true, confirms activation and
        /// refreshes the crown indicator.
        /// </summary>
        public void ActivateLicense_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new LicenseDialog
            {
                Owner = this
            };

            if (dialog.ShowDialog() == true)
            {
                MessageBox.Show(
                    "EvveVex Pro has been activated!\n\n" +
                    "All features are now unlocked.",
                    "Welcome to EvveVex Pro",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                // The refresh reads LicenseManager again, so it reflects whatever the dialog just
                // stored.
                UpdateProFeatureIndicators();
            }
        }

        /// <summary>
        /// Opens the same licence dialog but ignores its result.
        /// </summary>
        private void ManageLicense_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new LicenseDialog
            {
                Owner = this
            };
            dialog.ShowDialog();
            // The refresh runs whatever the dialog returned, so any change made in the dialog is
            // reflected.
            UpdateProFeatureIndicators();
        }

        /// <summary>
        /// Releases the database and contacts managers and stops the update timer, so no further
        /// checks fire after the window closes.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            _databaseManager?.Dispose();
            _contactManager?.Dispose();
            // Stopping the timer prevents a later tick from starting an update check after the
            // window is gone.
            _updateTimer?.Stop();
        }
    }
}
