/*
 * Connects the main window to its view model by giving the view model three callbacks: pick a
 * folder to sync, show the login dialog and pick a save location. Each callback opens a platform
 * dialog and returns a local path or input, or null when the user cancels. The constructor also
 * sets the window icon and hooks the window's lifetime: opening starts the view model's periodic
 * sync, and closing disposes the view model.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Core.Desktop.ViewModels;
using Core.Desktop.Models;

namespace Core.Desktop.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        // The view model gets only these delegates, so every dialog it needs still runs through
        // this window's StorageProvider and owner.
        DataContext = new MainWindowViewModel(PickFolderAsync, PromptLoginAsync, PickSaveFileAsync);
        Icon = LoadWindowIcon();
        Opened += OnOpened;
        Closed += OnClosed;
    }

    private async Task<string?> PickFolderAsync()
    {
        var options = new FolderPickerOpenOptions
        {
            Title = "Choisir un dossier à synchroniser",
            AllowMultiple = false
        };
        var folders = await StorageProvider.OpenFolderPickerAsync(options);
        var folder = folders.FirstOrDefault();
        // Null when the picker is cancelled (empty list) or the folder has no local file-system
        // path.
        return folder?.TryGetLocalPath();
    }

    private Task<LoginInput?> PromptLoginAsync()
    {
        var vm = DataContext as MainWindowViewModel;
        // Prefills the dialog with the current tenant and email, or nulls when DataContext is not
        // a MainWindowViewModel.
        return LoginWindow.ShowDialogAsync(this, vm?.Tenant, vm?.UserEmail);
    }

    private async Task<string?> PickSaveFileAsync(FileDescriptor file)
    {
        var fileName = Path.GetFileName(file.Path);
        var options = new FilePickerSaveOptions
        {
            Title = "Enregistrer le fichier Core",
            SuggestedFileName = string.IsNullOrWhiteSpace(fileName) ? "core-file" : fileName
        };
        var target = await StorageProvider.SaveFilePickerAsync(options);
        return target?.TryGetLocalPath();
    }

    private static WindowIcon? LoadWindowIcon()
    {
        Uri[] candidates =
        [
            new("avares://Core.Desktop/Assets/core_logo.ico"),
            new("avares://Core.Desktop/Assets/core_logo.png"),
            new("avares://Core.Desktop/Assets/avalonia-logo.ico")
        ];
        // Takes the first candidate that exists in this order; if none exists, the last one is
        // opened anyway.
        var uri = candidates.FirstOrDefault(candidate => AssetLoader.Exists(candidate)) ?? candidates[^1];
        using var stream = AssetLoader.Open(uri);
        // The bitmap is decoded here, before the using statement disposes the stream.
        return new WindowIcon(new Bitmap(stream));
    }

    private void OnOpened(object? sender, EventArgs e)
    {
        // Only a MainWindowViewModel context starts the periodic sync; with any other context,
        // OnClosed disposes nothing either.
        if (DataContext is MainWindowViewModel viewModel)
        {
            viewModel.StartPeriodicSync();
        }
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        if (DataContext is MainWindowViewModel viewModel)
        {
            // Disposes the same view model instance that OnOpened started, at the close of the
            // window.
            viewModel.Dispose();
        }
    }
}
