/*
 * The view model behind the main window keeps the session, the list of sync folders, an activity
 * log, a browser over the synced library and a browser over cloud folders, and exposes them as
 * observable properties and commands. Each command built in the constructor runs a method that
 * calls AuthClient, SyncEngine, CoreDatabase, CoreConfig or CloudStorageService and writes its
 * outcome into Headline, Progress and the status labels. IsBusy keeps sync, init and login from
 * overlapping, and CloudLoading does the same for cloud refreshes. Cloud navigation shares
 * currentCloudFolderId, currentCloudFolderForUi, CurrentFolderPath and CloudPathLabel; each move
 * sets them and then calls RefreshCloudAsync, which rereads the folder. StartPeriodicSync repeats
 * the sync every minute while signed in, until Dispose cancels it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.Input;
using Core.Storage.Cloud;
using Core.Storage.Config;
using Core.Storage.Database;
using Core.Storage.Sync;
using Microsoft.Win32;
using System.Runtime.Versioning;
using System.Collections.ObjectModel;
using System.Linq;
using Core.Desktop.Models;
using Core.Desktop.Theme;

namespace Core.Desktop.ViewModels;

public partial class MainWindowViewModel : ObservableObject, IDisposable
{
  /// <summary>
  /// Time between ticks of RepeatChecksAsync, which only syncs on a tick when LoggedIn is true.
  /// </summary>
  private static readonly TimeSpan PeriodicSyncInterval = TimeSpan.FromMinutes(1);
  /// <summary>
  /// Cloud folders keyed by ID, with keys compared without regard to case. NavigateCloudToPathAsync
  /// replaces the whole content, while opening a folder or going up adds one entry.
  /// </summary>
  private readonly Dictionary<string, CloudFolder?> _expandedFolders = new(StringComparer.OrdinalIgnoreCase);
  /// <summary>
  /// Per-user Run key: ReadAutoStart reads the value named below from it and OnAutoStartChanged
  /// writes or deletes that value.
  /// </summary>
  private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
  private const string AutoStartValueName = "Core";

  /// <summary>
  /// The default prompt returns null, so with the parameterless constructor the sign-in loop in
  /// SessionActionAsync never runs.
  /// </summary>
  private readonly Func<Task<LoginInput?>> _promptLogin = () => Task.FromResult<LoginInput?>(null);
  /// <summary>
  /// Source of the running periodic loop; it stays null until StartPeriodicSync is called.
  /// </summary>
  private CancellationTokenSource? _periodicSync;

  /// <summary>
  /// The window hands on its pickers and the sign-in dialog. The view model opens its folder and
  /// save pickers through the main window's storage provider, so only the dialog is kept.
  /// </summary>
  public MainWindowViewModel(
    Func<Task<string?>> pickFolder, Func<Task<LoginInput?>> promptLogin, Func<FileDescriptor, Task<string?>> pickSaveFile)
    : this()
  {
    // The chained parameterless constructor runs first, so commands exist and the initial loads
    // have started before the real prompt replaces the default.
    _promptLogin = promptLogin;
  }

  /// <summary>
  /// Builds every command first, then reads the sync folders synchronously and starts cloud
  /// initialization without awaiting it. The constructor therefore returns before the database and
  /// API checks finish.
  /// </summary>
  public MainWindowViewModel()
  {
    RunCommand = new AsyncRelayCommand(RunInitAsync);
    SessionActionCommand = new AsyncRelayCommand(SessionActionAsync);
    LoginCommand = new AsyncRelayCommand(LoginAsync);
    LogoutCommand = new AsyncRelayCommand(LogoutAsync);
    OpenSyncFolderCommand = new AsyncRelayCommand<SyncFolderViewModel>(OpenSyncFolderAsync);
    OpenSyncedEntryCommand = new AsyncRelayCommand<SyncEntryViewModel>(OpenSyncedEntryAsync);
    ExportSyncFoldersCommand = new AsyncRelayCommand(ExportSyncFolders);
    RefreshCommand = new AsyncRelayCommand(RunSyncAsync);
    OpenLogsCommand = new RelayCommand(OpenLogs);
    OpenCoreFolderCommand = new RelayCommand(OpenCoreFolder);
    AddSyncFolderCommand = new AsyncRelayCommand(AddSyncFolder);
    // The folder is removed by its Path; a null folder gives a null path, which RemoveSyncFolder
    // ignores.
    RemoveSyncFolderCommand = new RelayCommand<SyncFolderViewModel>(folder => RemoveSyncFolder(folder?.Path));
    RefreshCloudCommand = new AsyncRelayCommand(RefreshCloudAsync);
    // Enabled only while CanGoUp is true; OnCloudBrowserItemsChanged asks the command to re-query
    // this each time the list is replaced.
    CloudUpCommand = new AsyncRelayCommand(GoUpAsync, () => CanGoUp);
    OpenCloudItemCommand = new AsyncRelayCommand<CloudItemViewModel>(OpenCloudItemAsync);

    RefreshSyncFolders();
    // Fire and forget. LoadSyncSettingsAsync catches its own failures and the folder setup failure
    // ends up in Headline.
    _ = InitializeCloudAsync();
  }

  public IAsyncRelayCommand RefreshCommand { get; }
  public IRelayCommand OpenLogsCommand { get; }
  public IRelayCommand OpenCoreFolderCommand { get; }
  public IRelayCommand AddSyncFolderCommand { get; }
  public IRelayCommand<SyncFolderViewModel?> RemoveSyncFolderCommand { get; }
  public IAsyncRelayCommand RefreshCloudCommand { get; }
  public IAsyncRelayCommand CloudUpCommand { get; }
  public IAsyncRelayCommand<CloudItemViewModel?> OpenCloudItemCommand { get; }
  public IAsyncRelayCommand RunCommand { get; }
  public IAsyncRelayCommand SessionActionCommand { get; }
  public IAsyncRelayCommand<SyncFolderViewModel?> OpenSyncFolderCommand { get; }
  public IAsyncRelayCommand<SyncEntryViewModel?> OpenSyncedEntryCommand { get; }
  public IAsyncRelayCommand ExportSyncFoldersCommand { get; }

  /// <summary>
  /// Each [ObservableProperty] field generates a public property with the capitalised name, which
  /// raises change notification when set.
  /// </summary>
  [ObservableProperty] private string headline = "Core";
  [ObservableProperty] private string lastCheckText = "Jamais vérifié";
  /// <summary>
  /// Each of these initializers loads the configuration on its own, so all of them read the file as
  /// it stands when the object is built.
  /// </summary>
  [ObservableProperty] private string apiHost = CoreConfig.Load().Api.Host;
  [ObservableProperty] private string tenant = CoreConfig.Load().Api.Tenant;
  [ObservableProperty] private string userEmail = CoreConfig.Load().Credentials.Email;
  /// <summary>
  /// The &amp;&amp; short-circuits, so the Windows-only ReadAutoStart runs only on Windows; on
  /// other systems the value is false.
  /// </summary>
  [ObservableProperty] private bool autoStart = OperatingSystem.IsWindows() && ReadAutoStart();
  [ObservableProperty] private bool minimizeToTray = AuthClient.SavedMinimizeToTray();
  [ObservableProperty] private bool isBusy;
  [ObservableProperty] private int progress;
  [ObservableProperty] private ObservableCollection<SyncFolderViewModel> syncFolders = new();
  [ObservableProperty] private string syncFolderStatus = "";
  [ObservableProperty] private string activityText = "";
  [ObservableProperty] private string storedSizeLabel = "Stockage : -";
  [ObservableProperty] private List<ActivityEntryViewModel> activities = new();
  [ObservableProperty] private List<CloudItemViewModel> cloudBrowserItems = new();
  [ObservableProperty] private long cloudStoredBytes;
  [ObservableProperty] private bool cloudLoading;
  [ObservableProperty] private string cloudStatus = "";
  [ObservableProperty] private string cloudPathLabel = "/";
  [ObservableProperty] private bool canGoUp;
  [ObservableProperty] private bool trayNotificationsEnabled = true;
  [ObservableProperty] private bool initialSyncDone;
  [ObservableProperty] private string storageUsageLabel = "-";
  [ObservableProperty] private string loginEmail = "";
  [ObservableProperty] private string loginPassword = "";
  [ObservableProperty] private string loginMfaCode = "";
  [ObservableProperty] private bool mfaVisible;
  [ObservableProperty] private string loginResultMessage = "";
  /// <summary>
  /// StatusBrush, StatusText and SessionActionLabel are computed from LoggedIn, so a change to
  /// LoggedIn must raise their notifications too.
  /// </summary>
  [ObservableProperty]
  [NotifyPropertyChangedFor(nameof(StatusBrush), nameof(StatusText), nameof(SessionActionLabel))]
  private bool loggedIn;
  [ObservableProperty]
  [NotifyPropertyChangedFor(nameof(ActivitiesEmptyVisible))]
  private bool hasActivities;
  [ObservableProperty] private IBrush apiStatusBrush = DesignTokens.TextLow;
  [ObservableProperty] private string apiStatusText = "Vérification…";
  [ObservableProperty] private IBrush databaseStatusBrush = DesignTokens.TextLow;
  [ObservableProperty] private string databaseStatusText = "Vérification…";
  [ObservableProperty] private IBrush storageStatusBrush = DesignTokens.TextLow;
  [ObservableProperty] private string storageStatusText = "Vérification…";

  /// <summary>
  /// Green when signed in, low-contrast text colour otherwise; refreshed through the notification
  /// on loggedIn.
  /// </summary>
  public IBrush StatusBrush => LoggedIn ? DesignTokens.Success : DesignTokens.TextLow;
  public string StatusText => LoggedIn ? "Connecté" : "Déconnecté";
  public string SessionActionLabel => LoggedIn ? "Se déconnecter" : "Se connecter";
  public bool ActivitiesEmptyVisible => !HasActivities;
  /// <summary>
  /// Recomputed on read; the attribute on syncedBrowserItems raises its change notification when
  /// the list is replaced.
  /// </summary>
  public bool HasSyncedBrowserItems => SyncedBrowserItems.Count > 0;
  public bool SyncedBrowserEmptyVisible => !HasSyncedBrowserItems;
  public string CoreRootDir => CoreConfig.RootDir;

  /// <summary>The names of the folders from the cloud root down to the one shown.</summary>
  public ObservableCollection<string> CurrentFolderPath { get; } = new();

  /// <summary>
  /// The folder now listed; GoUpAsync starts from its ParentID.
  /// </summary>
  private CloudFolder? currentCloudFolderForUi;
  /// <summary>
  /// ID of the folder to list next. When blank, RefreshCloudAsync finds the folder from
  /// CloudPathLabel, and failing that from the root.
  /// </summary>
  private string? currentCloudFolderId;
  /// <summary>
  /// Root container ID, empty until NavigateCloudToPathAsync first looks it up; after that it is
  /// reused.
  /// </summary>
  private string rootCloudFolderId = "";

  /// <summary>
  /// Runs only when the whole list is replaced, not when an existing list is changed, which is why
  /// every update here assigns a new list.
  /// </summary>
  partial void OnCloudBrowserItemsChanged(List<CloudItemViewModel> value)
  {
    HasCloudItems = value.Count > 0;
    CloudEmptyVisible = !HasCloudItems;
    CloudUpCommand.NotifyCanExecuteChanged();
  }

  /// <summary>
  /// Runs on every UserEmail change, including those made by LoadSyncSettingsAsync and
  /// SessionActionAsync, so each one is written to the configuration.
  /// </summary>
  async partial void OnUserEmailChanged(string value)
  {
    await SaveUserEmailAsync(value);
  }

  private static Task SaveUserEmailAsync(string email)
  {
    var config = CoreConfig.Load();
    // The with-expressions copy the loaded records and change only the email, so all other
    // settings on disk are kept.
    CoreConfig.Save(config with { Credentials = config.Credentials with { Email = email } });
    return Task.CompletedTask;
  }

  /// <summary>
  /// The task is discarded; SaveProfileAsync reports its own success or failure in Headline.
  /// </summary>
  partial void OnMinimizeToTrayChanged(bool value) => _ = SaveProfileAsync();

  /// <summary>Writes or deletes the program's value under the Windows Run key; other systems have none.</summary>
  partial void OnAutoStartChanged(bool value)
  {
    // The registry API exists only on Windows; elsewhere a toggle changes the property but nothing
    // is stored.
    if (!OperatingSystem.IsWindows()) { return; }
    // CreateSubKey opens the key, or creates it if it is absent, so the write below always has a
    // key.
    using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
    if (value)
    {
      // Quoting keeps a path that contains spaces as one command when Windows starts it.
      key.SetValue(AutoStartValueName, $"\"{Environment.ProcessPath}\"");
    }
    else
    {
      // With throwOnMissingValue false, switching off when no value was written does not throw.
      key.DeleteValue(AutoStartValueName, throwOnMissingValue: false);
    }
  }

  [SupportedOSPlatform("windows")]
  private static bool ReadAutoStart()
  {
    // OpenSubKey returns null when the key is absent, which then reads as auto-start off.
    using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
    return key?.GetValue(AutoStartValueName) is not null;
  }

  /// <summary>
  /// The two computed properties that depend on this list are notified whenever it is replaced.
  /// </summary>
  [ObservableProperty]
  [NotifyPropertyChangedFor(nameof(HasSyncedBrowserItems), nameof(SyncedBrowserEmptyVisible))]
  private List<SyncEntryViewModel> syncedBrowserItems = new();
  [ObservableProperty] private bool hasCloudItems;
  [ObservableProperty] private bool cloudEmptyVisible = true;

  public IAsyncRelayCommand LoginCommand { get; }
  public IAsyncRelayCommand ForgotPasswordCommand { get; }
  public IAsyncRelayCommand LogoutCommand { get; }

  /// <summary>
  /// Checks the profile, runs the first import if needed, pulls changes, then updates the labels
  /// and reloads the folder, activity and library views. Progress goes from 10 to 100, or back to 0
  /// on failure.
  /// </summary>
  public async Task RunSyncAsync()
  {
    if (IsBusy) { return; }
    try
    {
      IsBusy = true;
      Headline = "Vérification…";
      Progress = 10;
      // If the profile call throws, the catch below reports it and no pull happens.
      var meta = await new AuthClient().MeAsync();

      // If the local known_fingerprint is missing, remote snapshot will all be `added`
      // and re-download every file — trigger init to sync state instead. Init has the same
      // re-entrancy guard, so the flag is lowered for it and raised again after.
      if (!InitialSyncDone && string.IsNullOrEmpty(CoreDatabase.ReadState("known_fingerprint")))
      {
        IsBusy = false;
        await RunInitAsync();
        IsBusy = true;
      }

      // Pull runs with IsBusy raised again, so other guarded commands return at once until
      // finally.
      var report = await new SyncEngine().PullAsync();
      StorageUsageLabel = $"{FormatBytes(meta.UsedBytes)} utilisés";
      StoredSizeLabel = $"Stockage : {FormatBytes(meta.UsedBytes)}";
      var when = DateTimeOffset.UtcNow.ToLocalTime().ToString("HH:mm");
      // With 3 affected items this adds " — 3 mises à jour"; with none it adds nothing.
      var countText = report.Affected > 0 ? $" — {report.Affected} mises à jour" : "";
      LastCheckText = $"Dernière vérification : {when}{countText}";
      Progress = 100;
      Headline = report.Affected > 0
        ? $"{report.Downloaded} téléchargé(s), {report.Deleted} supprimé(s)."
        : "Déjà à jour.";
      // The folder list reloads synchronously; the activity and library loads are started without
      // being awaited and may finish after IsBusy is cleared.
      RefreshSyncFolders();
      _ = LoadActivityAsync();
      _ = LoadSyncedBrowserAsync();
    }
    catch (Exception ex)
    {
      Headline = $"Échec : {ex.Message}";
      Progress = 0;
    }
    finally
    {
      IsBusy = false;
    }
  }

  /// <summary>
  /// Reads the library in pages of 100 until the reported total is covered, then shows files first
  /// and folders after, each group in page order.
  /// </summary>
  private async Task LoadSyncedBrowserAsync()
  {
    try
    {
      const long pageSize = 100;
      long page = 0;
      // long.MaxValue marks the total as unknown; the first page replaces it with result.Total.
      var total = long.MaxValue;
      var entries = new List<LibraryEntry>();
      var folderEntries = new List<LibraryEntry>();
      // With Total 250, pages 0, 1 and 2 are read (offsets 0, 100 and 200 are below 250), then
      // page 3 stops the loop. With Total 0 only the first page is read.
      while (page * pageSize < total || total == long.MaxValue)
      {
        var result = await new SyncEngine().LibraryAsync(pageSize, page);
        if (total == long.MaxValue)
        {
          total = result.Total;
        }

        entries.AddRange(result.Entries);
        folderEntries.AddRange(result.Folders);
        page++;

        // Caps the read at 2001 pages, which is 200,100 entries at this page size.
        if (page > 2000)
        {
          break;
        }
      }

      SyncedBrowserItems = entries.Concat(folderEntries).Select(entry =>
      {
        var isFolder = string.Equals(entry.Kind, "folder", StringComparison.OrdinalIgnoreCase);
        // Entries without a name show their external path instead.
        var entryName = string.IsNullOrWhiteSpace(entry.Name) ? entry.ExternalPath : entry.Name;
        return new SyncEntryViewModel(entry.ExternalPath, entryName,
          isFolder ? "-" : FormatBytes(entry.Size), entry.CreatedAt, isFolder);
      }).ToList();
    }
    catch
    {
      // Any failure, on any page, leaves an empty list rather than a partial one.
      SyncedBrowserItems = new List<SyncEntryViewModel>();
    }
  }

  public async Task LogoutAsync()
  {
    try
    {
      await new AuthClient().LogoutAsync();
    }
    catch
    {
      // Tokens are removed locally even if the API revocation fails.
    }

    // Local state is cleared whether or not the API call succeeded.
    LoggedIn = false;
    StoredSizeLabel = "Stockage : -";
    ActivityText = "";
    HasActivities = false;
    Activities = new List<ActivityEntryViewModel>();
    Progress = 0;
    Headline = "Déconnecté";
    RefreshSyncFolders();
  }

  /// <summary>
  /// Fills the activity list from the actions reported by a fresh pull, mapping each action type to
  /// a French title.
  /// </summary>
  public async Task LoadActivityAsync()
  {
    try
    {
      // Loading activity performs a pull; its actions are the journal's latest entries, so the list
      // shows what the sync before it did.
      var report = await new SyncEngine().PullAsync();
      var titleByType = new Dictionary<string, string>
      {
        ["login"] = "Connexion réussie",
        ["me"] = "Profil chargé",
        ["init"] = "Synchronisation initialisée",
        ["pull"] = "Synchronisation terminée",
        ["pull_download"] = "Fichier téléchargé",
        ["pull_delete"] = "Fichier supprimé",
        ["library"] = "Bibliothèque chargée",
      };
      // Downloads and deletes show their path and no description; other types show the added,
      // updated, deleted and unchanged counts. Unknown types use the raw type as title. Every
      // entry gets the time of loading, formatted with the invariant culture.
      Activities = report.Actions.Select(action => new ActivityEntryViewModel(
        action.Type is "pull_download" or "pull_delete" ? action.Path : null,
        titleByType.GetValueOrDefault(action.Type, action.Type),
        action.Type is "pull_download" or "pull_delete"
          ? ""
          : $"Course détectée : {action.Added} ajouté(s), {action.Updated} mis à jour, {action.Deleted} supprimé(s), {action.Unchanged} inchangé(s)",
        action.Type is "pull_download" or "pull_delete" ? action.Path : "",
        DateTimeOffset.UtcNow.ToLocalTime().ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture))).ToList();
    }
    catch (Exception ex)
    {
      // The error becomes a single row, so HasActivities turns true and the message is visible.
      Activities = new List<ActivityEntryViewModel> { new(null, "Erreur", ex.Message, "", "") };
    }
    HasActivities = Activities.Any();
  }
  /// <summary>
  /// Sends the login fields and turns the result into LoggedIn, MfaVisible and a message; a second
  /// call while busy returns at once.
  /// </summary>
  public async Task LoginAsync()
  {
    if (IsBusy) { return; }
    IsBusy = true;
    LoginResultMessage = "Connexion en cours…";
    var result = await new AuthClient().LoginAsync(LoginEmail, LoginPassword, LoginMfaCode);
    IsBusy = false;

    switch (result)
    {
      case LoginResult.Success: LoggedIn = true; LoginResultMessage = ""; break;
      // MfaVisible is the signal SessionActionAsync uses to prompt again, this time for the code.
      case LoginResult.MfaRequired: MfaVisible = true; LoginResultMessage = "Saisissez le code à 6 chiffres."; break;
      case LoginResult.BadCredentials: LoginResultMessage = "Email ou mot de passe incorrect."; break;
      case LoginResult.RateLimited: LoginResultMessage = "Trop de tentatives, réessayez plus tard."; break;
      // Every other result, including any value added later to LoginResult, falls here.
      default: LoginResultMessage = "Serveur indisponible. Réessayez."; break;
    }
  }

  /// <summary>
  /// Signed in, signs out. Signed out, asks for the credentials and signs in with them, asking
  /// again while the account wants its MFA code.
  /// </summary>
  private async Task SessionActionAsync()
  {
    if (LoggedIn)
    {
      await LogoutAsync();
      return;
    }

    // A null from the prompt means the dialog was cancelled, and the method ends without signing
    // in.
    var input = await _promptLogin();
    while (input is not null)
    {
      var config = CoreConfig.Load();
      // The tenant from the dialog is saved to the configuration before the login call.
      CoreConfig.Save(config with { Api = config.Api with { Tenant = input.Tenant } });
      Tenant = input.Tenant;
      // Setting UserEmail also saves it through OnUserEmailChanged.
      UserEmail = input.Email;
      LoginEmail = input.Email;
      LoginPassword = input.Password;
      LoginMfaCode = input.MfaCode;
      // Cleared before each attempt, so only a fresh MfaRequired result loops again.
      MfaVisible = false;
      await LoginAsync();
      // For example, a first attempt answered with MfaRequired prompts once more; if that prompt
      // is cancelled the loop ends still signed out.
      input = MfaVisible ? await _promptLogin() : null;
    }

    if (LoggedIn)
    {
      // After a successful sign-in, the database and API checks and the folder setup run again,
      // and the folder list is reloaded.
      await InitializeCloudAsync();
      RefreshSyncFolders();
    }
  }

  private async Task InitializeCloudAsync()
  {
    await LoadSyncSettingsAsync();
    try
    {
      // Failure here is shown in Headline but does not undo the status set by
      // LoadSyncSettingsAsync.
      await CloudStorageService.EnsureCoreFoldersAsync();
    }
    catch (Exception ex)
    {
      Headline = $"Échec : {ex.Message}";
    }
  }

  /// <summary>
  /// Probes the local database, then the API, and sets the status colour and text of each; a
  /// working profile call also marks the session open.
  /// </summary>
  private async Task LoadSyncSettingsAsync()
  {
    try
    {
      // The value is discarded; the call only checks that the database can be read.
      CoreDatabase.ReadState("known_fingerprint");
      (DatabaseStatusBrush, DatabaseStatusText) = (DesignTokens.Success, "Ouverte");
    }
    catch
    {
      (DatabaseStatusBrush, DatabaseStatusText) = (DesignTokens.Danger, "Indisponible");
    }

    try
    {
      // If this throws, LoggedIn keeps its current value and only the API status changes.
      var meta = await new AuthClient().MeAsync();
      // A stored token that still works means the session is open.
      LoggedIn = true;
      (ApiStatusBrush, ApiStatusText) = (DesignTokens.Success, "En ligne");
      ApiHost = meta.ApiBaseUrl is not null ? CoreConfig.Load().Api.Host : null;

      var config = CoreConfig.Load();
      // The saved email wins, then the profile's email, otherwise an empty one; each assignment
      // also goes through OnUserEmailChanged.
      if (!string.IsNullOrWhiteSpace(config.Credentials.Email))
      {
        UserEmail = config.Credentials.Email;
      }
      else if (!string.IsNullOrWhiteSpace(meta.Email))
      {
        UserEmail = meta.Email;
      }
      else
      {
        UserEmail = "";
      }
    }
    catch (Exception ex)
    {
      // Keep profile offline / unauthenticated as editable. An HTTP status means the API answered.
      (ApiStatusBrush, ApiStatusText) = ex is HttpRequestException { StatusCode: not null }
        ? (DesignTokens.Success, "En ligne")
        : (DesignTokens.Danger, "Injoignable");
    }
  }

  /// <summary>
  /// Saves the tray setting through AuthClient and reports the outcome in Headline.
  /// </summary>
  public async Task SaveProfileAsync()
  {
    try
    {
      await new AuthClient().SaveProfileAsync(MinimizeToTray);
      Headline = "Profil enregistré localement.";
    }
    catch (Exception ex)
    {
      Headline = $"Impossible d'enregistrer le profil : {ex.Message}";
    }
  }

  /// <summary>
  /// Tries, in order: show the folder's matching cloud path, open the local folder in Explorer,
  /// open its nearest existing parent, or report it as missing.
  /// </summary>
  public async Task OpenSyncFolderAsync(SyncFolderViewModel? folder)
  {
    var path = folder?.Path;
    if (string.IsNullOrWhiteSpace(path)) { return; }
    try
    {
      // A non-null result means the local folder maps to a cloud path, which the cloud browser
      // then shows.
      var cloudPath = CoreDatabase.ResolveCloudPath(path);
      if (cloudPath is not null)
      {
        await NavigateCloudToPathAsync(cloudPath);
        Headline = $"Dossier affiché dans le cloud : {CloudPathLabel}";
        return;
      }

      if (Directory.Exists(path))
      {
        System.Diagnostics.Process.Start(
            new System.Diagnostics.ProcessStartInfo("explorer.exe")
            {
              Arguments = "\"" + path + "\"",
              UseShellExecute = true
            });
        return;
      }

      var parent = Path.GetDirectoryName(path);
      // Walks up until a folder exists: for C:\a\b\c with only C:\a present, C:\a is opened. The
      // name of a drive root has no parent, which ends the loop.
      while (!string.IsNullOrWhiteSpace(parent) && !Directory.Exists(parent))
      {
        parent = Path.GetDirectoryName(parent);
      }

      if (Directory.Exists(parent))
      {
        System.Diagnostics.Process.Start(
            new System.Diagnostics.ProcessStartInfo("explorer.exe")
            {
              Arguments = "\"" + parent + "\"",
              UseShellExecute = true
            });
        // The message names the requested path, not the parent that was opened.
        Headline = $"Dossier introuvable localement. Dossier parent ouvert : {path}";
        return;
      }

      Headline = $"Introuvable : {path}";
    }
    catch (Exception ex)
    {
      Headline = $"Impossible d'ouvrir {path} : {ex.Message}";
    }
  }

  /// <summary>
  /// Resolves a slash-separated cloud path one name at a time from the root, and only when every
  /// part matches does it replace the shared browsing state and refresh.
  /// </summary>
  private async Task NavigateCloudToPathAsync(string cloudPath)
  {
    CoreStorage.Core.Initialize();
    if (string.IsNullOrWhiteSpace(rootCloudFolderId))
    {
      // The root ID is looked up once and kept for later calls.
      var root = CloudStorageService.ContainersForUser();
      rootCloudFolderId = root?.ID ?? "";
    }

    // For " /Docs/Photos " this gives "Docs/Photos" and then ["Docs", "Photos"]; empty parts from
    // doubled slashes are dropped.
    var relative = cloudPath.Trim().TrimStart('/');
    var segments = relative.Split('/', StringSplitOptions.RemoveEmptyEntries);
    string currentId = rootCloudFolderId;
    var folderStack = new List<string>();
    var expandedState = new Dictionary<string, CloudFolder?>(StringComparer.OrdinalIgnoreCase);

    foreach (var segment in segments)
    {
      var currentFolder = CloudStorageService.ContainersForUser(currentId);
      if (currentFolder is null)
      {
        Headline = $"Dossier cloud introuvable : {cloudPath}";
        return;
      }

      // Names match without regard to case and the first matching child wins.
      var child = currentFolder.EnumerateContainers()
        .FirstOrDefault(folder => string.Equals(folder.Name, segment, StringComparison.OrdinalIgnoreCase));
      if (child is null)
      {
        // Stopping here leaves the folder being shown and the breadcrumb as they were.
        Headline = $"Dossier cloud introuvable : {cloudPath}";
        return;
      }

      folderStack.Add(child.Name);
      expandedState[child.ID] = child;
      currentId = child.ID;
    }

    // The shared state is replaced only after the whole path has resolved.
    _expandedFolders.Clear();
    foreach (var kvp in expandedState)
    {
      _expandedFolders[kvp.Key] = kvp.Value;
    }

      CurrentFolderPath.Clear();
      foreach (var segment in folderStack)
      {
        CurrentFolderPath.Add(segment);
      }
    currentCloudFolderId = currentId;
    // Set true even for an empty path; RefreshCloudAsync recomputes it from the folder's ParentID.
    CanGoUp = true;
    CloudPathLabel = folderStack.Count == 0 ? "/" : "/" + string.Join('/', folderStack);
    // The refresh rebuilds the list and overwrites CloudPathLabel with the folder's own absolute
    // path.
    await RefreshCloudAsync();
  }

  /// <summary>
  /// For folders the claimed cloud location is tried first. A file's path is never a directory, so
  /// files skip the check below and open their nearest existing parent folder.
  /// </summary>
  public async Task OpenSyncedEntryAsync(SyncEntryViewModel? entry)
  {
    if (entry is null) { return; }
    var path = entry.ExternalPath;
    if (string.IsNullOrWhiteSpace(path)) { return; }
    if (entry.IsFolder)
    {
      var cloudTarget = ResolveClaimedCloudTarget(path);
      if (cloudTarget is not null)
      {
        await NavigateCloudToPathAsync(cloudTarget);
        Headline = $"Dossier affiché dans le cloud : {CloudPathLabel}";
        return;
      }
    }

    if (Directory.Exists(path))
    {
      System.Diagnostics.Process.Start(
          new System.Diagnostics.ProcessStartInfo("explorer.exe")
          {
            Arguments = "\"" + path + "\"",
            UseShellExecute = true
          });
      return;
    }

    var parent = Path.GetDirectoryName(path);
    while (!string.IsNullOrWhiteSpace(parent) && !Directory.Exists(parent))
    {
      parent = Path.GetDirectoryName(parent);
    }

    if (Directory.Exists(parent))
    {
      System.Diagnostics.Process.Start(
          new System.Diagnostics.ProcessStartInfo("explorer.exe")
          {
            Arguments = "\"" + parent + "\"",
            UseShellExecute = true
          });
      Headline = $"Fichier introuvable localement. Dossier parent ouvert : {path}";
      return;
    }

    Headline = $"Introuvable : {path}";
  }

  /// <summary>
  /// Maps a local path to the cloud path of the container it was claimed into, or to null when
  /// there is no claim or the container cannot be found.
  /// </summary>
  private string? ResolveClaimedCloudTarget(string path)
  {
    // Trailing separators are trimmed, so "C:\x\" and "C:\x" look up the same claim.
    var normalized = path.Trim().TrimEnd('/', '\\');
    var claim = CoreDatabase.ResolveClaimForExternalPath(normalized);
    if (claim is null) { return null; }

    if (claim.Kind == ClaimKind.File)
    {
      // A file claim needs an object ID; the path returned is still that of its container, not of
      // the file.
      if (string.IsNullOrWhiteSpace(claim.ObjectID))
      {
        return null;
      }

      var folder = ResolveCloudFolderById(claim.ContainerID);
      if (folder is null) { return null; }

      var segments = new List<string>();
      var current = folder;
      // Collects names from the container up toward the root, stopping at a blank ParentID or a
      // parent that cannot be loaded.
      while (true)
      {
        segments.Add(current.Name);
        if (string.IsNullOrWhiteSpace(current.ParentID))
        {
          break;
        }

        var parent = ResolveCloudFolderById(current.ParentID);
        if (parent is null)
        {
          break;
        }

        current = parent;
      }

      segments.Reverse();
      // Reversed and joined with no leading slash; blank names, such as a root without a name, are
      // dropped.
      return string.Join('/', segments.Where(value => !string.IsNullOrWhiteSpace(value)));
    }

    if (claim.Kind == ClaimKind.Folder)
    {
      var folder = ResolveCloudFolderById(claim.ContainerID);
      if (folder is null) { return null; }

      var segments = new List<string>();
      var current = folder;
      while (true)
      {
        segments.Add(current.Name);
        if (string.IsNullOrWhiteSpace(current.ParentID))
        {
          break;
        }

        var parent = ResolveCloudFolderById(current.ParentID);
        if (parent is null)
        {
          break;
        }

        current = parent;
      }

      segments.Reverse();
      return string.Join('/', segments.Where(value => !string.IsNullOrWhiteSpace(value)));
    }

    return null;
  }

  /// <summary>
  /// Blank IDs and failed lookups both give null, so callers only need one check.
  /// </summary>
  private CloudFolder? ResolveCloudFolderById(string? id)
  {
    if (string.IsNullOrWhiteSpace(id))
    {
      return null;
    }

    try
    {
      return CloudStorageService.ContainersForUser(id);
    }
    catch
    {
      return null;
    }
  }

  /// <summary>
  /// The storage provider of the main window, or null when the app is not a classic desktop app or
  /// has no main window yet.
  /// </summary>
  private static IStorageProvider? GetStorageProvider() =>
    Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime { MainWindow: { } window }
      ? window.StorageProvider
      : null;

  /// <summary>
  /// Writes the API host, tenant, email and sync folders from the saved configuration to a JSON
  /// file the user picks.
  /// </summary>
  public async Task ExportSyncFolders()
  {
    if (!SyncFolders.Any()) { Headline = "Aucun dossier de synchro à exporter."; return; }
    var storage = GetStorageProvider();
    if (storage is null) { return; }
    var file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
    {
      SuggestedFileName = "core-sync-folders.json",
      DefaultExtension = "json",
      FileTypeChoices = new[] { new FilePickerFileType("JSON") { Patterns = new[] { "*.json" } } }
    });
    if (file is null) { return; }
    // The configuration is loaded again for each field, so the export reflects what is on disk.
    var bytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(
        new
        {
          version = CoreConfig.SchemaVersion,
          api = new { host = CoreConfig.Load().Api.Host, tenant = CoreConfig.Load().Api.Tenant },
          credentials = new { email = CoreConfig.Load().Credentials.Email },
          syncFolders = CoreConfig.Load().SyncFolders,
        },
        new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
    // The stream is closed before the success message is shown.
    await using (var stream = await file.OpenWriteAsync())
    {
      await stream.WriteAsync(bytes);
    }
    Headline = "Export enregistré.";
  }

  private void OpenCoreFolder()
  {
    System.Diagnostics.Process.Start(
        new System.Diagnostics.ProcessStartInfo("explorer.exe") { Arguments = "\"" + CoreRootDir + "\"", UseShellExecute = true });
  }

  private void OpenLogs()
  {
    System.Diagnostics.Process.Start(
        new System.Diagnostics.ProcessStartInfo("explorer.exe") { Arguments = "\"" + CoreConfig.RootDir + "\"", UseShellExecute = true });
  }

  private async Task AddSyncFolder()
  {
    var storage = GetStorageProvider();
    if (storage is null) { return; }
    var folders = await storage.OpenFolderPickerAsync(new FolderPickerOpenOptions
    {
      Title = "Choisir le dossier à synchroniser",
      SuggestedStartLocation = await storage.TryGetFolderFromPathAsync(
          Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)),
      AllowMultiple = false
    });
    // Only the first folder picked is used, and only if it has a local path.
    var folderName = folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
    if (string.IsNullOrWhiteSpace(folderName)) { return; }

    var config = CoreConfig.Load();
    // The case-insensitive set drops a new path that differs from an existing one only in case;
    // the existing spelling is kept.
    var existing = new HashSet<string>(config.SyncFolders, StringComparer.OrdinalIgnoreCase);
    existing.Add(folderName);
    // Saved sorted, so the list in the configuration stays in a fixed order.
    CoreConfig.Save(config with { SyncFolders = existing.OrderBy(path => path).ToArray() });
    RefreshSyncFolders();
  }

  private void RemoveSyncFolder(string? path)
  {
    if (string.IsNullOrWhiteSpace(path)) { return; }
    var config = CoreConfig.Load();
    // Every entry equal to the path, ignoring case, is removed.
    CoreConfig.Save(config with
    {
      SyncFolders = config.SyncFolders.Where(
          folder => !string.Equals(folder, path, StringComparison.OrdinalIgnoreCase)).ToArray(),
    });
    RefreshSyncFolders();
  }

  /// <summary>
  /// Runs the first library import unless the database already holds a fingerprint, and marks
  /// InitialSyncDone either way.
  /// </summary>
  public async Task RunInitAsync()
  {
    if (IsBusy) { return; }
    try
    {
      IsBusy = true;
      Headline = "Initialisation de la bibliothèque…";
      Progress = 10;

      // First init when local DB already has a manifest fingerprint → only pull needed.
      if (CoreDatabase.ReadState("known_fingerprint") != null)
      {
        // Any non-null fingerprint counts here, even an empty one, while RunSyncAsync treats an
        // empty one as missing.
        InitialSyncDone = true;
        Headline = "Déjà initialisé.";
        Progress = 100;
        return;
      }

      var summary = await new SyncEngine().InitAsync();
      InitialSyncDone = true;
      StoredSizeLabel = $"Stockage : {FormatBytes(summary.UsedBytes)}";
      LastCheckText = $"Dernière vérification : {DateTimeOffset.UtcNow.ToLocalTime():HH:mm}";
      Progress = 100;
      // With 5 imported this reads "Initialisation terminée. 5 importés".
      Headline = $"Initialisation terminée. {(summary.Imported > 0 ? $"{summary.Imported} importés" : "Déjà à jour.")}";
    }
    catch (Exception ex)
    {
      Headline = $"Échec d'initialisation : {ex.Message}";
    }
    finally
    {
      IsBusy = false;
    }
  }

  /// <summary>
  /// Rebuilds the folder list from the configuration, marks each path OK or Introuvable by whether
  /// it exists locally, sorts by path and refreshes the storage summary.
  /// </summary>
  private void RefreshSyncFolders()
  {
    var paths = CoreConfig.Load().SyncFolders;
    SyncFolders = new(paths.Select(path => new SyncFolderViewModel(
        path, Directory.Exists(path) ? "OK" : "Introuvable"))
        .OrderBy(folder => folder.Path));
    RefreshCloudStorageSummary();
    SyncFolderStatus = "";
  }

  /// <summary>
  /// Reads the total stored size; a failure sets it to 0 and turns the storage status red.
  /// </summary>
  private void RefreshCloudStorageSummary()
  {
    try
    {
      CloudStoredBytes = CloudStorageService.TotalStoredBytes();
      StoredSizeLabel = $"Stockage : {FormatBytes(CloudStoredBytes)}";
      (StorageStatusBrush, StorageStatusText) = (DesignTokens.Success, "Disponible");
    }
    catch
    {
      CloudStoredBytes = 0;
      (StorageStatusBrush, StorageStatusText) = (DesignTokens.Danger, "Indisponible");
    }
  }

  /// <summary>
  /// Lists one cloud folder. The folder comes from currentCloudFolderId, or else from walking
  /// CloudPathLabel down from the root, or else from the root itself. A call made while another is
  /// running returns at once.
  /// </summary>
  private async Task RefreshCloudAsync()
  {
    if (CloudLoading) { return; }
    CloudLoading = true;
    try
    {
      CoreStorage.Core.Initialize();
      var folderId = currentCloudFolderId;

      if (string.IsNullOrWhiteSpace(folderId))
      {
        var root = CloudStorageService.ContainersForUser();
        var current = root;

        // The walk goes as far as names match: for "/Docs/Missing" it stops at Docs and lists that
        // folder.
        var segments = CloudPathLabel.Trim()
          .TrimStart('/')
          .Split('/', StringSplitOptions.RemoveEmptyEntries);
        foreach (var segment in segments)
        {
          var match = current?.EnumerateContainers()
            .FirstOrDefault(folder => string.Equals(folder.Name, segment, StringComparison.OrdinalIgnoreCase));
          if (match is null)
          {
            break;
          }

          current = match;
        }

        folderId = current?.ID;
      }

      if (string.IsNullOrWhiteSpace(folderId))
      {
        var root = CloudStorageService.ContainersForUser();
        if (root is null)
        {
          CloudStatus = $"Impossible d'accéder à {CloudStorageService.UserRootPath}.";
        }

        currentCloudFolderId = root?.ID;
        currentCloudFolderForUi = root;
        folderId = currentCloudFolderId;
      }

      var folder = CloudStorageService.ContainersForUser(folderId);
      var items = new List<CloudItemViewModel>();
      if (folder is not null)
      {
        // Subfolders come first, sorted by name, then the visible files, also sorted by name.
        foreach (var childFolder in folder.EnumerateContainers().OrderBy(item => item.Name))
        {
          items.Add(new CloudItemViewModel(
              childFolder.ID, childFolder.Name, "Folder", "-", childFolder.Modified.ToUniversalTime().ToString("g"),
              childFolder.Name));
        }

        // Objects flagged Hidden are never listed.
        foreach (var file in folder.EnumerateObjects().Where(item => !item.Hidden).OrderBy(item => item.Name))
        {
          items.Add(new CloudItemViewModel(
              file.ID, file.Name, "File", FormatBytes(file.Size), file.Uploaded.ToUniversalTime().ToString("g"),
              file.Checksum));
        }

        // The label always gets one leading slash and no trailing slash.
        CloudPathLabel = folder.AbsolutePath.TrimEnd('/');
        if (!CloudPathLabel.StartsWith("/"))
        {
          CloudPathLabel = "/" + CloudPathLabel.TrimStart('/');
        }

        // A folder without a parent is the root, so going up is disabled there.
        CanGoUp = folder.ParentID is not null;
        currentCloudFolderId = folder.ID;
        currentCloudFolderForUi = folder;
      }
      else
      {
        CanGoUp = false;
      }

      // Assigning a new list triggers OnCloudBrowserItemsChanged, which updates the empty flags
      // and the up command.
      CloudBrowserItems = items;
      CloudStatus = folder is null ? $"Chemin introuvable : {CloudStorageService.UserRootPath}" : $"{items.Count} élément(s).";
      RefreshCloudStorageSummary();
    }
    catch (Exception ex)
    {
      CloudBrowserItems = new List<CloudItemViewModel>();
      CloudStatus = $"Impossible de charger le cloud : {ex.Message}";
    }
    finally
    {
      CloudLoading = false;
    }
  }

  /// <summary>
  /// Opens a folder row; rows of any other kind are ignored.
  /// </summary>
  private async Task OpenCloudItemAsync(CloudItemViewModel? item)
  {
    if (item is null) { return; }
    if (item.Kind != "Folder") { return; }
    try
    {
      CoreStorage.Core.Initialize();
      var nextFolder = CloudStorageService.ContainersForUser(item.Id);
      if (nextFolder is null)
      {
        CloudStatus = $"Impossible d'ouvrir {item.Name}.";
        return;
      }

      _expandedFolders[nextFolder.ID] = nextFolder;
      // The breadcrumb grows by one name for each folder opened.
      CurrentFolderPath.Add(nextFolder.Name);
      currentCloudFolderId = nextFolder.ID;
      currentCloudFolderForUi = nextFolder;
      CanGoUp = nextFolder.ParentID is not null;
      // "Docs/Photos/" becomes "/Docs/Photos", and an empty path becomes "/".
      var cloudPath = nextFolder.AbsolutePath.TrimEnd('/');
      if (string.IsNullOrWhiteSpace(cloudPath))
      {
        cloudPath = "/";
      }
      else if (!cloudPath.StartsWith("/"))
      {
        cloudPath = "/" + cloudPath.TrimStart('/');
      }

      CloudPathLabel = cloudPath;
      // If a refresh is already running, this call returns at once and the list is not reloaded.
      await RefreshCloudAsync();
    }
    catch (Exception ex)
    {
      CloudStatus = $"Impossible d'ouvrir {item.Name} : {ex.Message}";
    }
  }

  /// <summary>
  /// Moves to the parent of the shown folder; at the root, where ParentID is null, nothing happens.
  /// </summary>
  private async Task GoUpAsync()
  {
    if (currentCloudFolderForUi?.ParentID is null)
    {
      return;
    }

    try
    {
      CoreStorage.Core.Initialize();
      var parent = CloudStorageService.ContainersForUser(currentCloudFolderForUi.ParentID);
      if (parent is null)
      {
        CloudStatus = "Impossible de remonter.";
        return;
      }

      _expandedFolders[parent.ID] = parent;
      // The breadcrumb always keeps at least one name.
      if (CurrentFolderPath.Count > 1)
      {
        CurrentFolderPath.RemoveAt(CurrentFolderPath.Count - 1);
      }

      currentCloudFolderId = parent.ID;
      currentCloudFolderForUi = parent;
      CanGoUp = parent.ParentID is not null;
      var cloudPath = parent.AbsolutePath.TrimEnd('/');
      if (string.IsNullOrWhiteSpace(cloudPath))
      {
        cloudPath = "/";
      }
      else if (!cloudPath.StartsWith("/"))
      {
        cloudPath = "/" + cloudPath.TrimStart('/');
      }

      CloudPathLabel = cloudPath;
      await RefreshCloudAsync();
    }
    catch (Exception ex)
    {
      CloudStatus = $"Impossible de remonter : {ex.Message}";
    }
  }

  private void RefreshCurrentCloudFolder()
  {
    RefreshCloudAsync().GetAwaiter().GetResult();
  }

  /// <summary>
  /// Divides by 1024 until the value is below 1024 or the largest unit is reached: 500 gives "500
  /// octets" and 1536 gives "1,5 ko" or "1.5 ko", depending on the current culture's decimal
  /// separator.
  /// </summary>
  private static string FormatBytes(long bytes)
  {
    string[] units = ["octets", "ko", "Mo", "Go", "To", "Po"];
    double value = bytes;
    var unitIndex = 0;
    while (value >= 1024 && unitIndex < units.Length - 1)
    {
      value /= 1024;
      unitIndex++;
    }

    return $"{value:0.#} {units[unitIndex]}";
  }

  /// <summary>Repeats the check while the window is open; <see cref="Dispose"/> stops it.</summary>
  public void StartPeriodicSync()
  {
    // Cancelling any earlier loop first keeps a single loop running.
    _periodicSync?.Cancel();
    _periodicSync = new CancellationTokenSource();
    _ = RepeatChecksAsync(_periodicSync.Token);
  }

  /// <summary>
  /// The first tick comes one interval after the start. A tick that comes while a sync is running
  /// gets its run skipped by the IsBusy check, and cancelling the token ends the wait with
  /// OperationCanceledException.
  /// </summary>
  private async Task RepeatChecksAsync(CancellationToken token)
  {
    using var timer = new PeriodicTimer(PeriodicSyncInterval);
    try
    {
      while (await timer.WaitForNextTickAsync(token))
      {
        if (LoggedIn) { await RunSyncAsync(); }
      }
    }
    catch (OperationCanceledException)
    {
      // The window closed.
    }
  }

  /// <summary>
  /// Cancels the periodic loop; nothing else is released here.
  /// </summary>
  public void Dispose() => _periodicSync?.Cancel();
}
