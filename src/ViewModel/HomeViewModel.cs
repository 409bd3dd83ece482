/*
 * Keeps the list of computers from ComputerService and the service and task rows stored in the
 * database, and keeps both observable collections in step with those stores by hand as computers
 * are added, removed or scanned. A scan runs each computer on a thread-pool task, then replaces
 * that computer's rows first in the database and then in Services. UpdateCredentials copies each
 * computer's credentials onto the chosen rows, initialises the injected UpdateCredentialsViewModel
 * and then raises OnNewTab. Task details go through MainViewModel, taken from App.ServiceProvider,
 * and Export writes the current Services rows through ExportService.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using ServiceCredentials.Database;
using ServiceCredentials.Dialogs;
using ServiceCredentials.Models;
using ServiceCredentials.Services;
using System.Collections;
using System.Collections.ObjectModel;

namespace ServiceCredentials.ViewModel
{
    /// <summary>
    /// The start tab: the computers, the discovery of their services and tasks, the export of the
    /// list, and the hand-off to the update credentials and task details tabs. Commands that need
    /// the owner window take it as object.
    /// </summary>
    public partial class HomeViewModel : ViewModelBaseWithId
    {
        private readonly ILogger<HomeViewModel> _log;
        private readonly SQLiteDbContext _db;
        private readonly ComputerService _computerService;
        private readonly ServiceScanner _scanner;
        private readonly ExportService _exportService;
        private readonly UpdateCredentialsViewModel _updateCredentialsVM;
        private readonly IDialogFacade _dialog;

        /// <summary>
        /// This tab's id, 1, which the override returns.
        /// </summary>
        private int _viewModelId = 1;
        public override int ViewModelId => _viewModelId;

        /// <summary>
        /// Raised only by UpdateCredentials, carrying the id of the update credentials view model
        /// so the subscriber can open that tab.
        /// </summary>
        public event EventHandler<NewTabEventArgs>? OnNewTab;

        /// <summary>
        /// Each [ObservableProperty] field gets a generated property with a capitalised name
        /// (Computers, SelectedComputer, NewComputerName and so on) that raises change
        /// notifications; the code below works through those properties.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<TargetComputer> computers;

        [ObservableProperty]
        private TargetComputer? selectedComputer;

        [ObservableProperty]
        private string newComputerName = string.Empty;

        [ObservableProperty]
        private ObservableCollection<TargetService> services;

        [ObservableProperty]
        private string operationLog = string.Empty;

        [ObservableProperty]
        private string statusMessage = string.Empty;

        public HomeViewModel(
            ILogger<HomeViewModel> logger,
            SQLiteDbContext dBContext,
            ComputerService computerService,
            ServiceScanner scanner,
            ExportService exportService,
            UpdateCredentialsViewModel updateCredentialsViewModel,
            IDialogFacade dialogFacade)
        {
            _log = logger;
            _db = dBContext;
            _computerService = computerService;
            _scanner = scanner;
            _exportService = exportService;
            _updateCredentialsVM = updateCredentialsViewModel;
            _dialog = dialogFacade;

            // Services is filled once with every stored row; from here on both collections change
            // only through the commands below.
            Computers = new ObservableCollection<TargetComputer>(_computerService.GetComputers());
            Services = new ObservableCollection<TargetService>(_db.Services.ToList());
        }

        #region Computers
        [RelayCommand]
        private void AddComputer()
        {
            // A name of only spaces trims to length 0, so it shows the prompt and leaves the text
            // box as it is.
            string name = NewComputerName.Trim();
            if (name.Length == 0)
            {
                StatusMessage = "Please enter a computer name.";
                return;
            }
            AddIfNotListed(name);
            // The box is cleared whether the name was new or already listed.
            NewComputerName = string.Empty;
        }

        private void AddIfNotListed(string name)
        {
            // Matching ignores case, so "srv01" is not added when "SRV01" is listed; the computer
            // is stored first and the object the service returns goes into the list.
            if (!Computers.Any(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            {
                Computers.Add(_computerService.AddComputer(name));
            }
        }

        [RelayCommand]
        private void RemoveComputer()
        {
            if (SelectedComputer is not { } computer)
                return;

            _computerService.RemoveComputer(computer);
            Computers.Remove(computer);
            // Rows are matched by exact, case-sensitive name here, unlike the check in
            // AddIfNotListed; ToList takes a copy because removing from the collection while
            // enumerating it would throw.
            foreach (var service in Services.Where(s => s.ComputerName == computer.Name).ToList())
            {
                Services.Remove(service);
            }
        }

        [RelayCommand]
        private void EditCredentials(object owner)
        {
            if (SelectedComputer is not { } computer)
                return;

            // The owner must be a Window or the cast throws; credentials are saved only when the
            // dialog ends with Save.
            if (_dialog.ShowEditCredentialsDialog((Window)owner, computer).DialogResult == DialogResult.Save)
            {
                _computerService.SaveCredentials(computer);
            }
        }

        [RelayCommand]
        private void ImportFromActiveDirectory(object owner)
        {
            var result = (SelectContainerDialogResult)_dialog.ShowSelectContainerDialog((Window)owner);
            if (result.DialogResult != DialogResult.Save)
                return;

            try
            {
                // Each name goes through the same duplicate check as a typed name; if the lookup
                // throws partway, the names added before it stay in the list.
                foreach (string name in _computerService.GetComputersInContainer(result.ContainerPath))
                {
                    AddIfNotListed(name);
                }
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Import from {ContainerPath} failed", result.ContainerPath);
                _dialog.ShowError("Import Error", "Failed to import computers: " + ex.Message);
            }
        }
        #endregion

        #region Discovery
        /// <summary>
        /// Scans one computer after the other off the UI thread; a computer's rows are replaced by
        /// what its scan found, and a failed computer keeps its rows.
        /// </summary>
        [RelayCommand]
        private async Task ScanServices()
        {
            // A copy is enumerated because the await below lets other commands change Computers
            // before the loop resumes.
            foreach (var computer in Computers.ToList())
            {
                AppendLog($"Scanning {computer.Name}...");
                try
                {
                    // The scan runs on the thread pool; when the command starts from the UI, the
                    // code after the await resumes on the UI thread, where the collections may be
                    // changed.
                    List<TargetService> found = await Task.Run(() => _scanner.ScanComputer(computer));

                    // Old rows go and new rows come in one SaveChanges; if it throws, the catch
                    // logs the error and the rows in Services are left as they were.
                    _db.Services.RemoveRange(_db.Services.Where(s => s.ComputerName == computer.Name));
                    _db.Services.AddRange(found);
                    _db.SaveChanges();

                    foreach (var service in Services.Where(s => s.ComputerName == computer.Name).ToList())
                    {
                        Services.Remove(service);
                    }
                    foreach (var service in found)
                    {
                        Services.Add(service);
                    }
                    // For example, a scan that returns 12 rows logs "SRV01: 12 services and tasks
                    // found.".
                    AppendLog($"{computer.Name}: {found.Count} services and tasks found.");
                }
                catch (Exception ex)
                {
                    _log.LogError(ex, "Scan of {ComputerName} failed", computer.Name);
                    AppendLog($"{computer.Name}: scan failed: {ex.Message}");
                }
            }
            // Written after the loop even when some computers failed.
            AppendLog("Scan complete.");
        }

        private void AppendLog(string line)
        {
            // Each line starts with the time in the current culture's long time pattern, such as
            // "14:05:09", and ends with a newline.
            OperationLog += $"{DateTime.Now:T} {line}{Environment.NewLine}";
        }
        #endregion

        #region Hand-off
        /// <summary>
        /// Opens the update credentials tab for the selected rows, with the current credentials of
        /// their computers for the IPC$ session.
        /// </summary>
        [RelayCommand]
        private void UpdateCredentials(object selectedItems)
        {
            // Items that are not TargetService rows are dropped; a null or non-enumerable
            // parameter gives an empty list and the prompt below.
            var selected = (selectedItems as IEnumerable)?.OfType<TargetService>().ToList() ?? new List<TargetService>();
            if (selected.Count == 0)
            {
                StatusMessage = "Please select the services and tasks to update.";
                return;
            }
            // The licence check comes after the empty check, so nothing is asked when nothing is
            // selected.
            if (!CanUseProFeature("Changing the credentials of services and tasks needs a Pro or Trial license."))
                return;

            foreach (var service in selected)
            {
                // Rows are matched to computers by exact name; a row whose computer is not listed
                // keeps the credentials it already had.
                if (Computers.FirstOrDefault(c => c.Name == service.ComputerName) is { } computer)
                {
                    service.UsernameUsed = computer.Username;
                    service.DomainUsed = computer.Domain;
                    service.PasswordUsed = computer.Password;
                }
            }

            // The same injected instance is initialised each time, before the tab is requested.
            _updateCredentialsVM.Initialize(selected);
            OnNewTab?.Invoke(this, new NewTabEventArgs
            {
                ViewModelId = _updateCredentialsVM.ViewModelId,
                TabName = "Update Credentials",
                ButtonType = ButtonTypes.Profile
            });
        }

        [RelayCommand]
        private void OpenTaskDetails(object selectedItem)
        {
            // Null, a row of another type or any other object gives the prompt.
            if (selectedItem is not TargetService { Type: TargetService.ServiceType.ScheduledTask } task)
            {
                StatusMessage = "Please select a scheduled task.";
                return;
            }
            App.ServiceProvider.GetRequiredService<MainViewModel>().OpenTaskDetails(task.DisplayName, task.ComputerName);
        }

        /// <summary>
        /// Exports the list to the file the user picks; the parameter is its extension: xlsx,
        /// pdf, csv or html.
        /// </summary>
        [RelayCommand]
        private void Export(string extension)
        {
            // For "pdf" the filter is "PDF file (*.pdf)|*.pdf" and the suggested name is
            // "ServiceCredentials.pdf".
            var dialog = new SaveFileDialog
            {
                Filter = $"{extension.ToUpperInvariant()} file (*.{extension})|*.{extension}",
                DefaultExt = extension,
                FileName = $"ServiceCredentials.{extension}"
            };
            // ShowDialog returns null or false when the user cancels.
            if (dialog.ShowDialog() != true)
                return;

            // The match is case-sensitive: "XLSX" or any unknown value goes to the HTML branch.
            // Only the Excel export is caught here; on failure it shows the error and returns
            // before the open prompt.
            switch (extension)
            {
                case "xlsx":
                    try
                    {
                        _exportService.ExportToExcel(Services, dialog.FileName);
                    }
                    catch (Exception ex)
                    {
                        _dialog.ShowError("Export Error", "Failed to export to Excel: " + ex.Message);
                        return;
                    }
                    break;
                case "pdf":
                    _exportService.ExportToPdf(Services, dialog.FileName);
                    break;
                case "csv":
                    _exportService.ExportToCsv(Services, dialog.FileName);
                    break;
                default:
                    _exportService.ExportToHtml(Services, dialog.FileName);
                    break;
            }
            // Reached only after an export has returned.
            _exportService.PromptToOpenFile(dialog.FileName);
        }
        #endregion
    }
}
