/*
 * Frame of the folder creation wizard. It offers the clients of the upload service with their
 * document types in the step the wizard holds (CreateDirectoryThirdStepViewModel) and, on Create,
 * makes a folder for each chosen client below the repository and a subfolder for each chosen
 * document type, on disk and in the repository, which is then saved. Names with characters
 * Windows forbids are adjusted, and DisplayAdjustedFoldernameMessageWindow tells the main window
 * to say so.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Reflection;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using PribeTix.Model;
using PribeTix.Model.DCO;

namespace PribeTix.ViewModel
{
    public class CreateDirectoryNavigationWindowViewModel : ViewModelBase, ICreateDirectoryNavigationWindowViewModel
    {
        private readonly IDcoUploadService _dcoUploadService;
        private readonly IAppDataService _appDataService;
        private bool _displayAdjustedFoldernameMessageWindow;

        public CreateDirectoryNavigationWindowViewModel(IDcoUploadService dcoUploadService, IAppDataService appDataService)
        {
            _dcoUploadService = dcoUploadService;
            _appDataService = appDataService;
            CurrentViewModel = new CreateDirectoryThirdStepViewModel(appDataService.DocumentRepository.ViewModel?.IsStaticJobDetection ?? false);
            CreateDirectoriesCommand = new RelayCommand<object>(window =>
            {
                CreateDirectories();
                CloseWindow(window);
            });
            LoadCompanyItems();
        }

        /// <summary>
        /// The step shown in the frame; its Is...ButtonVisible answers drive the frame's buttons.
        /// </summary>
        public ICreateDirectoryViewModel CurrentViewModel { get; }

        /// <summary>
        /// Creates the chosen folders; with the window as parameter it closes it afterwards.
        /// </summary>
        public ICommand CreateDirectoriesCommand { get; }

        public bool DisplayAdjustedFoldernameMessageWindow
        {
            get => _displayAdjustedFoldernameMessageWindow;
            private set
            {
                if (_displayAdjustedFoldernameMessageWindow != value)
                {
                    _displayAdjustedFoldernameMessageWindow = value;
                    OnPropertyChanged(nameof(DisplayAdjustedFoldernameMessageWindow));
                }
            }
        }

        public void UpdateAutomaticUpload()
        {
            _appDataService.DocumentRepository.ViewModel.UpdateAutomaticUpload();
        }

        /// <summary>
        /// One item per client of the upload service, with one sub item per document type; a
        /// document type whose subfolder the client already has is marked as created.
        /// </summary>
        public void LoadCompanyItems()
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");
                var companyItems = new ObservableCollection<CompanyItem>();
                foreach (var client in _dcoUploadService.GetClients() ?? Array.Empty<Client>())
                {
                    var clientFolder = FindClientFolder(client);
                    var subItems = (_dcoUploadService.GetDocumentTypes(client) ?? Array.Empty<DocumentType>())
                        .Select(documentType => new CompanySubItem
                        {
                            AssociatedDocumentType = documentType,
                            WasNotAlreadyCreated = clientFolder == null ||
                                                   !clientFolder.DocumentTypeSubfolders.Any(s => s.DocumentType?.Name == documentType.Name)
                        }).ToList();
                    companyItems.Add(new CompanyItem
                    {
                        ClientName = client.Name,
                        ConsultantNr = client.ConsultantNumber,
                        ClientNr = client.ClientNumber,
                        AssociatedClient = client,
                        CompanySubItems = subItems
                    });
                }

                var model = CurrentViewModel.Model;
                model.InitialCompanyItemsThirdStep = companyItems;
                model.CompanyItems = companyItems;
                model.RefreshSinceCompanyItemSelectionChanged();
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + $" event=METHOD_EXIT count={companyItems.Count}");
            }
            catch (Exception exception)
            {
                // Without the upload service the list stays empty; the window still opens.
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(exception, "Ignored Exception");
            }
        }

        /// <summary>
        /// For each selected document type of each client: the client's folder (found in the
        /// repository or made below it, named "consultant-client name") and in it a subfolder
        /// named after the document type. The repository is saved afterwards.
        /// </summary>
        public void CreateDirectories()
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");
                var repository = _appDataService.DocumentRepository;
                var failedPathArr = new List<string>();
                var adjusted = false;
                foreach (var companyItem in CurrentViewModel.Model.InitialCompanyItemsThirdStep ?? new ObservableCollection<CompanyItem>())
                {
                    var selectedSubItems = companyItem.CompanySubItems
                        .Where(s => s.IsSelected && s.WasNotAlreadyCreated).ToList();
                    if (selectedSubItems.Count == 0)
                    {
                        continue;
                    }

                    var clientFolder = FindClientFolder(companyItem.AssociatedClient);
                    var clientFolderPath = clientFolder?.FullPath;
                    if (clientFolder == null)
                    {
                        var folderName = $"{companyItem.ConsultantNr}-{companyItem.ClientNr} {companyItem.ClientName}";
                        var validFolderName = FilterUtils.ReplaceInvalidCharactersInFilename(folderName);
                        adjusted |= validFolderName != folderName;
                        clientFolderPath = Path.Combine(repository.FullPathOfRepository, validFolderName);
                        clientFolder = repository.AddClientFolderByCompany(companyItem, clientFolderPath);
                    }

                    foreach (var subItem in selectedSubItems)
                    {
                        var subfolderName = subItem.AssociatedDocumentType?.Name ?? string.Empty;
                        var validSubfolderName = FilterUtils.ReplaceInvalidCharactersInFilename(subfolderName);
                        adjusted |= validSubfolderName != subfolderName;
                        if (clientFolder.AddDocumentTypeSubfolderByCompanySubItem(subItem, Path.Combine(clientFolderPath, validSubfolderName), failedPathArr) != null)
                        {
                            subItem.WasNotAlreadyCreated = false;
                        }
                    }
                }

                DisplayAdjustedFoldernameMessageWindow = adjusted;
                if (failedPathArr.Count > 0 && repository.ViewModel != null)
                {
                    repository.ViewModel.FailedCreationPathArr = new ObservableCollection<string>(failedPathArr);
                    repository.ViewModel.InvalidBelegtypDuringCreationPopupIsOpen = true;
                    repository.ViewModel.ContainerIsShaded = true;
                }
                _appDataService.WriteDocumentRepositoryCarefully(repository.ViewModel);
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + $" event=METHOD_EXIT adjusted={adjusted} failed={failedPathArr.Count}");
            }
            catch (Exception exception)
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(exception, "Ignored Exception");
            }
        }

        private ClientFolder FindClientFolder(Client client)
        {
            return _appDataService.DocumentRepository.ClientFolders.FirstOrDefault(c =>
                c.Client != null && c.Client.ConsultantNumber == client.ConsultantNumber && c.Client.ClientNumber == client.ClientNumber);
        }

        /// <summary>
        /// Apart from CreateDirectories, because only this part needs WPF.
        /// </summary>
        private static void CloseWindow(object window)
        {
            (window as System.Windows.Window)?.Close();
        }
    }
}
