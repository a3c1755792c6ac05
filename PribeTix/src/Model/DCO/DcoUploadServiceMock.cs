using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization.Json;
using Microsoft.Extensions.Options;

namespace PribeTix.Model.DCO;

/// <summary>
/// DCO-Upload-Service Mock
/// </summary>
public class DcoUploadServiceMock : IDcoUploadService
{
    /// <summary>
    /// A simple playlist implementation to control different behaviours.
    /// </summary>
    public class Playlist
    {
        public const string Success = "S";
        public const string RecoverableError = "R";
        public const string UnknownHost = "U";
        public const string FatalError = "E";
        public const string InvalidToken = "T";
        public const string RecoverableErrorRetryQueue = "Q";
        public const string LoopForever = "L";
        private string _definition = "";

        /// <summary>
        /// Ctor.
        /// </summary>
        public Playlist()
        {
            // A new playlist always succeeds until a definition is assigned.
            _definition = Success;
            _index = 0;
        }

        /// <summary>
        /// The current definition
        /// </summary>
        public string Definition
        {
            get => _definition;
            set
            {
                _definition = value;
                // Assigning a definition restarts the sequence from its first character, even when
                // the same text is assigned again.
                _index = 0;
            }
        }

        private int _index;

        /// <summary>
        /// Gets the next behaviour.
        /// </summary>
        /// <returns></returns>
        public string GetNextBehaviour()
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
            // Returns the character at the cursor, then advances it unless it already sits on the
            // last character, so the last behaviour repeats for every later call. Example: "SRE"
            // yields S, R, E, E, E and so on. An empty definition makes Substring throw here, so a
            // definition needs at least one character.
            var behaviour = Definition.Substring(_index, 1);
            // For a one-character definition the cursor stays at 0, so that single behaviour
            // applies to every call.
            if (Definition.Length > 1 && _index < Definition.Length - 1)
            {
                _index++;
            }

            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT behaviour={behaviour} _index={_index} Definition={Definition}");
            return behaviour;
        }
    }
    /// <summary>
    /// GetClients and ClientsExist both draw from this playlist, so a call to either one advances
    /// the shared cursor for the other.
    /// </summary>
    public Playlist GetClientsPlaylist { get; set; }
    /// <summary>
    /// Shared by GetClients and ClientsExist for the Personalakte endpoint, so each call to either
    /// advances the same cursor.
    /// </summary>
    public Playlist GetClientsNpaPlaylist { get; set; }
    public Playlist GetDocumentTypePlaylist { get; set; }
    public Playlist UploadDocumentPlaylist { get; set; }
    public Playlist DxsoCreateJobPlaylist { get; set; }
    public Playlist DxsoAttachFileToJobPlaylist { get; set; }
    public Playlist DxsoFinalizeJobPlaylist { get; set; }

    /// <summary>
    /// Mocked availability of the service.
    /// </summary>
    public bool MockedIsUp { get; set; }

    /// <summary>
    /// Ctor
    /// </summary>
    public DcoUploadServiceMock(IOptions<AppSettings> appSettings)
    {
        // Without settings every playlist keeps its default single "S" behaviour.
        if (appSettings == null)
        {
            GetClientsPlaylist = new Playlist();
            GetClientsNpaPlaylist = new Playlist();
            GetDocumentTypePlaylist = new Playlist();
            UploadDocumentPlaylist = new Playlist();
            DxsoCreateJobPlaylist = new Playlist();
            DxsoAttachFileToJobPlaylist = new Playlist();
            DxsoFinalizeJobPlaylist = new Playlist();
        }
        else
        {
            // A missing setting falls back to "S", so each call succeeds unless a definition is
            // configured. Each call kind reads its own playlist, so their cursors advance
            // independently.
            GetClientsPlaylist = new Playlist() { Definition = appSettings.Value.GetClientsPlaylistDefinition ?? "S" };
            GetClientsNpaPlaylist = new Playlist() { Definition = appSettings.Value.GetClientsNpaPlaylistDefinition ?? "S" };
            GetDocumentTypePlaylist = new Playlist() { Definition = appSettings.Value.GetDocumentTypePlaylistDefinition ?? "S" };
            UploadDocumentPlaylist = new Playlist() { Definition = appSettings.Value.UploadDocumentPlaylistDefinition ?? "S" };
            DxsoCreateJobPlaylist = new Playlist() { Definition = appSettings.Value.DxsoCreateJobPlaylistDefinition ?? "S" };
            DxsoAttachFileToJobPlaylist = new Playlist() { Definition = appSettings.Value.DxsoAttachFileToJobPlaylistDefinition ?? "S" };
            DxsoFinalizeJobPlaylist = new Playlist() { Definition = appSettings.Value.DxsoFinalizeJobPlaylistDefinition ?? "S" };
        }

        // Must exist before the first TryEnterRequest call, which reads and prunes this list.
        _enteredRequestItems = new List<DateTime>();

        // Both endpoints are given entries up front so the dictionary holds a key for each even
        // before SetCancellationTokenSource is called.
        _cancellationTokenSources[EndpointToUse.Belege] = null;
        _cancellationTokenSources[EndpointToUse.Personalakte] = null;
    }

    /// <summary>
    /// Refreshes all tokens providing a new refresh token (see OIDC protocol).
    /// </summary>
    public void RefreshTokensWhenTooOld()
    {
        // For mock do nothing.
    }

    /// <summary>
    /// Rate limiting - forbid requests from now on if too many interactions have been made within a minute.
    /// </summary>
    /// <returns>true if we can go on (fewer than 500 requests in a minute).</returns>
    private readonly List<DateTime> _enteredRequestItems;
    /// <summary>
    /// Sliding one-minute window: timestamps at or before now minus 60 seconds are dropped, then
    /// the request is admitted only if fewer than 500 remain. A refused request adds no timestamp,
    /// so refusals don't lengthen the block. Example: with 500 entries still inside the window, the
    /// 501st call returns false and is not recorded.
    /// </summary>
    private bool TryEnterRequest()
    {
        // Get latest item not older than 60 seconds
        // remove all outdated items which contain new to old
        // add if < 500
        // Count
        try
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
            // Uses local time, so a clock change can make entries expire early or linger longer.
            var now = DateTime.Now;
            var limitTime = now.Subtract(new TimeSpan(0, 1, 0));

            var countStart = _enteredRequestItems.Count;
            // The matches are copied with ToList before removing, because removing from the list
            // while the Where query is still enumerating it would throw.
            var deleteItems = _enteredRequestItems.Where(d => d.CompareTo(limitTime) <= 0).ToList();
            var countDeleted = deleteItems.Count;
            // Remove deletes only the first equal value, but each entry in deleteItems was matched
            // one by one, so equal timestamps are all removed.
            deleteItems.ForEach(d => _enteredRequestItems.Remove(d));

            var success = _enteredRequestItems.Count < 500;
            if (success)
            {
                // The time is read again here, so the stored stamp can be slightly later than now.
                _enteredRequestItems.Add(DateTime.Now);
            }

            var countEnd = _enteredRequestItems.Count;
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT success={success} count={countStart}/{countDeleted}/{countEnd}");
            return success;
        }
        catch (Exception ex)
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
            Logger.Details.Error(ex, "Rethrown Exception");
            // Any failure in the limiter admits the request, so a limiter fault never blocks a
            // call.
            return true; // Don't stop the show because of eventual rate limiting errors.
        }
    }

    /// <summary>
    /// Gets the version infos for DCO upload.
    /// </summary>
    /// <param name="client">The client.</param>
    /// <returns>Modul version and allowed file extensions.</returns>
    public DuoVersionInfo? GetDuoVersionInfo(Client client)
    {
        if (client == null)
        {
            throw new ArgumentNullException(nameof(client));
        }

        try
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
            DuoVersionInfo? value = null;
            var resp = new HttpResponseMessage();
            if (TryEnterRequest())
            {
                // The 20 ms blocking wait imitates network latency on every admitted call, so
                // callers see a short delay as they would with a real request.
                Task.Run(async () => await Task.Delay(TimeSpan.FromMilliseconds(20))).Wait();
                value = DcoMockData.DuoVersionInfo;
            }
            else
            {
                // EnsureSuccessStatusCode throws HttpRequestException for a non-success code,
                // which makes the rate-limit refusal look like a real HTTP failure.
                resp.StatusCode = HttpStatusCode.TooManyRequests;
                // This throws, so value stays null and the return after it is never reached on
                // this path.
                resp.EnsureSuccessStatusCode();
            }

            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            return value;
        }
        catch (Exception ex)
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=RETHROW");
            Logger.Details.Error(ex, "Rethrown Exception");
            throw;
        }
    }

    /// <summary>
    /// Gets the companies.
    /// </summary>
    /// <returns>Lists available companies.</returns>
    public Client[] GetClients(EndpointToUse endpointToUse = EndpointToUse.Belege)
    {
        try
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
            Client[]? value = null;
            var resp = new HttpResponseMessage();
            if (TryEnterRequest())
            {
                // An endpoint value other than the two handled ones leaves value null and consumes
                // no playlist entry.
                switch (endpointToUse)
                {
                    case EndpointToUse.Belege:
                        Task.Run(async () => await Task.Delay(TimeSpan.FromMilliseconds(20))).Wait();
                        switch (GetClientsPlaylist.GetNextBehaviour())
                        {
                            case Playlist.Success:
                                value = DcoMockData.Clients;
                                break;
                            case Playlist.RecoverableError:
                                resp.StatusCode = HttpStatusCode.ServiceUnavailable;
                                // This throws, so the empty-array assignment after it is never
                                // reached.
                                resp.EnsureSuccessStatusCode();
                                value = new Client[0];
                                break;
                            // Every playlist letter other than "S" and "R", including "Q", "T",
                            // "L" and "U", is reported here as a 500 error.
                            default:
                                resp.StatusCode = HttpStatusCode.InternalServerError;
                                resp.EnsureSuccessStatusCode();
                                value = new Client[0];
                                break;
                        }
                        break;

                    case EndpointToUse.Personalakte:
                        Task.Run(async () => await Task.Delay(TimeSpan.FromMilliseconds(20))).Wait();
                        switch (GetClientsNpaPlaylist.GetNextBehaviour())
                        {
                            case Playlist.Success:
                                value = DcoMockData.ClientNpa;
                                break;
                            case Playlist.RecoverableError:
                                resp.StatusCode = HttpStatusCode.ServiceUnavailable;
                                resp.EnsureSuccessStatusCode();
                                value = new Client[0];
                                break;
                            default:
                                resp.StatusCode = HttpStatusCode.InternalServerError;
                                resp.EnsureSuccessStatusCode();
                                value = new Client[0];
                                break;
                        }
                        break;
                }
            }
            else
            {
                resp.StatusCode = HttpStatusCode.TooManyRequests;
                resp.EnsureSuccessStatusCode();
                value = new Client[0];
            }

            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            return value;
        }
        catch (Exception ex)
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=RETHROW");
            Logger.Details.Error(ex, "Rethrown Exception");
            throw;
        }
    }

    /// <summary>
    /// Gets the document types.
    /// </summary>
    /// <param name="client">The client.</param>
    /// <returns>
    /// Lists available document type.
    /// </returns>
    public DocumentType[] GetDocumentTypes(Client client)
    {
        try
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
            DocumentType[]? value = null;
            var resp = new HttpResponseMessage();
            if (TryEnterRequest())
            {
                Task.Run(async () => await Task.Delay(TimeSpan.FromMilliseconds(20))).Wait();
                switch (GetDocumentTypePlaylist.GetNextBehaviour())
                {
                    case Playlist.Success:
                        // Document types are looked up by the client's position in
                        // DcoMockData.Clients, so DcoMockData.DocumentTypes must keep the same
                        // order. A client id not found there gives a null result and no exception.
                        var idx = Array.FindIndex(DcoMockData.Clients, v => v.Id == client.Id);
                        if (idx >= 0)
                        {
                            value = DcoMockData.DocumentTypes[idx];
                        }
                        break;
                    case Playlist.RecoverableError:
                        resp.StatusCode = HttpStatusCode.ServiceUnavailable;
                        resp.EnsureSuccessStatusCode();
                        value = new DocumentType[0];
                        break;
                    default:
                        resp.StatusCode = HttpStatusCode.InternalServerError;
                        resp.EnsureSuccessStatusCode();
                        value = new DocumentType[0];
                        break;
                }
            }
            else
            {
                resp.StatusCode = HttpStatusCode.TooManyRequests;
                resp.EnsureSuccessStatusCode();
                value = new DocumentType[0];
            }

            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            return value;
        }
        catch (Exception ex)
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=RETHROW");
            Logger.Details.Error(ex, "Rethrown Exception");
            throw;
        }
    }

    /// <summary>
    /// Uploads the document.
    /// </summary>
    /// <param name="filePath">The file path to local file.</param>
    /// <param name="client">The client.</param>
    /// <param name="documentType">Type of the document.</param>
    /// <param name="note">Short note for document, max. 80 character.</param>
    /// <param name="sequenceGuid">Guid for the sequence a document belongs to. Empty ("" or null) in case of no sequence.</param>
    /// <param name="sequencePosition">Position within a sequence. 0 in case of no sequence.</param>
    /// <returns>
    /// Document ID.
    /// </returns>
    public Document UploadDocument(string filePath, Client client, DocumentType documentType, string note = "", string? sequenceGuid = null, int sequencePosition = 0)
    {
        try
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
            var value = new Document();
            // Opening the file for exclusive read/write and closing it at once throws when the
            // file is missing or locked by another process, so those failures surface before any
            // simulated network call or rate-limit entry.
            using (var exclusiveAccessProbe = new FileStream(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
            }

            var resp = new HttpResponseMessage();
            // Rate limit evaluation only needed for testing.
            // ReSharper disable once RedundantAssignment
            if (TryEnterRequest())
            {
                Task.Run(async () => await Task.Delay(TimeSpan.FromMilliseconds(20))).Wait();
                var behaviour = UploadDocumentPlaylist.GetNextBehaviour();
                switch (behaviour)
                {
                    case Playlist.Success:
                        // The same fixed id is returned for every successful upload.
                        value = new Document() { Id = "dc-id", DocumentType = documentType.Name };
                        break;
                    case Playlist.RecoverableError:
                        resp.StatusCode = HttpStatusCode.ServiceUnavailable;
                        resp.EnsureSuccessStatusCode();
                        break;
                    case Playlist.RecoverableErrorRetryQueue:
                        resp.StatusCode = HttpStatusCode.BadRequest;
                        // Thrown without using resp, so the BadRequest status set above never
                        // reaches the caller; only the message is carried.
                        throw new HttpRequestException("An error occurred while sending the request");
                    case Playlist.InvalidToken:
                        {
                            resp.StatusCode = HttpStatusCode.Forbidden;
                            // A 403 carrying an invalid_token error body, serialized the same way
                            // a service response would be.
                            var dcoError = new ErrorMessage
                            {
                                RequestId = "0a13eff2-44a9-4de6-90f0-1198241e7c22",
                                Error = "invalid_token",
                            };

                            using var ms = new MemoryStream();
                            var djsonSerializer = new DataContractJsonSerializer(typeof(ErrorMessage));
                            djsonSerializer.WriteObject(ms, dcoError);
                            // The stream is rewound after writing, otherwise the reader would
                            // start at the end and return an empty string.
                            ms.Position = 0;
                            var str = new StreamReader(ms).ReadToEnd();

                            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=CHECKPOINT serializedDcoError={str}");
                            throw new HttpResponseException(dcoError.Error, resp.StatusCode, str, dcoError);
                        }

                    case Playlist.LoopForever:
                        // Blocks the calling thread for good in one-second steps; only ending the
                        // process stops it.
                        while (true)
                        {
                            Task.Run(async () => await Task.Delay(TimeSpan.FromMilliseconds(1000))).Wait();
                        }

                    case Playlist.UnknownHost:
                        // The inner SocketException with HostNotFound mirrors a DNS failure, so
                        // callers that inspect the inner exception can tell it apart from HTTP
                        // errors.
                        throw new HttpRequestException("Der Host ist unbekannt", new SocketException((int)SocketError.HostNotFound));

                    // Any letter without its own case, including "E", raises a BadRequest with an
                    // invalid-document-type error body.
                    default:
                        resp.StatusCode = HttpStatusCode.BadRequest;
                        {
                            var dcoError = new ErrorMessage
                            {
                                ErrorUri = "http://www.datev.de/dnlexos/mobile/webApp.aspx?sq=DCO01010",
                                RequestId = "0a13eff2-44a9-4de6-90f0-1198241e7c22",
                                Error = "#DCO01010",
                                ErrorDescription = "restapi.InvalidDocumentTypeFault"
                            };
                            
                            using var ms = new MemoryStream();
                            var djsonSerializer = new DataContractJsonSerializer(typeof(ErrorMessage));
                            djsonSerializer.WriteObject(ms, dcoError);
                            ms.Position = 0;
                            var str = new StreamReader(ms).ReadToEnd();

                           Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=CHECKPOINT serializedDcoError={str}");
                            throw new HttpResponseException(dcoError.Error, resp.StatusCode, str, dcoError);
                        }
                }
            }
            else
            {
                resp.StatusCode = HttpStatusCode.TooManyRequests;
                resp.EnsureSuccessStatusCode();
            }

            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            return value;
        }
        catch (Exception ex)
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=RETHROW");
            Logger.Details.Error(ex, "Rethrown Exception");
            throw;
        }
    }

    /// <summary>
    /// Imports the document via DXSO.
    /// </summary>
    /// <param name="dxsoJobCreationInfo">The Dxso Job's creation info.</param>
    /// <param name="client">The client.</param>
    public DxsoJob DxsoCreateJob(Client client, DxsoJobCreationInfo dxsoJobCreationInfo)
    {
        try
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
            var value = new DxsoJob();

            var resp = new HttpResponseMessage();
            if (TryEnterRequest())
            {
                Task.Run(async () => await Task.Delay(TimeSpan.FromMilliseconds(20))).Wait();
                // ReSharper disable once RedundantAssignment
                var behaviour = DxsoCreateJobPlaylist.GetNextBehaviour();
                switch (behaviour)
                {
                    case Playlist.Success:
                        // The same fixed id is returned for every created job, so jobs can't be
                        // told apart by id.
                        value = new DxsoJob() { Id = "dc-id" };
                        break;
                    case Playlist.RecoverableError:
                        resp.StatusCode = HttpStatusCode.ServiceUnavailable;
                        resp.EnsureSuccessStatusCode();
                        break;
                    case Playlist.RecoverableErrorRetryQueue:
                        resp.StatusCode = HttpStatusCode.BadRequest;
                        throw new HttpRequestException("An error occurred while sending the request");
                    default:
                        resp.StatusCode = HttpStatusCode.InternalServerError;
                        resp.EnsureSuccessStatusCode();
                        break;
                }
            }
            else
            {
                resp.StatusCode = HttpStatusCode.TooManyRequests;
                resp.EnsureSuccessStatusCode();
            }

            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            return value;
        }
        catch (Exception ex)
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=RETHROW");
            Logger.Details.Error(ex, "Rethrown Exception");
            throw;
        }
    }

    /// <summary>
    ///  Attaches the file to Dxso Job.
    /// </summary>
    /// <param name="dxsoJob">The Dxso job.</param>
    /// <param name="filePath">Path to the local file.</param>
    /// <param name="client">The client.</param>
    /// <param name="documentType">Type of the document.</param>
    /// <param name="note">Short note for document, max. 80 characters.</param>
    /// <param name="originalFilename">The original filename to be used when uploading Files with Big Tip Tapper's file picker.</param>
    public void DxsoAttachFileToJob(string filePath, Client client, DxsoJob dxsoJob, DocumentType documentType, string note = "", string originalFilename = "")
    {
        try
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
            var resp = new HttpResponseMessage();
            if (TryEnterRequest())
            {
                Task.Run(async () => await Task.Delay(TimeSpan.FromMilliseconds(20))).Wait();
                // ReSharper disable once RedundantAssignment
                var behaviour = DxsoAttachFileToJobPlaylist.GetNextBehaviour();
                switch (behaviour)
                {
                    // Success has no side effect; the mock keeps no record of attached files.
                    case Playlist.Success:
                        break;
                    case Playlist.RecoverableError:
                        resp.StatusCode = HttpStatusCode.ServiceUnavailable;
                        resp.EnsureSuccessStatusCode();
                        break;
                    case Playlist.RecoverableErrorRetryQueue:
                        resp.StatusCode = HttpStatusCode.BadRequest;
                        throw new HttpRequestException("An error occurred while sending the request");
                    default:
                        resp.StatusCode = HttpStatusCode.InternalServerError;
                        resp.EnsureSuccessStatusCode();
                        break;
                }
            }
            else
            {
                resp.StatusCode = HttpStatusCode.TooManyRequests;
                resp.EnsureSuccessStatusCode();
            }

            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
        }
        catch (Exception ex)
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=RETHROW");
            Logger.Details.Error(ex, "Rethrown Exception");
            throw;
        }
    }

    /// <summary>
    /// Finalizes the Dxso job.
    /// </summary>
    /// <param name="dxsoJob">The Dxso job to be finalized.</param>
    /// <param name="client">The client.</param>
    public void DxsoFinalizeJob(Client client, DxsoJob dxsoJob)
    {

        try
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
            var resp = new HttpResponseMessage();
            if (TryEnterRequest())
            {
                Task.Run(async () => await Task.Delay(TimeSpan.FromMilliseconds(20))).Wait();
                // ReSharper disable once RedundantAssignment
                var behaviour = DxsoFinalizeJobPlaylist.GetNextBehaviour();
                switch (behaviour)
                {
                    case Playlist.Success:
                        break;
                    case Playlist.RecoverableError:
                        resp.StatusCode = HttpStatusCode.ServiceUnavailable;
                        resp.EnsureSuccessStatusCode();
                        break;
                    case Playlist.RecoverableErrorRetryQueue:
                        resp.StatusCode = HttpStatusCode.BadRequest;
                        throw new HttpRequestException("An error occurred while sending the request");
                    default:
                        resp.StatusCode = HttpStatusCode.InternalServerError;
                        resp.EnsureSuccessStatusCode();
                        break;
                }
            }
            else
            {
                resp.StatusCode = HttpStatusCode.TooManyRequests;
                resp.EnsureSuccessStatusCode();
            }

            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
        }
        catch (Exception ex)
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=RETHROW");
            Logger.Details.Error(ex, "Rethrown Exception");
            throw;
        }
    }

    /// <summary>
    /// Gets the status of the Dxso job.
    /// </summary>
    /// <param name="dxsoJob">The Dxso job.</param>
    /// <param name="client">The client.</param>
    /// <returns>The Dxso job status.</returns>
    public DxsoJobStatus DxsoGetJobStatus(Client client, DxsoJob dxsoJob)
    {
        // Always reports status 3 for any job, and it neither takes part in rate limiting nor uses
        // a playlist.
        return new DxsoJobStatus() { Id = dxsoJob.Id, Status = 3 };
    }

    /// <summary>
    /// Gets the Dxso Job's protocol entries.
    /// </summary>
    /// <param name="dxsoJob">The Dxso job.</param>
    /// <param name="client">The client.</param>
    /// <returns>The Dxso Job's protocol entries.</returns>
    public ProtocolEntry[] DxsoGetJobProtocolEntries(Client client, DxsoJob dxsoJob)
    {
        // Always returns these same two fixed entries, whatever the job.
        return new ProtocolEntry[]
        {
            new ProtocolEntry{ Text = "ERROR1", Filename = "FILENAME1" },            
            new ProtocolEntry{ Text = "ERROR2", Filename = "FILENAME2" },            
        };
    }

    /// <summary>
    /// Deletes the Dxso job from DuA.
    /// </summary>
    /// <param name="dxsoJob">The Dxso job.</param>
    /// <param name="client">The client.</param>
    /// <remarks>
    /// This function is needed, because duplicates names are not allowed within the protocol list.
    /// However, this scenario occurres only in quite evil environemnts or due to bugs. As soons as we
    /// are more rebust in building the job name, we can drop this function completely.
    /// If DxsoDeleteJob does not succeed, there is still the TargetApp start notification awaiting the
    /// runUID. So the file remaines in MangeBelege:\\DxsaWarte\DXSA, too - dispite of having been rejeceted/named like the
    /// new file.
    /// </remarks>
    public void DxsoDeleteJob(Client client, DxsoJob dxsoJob)
    {
        // Do nothing, but be native ...
    }

    /// <summary>
    /// Tries the log in to DATEV services via OIDC and initializes the http client.
    /// </summary>
    /// <param name="credentialAlreadyRestored">true, if the caller already has read the refresh token.</param>
    /// <remarks>
    /// This causes a browser window to be opened by Duo/default mail client to block during login process.
    /// </remarks>
    public void TryLoginAndInitializeHttpClient(bool credentialAlreadyRestored = false)
    {
        // Subscribers receive the fixed user name "mock" before IsLoggedIn turns true.
        var arguments = new Tuple<string, string>("mock", "user-logged-in");
        _currentlyLoggedInUserName?.Invoke(this, arguments);

        IsLoggedIn = true;
    }

    /// <summary>
    /// Gets or sets a value indicating whether this instance is logged in.
    /// </summary>
    /// <value>
    ///   <c>true</c> if this instance is logged in; otherwise, <c>false</c>.
    /// </value>
    public bool IsLoggedIn { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether [no companies available].
    /// </summary>
    /// <value>
    ///   <c>true</c> if [no companies available]; otherwise, <c>false</c>.
    /// </value>
    public bool NoCompaniesAvailable { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether [companies temporary unavailable].
    /// </summary>
    /// <value>
    ///   <c>true</c> if [companies temporary unavailable]; otherwise, <c>false</c>.
    /// </value>
    public bool CompaniesTemporaryUnavailable { get; set; }

    /// <summary>
    /// Tries the logout of DATEV services.
    /// </summary>
    /// <param name="logoutReason">The reason to logout.</param>
    public void TryLogout(string logoutReason)
    {
        // Logout is signalled by a null user name, with the reason carried in the second item.
        var arguments = new Tuple<string, string>(null!, logoutReason);
        _currentlyLoggedInUserName?.Invoke(this, arguments);

        IsLoggedIn = false;
    }

    /// <summary>
    /// Anything too old to proceed.
    /// </summary>
    /// <param name="logoutReason">The reason to logout.</param>
    public void AlreadyLoggedOut(string logoutReason)
    {
        // Unlike TryLogout, no event is raised here.
        IsLoggedIn = false;
    }

    /// <summary>
    /// A currently logged in user was observed.
    /// </summary>
    private EventHandler<Tuple<string, string>>? _currentlyLoggedInUserName;
    public event EventHandler<Tuple<string, string>> CurrentlyLoggedInUserName
    {
        add => _currentlyLoggedInUserName += value;
        remove => _currentlyLoggedInUserName -= value;
    }

    /// <summary>
    /// An OIDC error occurred.
    /// </summary>
    private EventHandler<string>? _currentlyOccuredOidcError;
    public event EventHandler<string> CurrentlyOccuredOidcError
    {
        add => _currentlyOccuredOidcError += value;
        remove => _currentlyOccuredOidcError -= value;
    }

    /// <summary>
    /// Refreshes the documenty types cache for a client folder.
    /// </summary>
    /// <param name="clientFolder">The client folder.</param>
    /// <returns>true if successfull, false otherwise.</returns>
    public bool RefreshDocTypesCache(ClientFolder clientFolder)
    {
        try
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
            var res = clientFolder.DocTypeCache;
            // This can throw when the rate limit is hit; the catch below turns that into a false
            // return.
            var duoVersionInfo = GetDuoVersionInfo(clientFolder.Client);
            if (duoVersionInfo != null)
            {
                var fileExtensions = duoVersionInfo.AllowedFileExtensions;
                // The allowed file extensions are what get stored as valid doc types.
                res.ValidDocTypes = fileExtensions.ToList();
                // The cache stays valid for 60 seconds after a successful refresh.
                res.ValidUntil = DateTime.Now + TimeSpan.FromSeconds(60);
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT ValidDocTypes={res.ValidDocTypes} ValidUntil={res.ValidUntil}");
                return true;
            }

            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT duoVersionInfo=null");
        }
        catch (Exception ex)
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour = IGNORE_EXCEPTION");
            Logger.Details.Error(ex, "Ignored Exception");
        }

        return false;
    }

    /// <summary>
    /// Force to read and check credential information.
    /// </summary>
    public bool ReadAndValidateCredential()
    {
        // Mock implementation. Never used in Mock, only in production code.
        return false;
    }

    /// <summary>
    /// Is the DatevRespondsEx currently up?
    /// </summary>
    public bool IsCurrentlyUp(EndpointToUse targetEndpoint)
    {
        // Both availability checks ignore the endpoint and report the same settable flag.
        return MockedIsUp;
    }

    /// <summary>
    /// Was the DatevRespondsEx recently up?
    /// </summary>
    public bool WasRecentlyUp(EndpointToUse targetEndpoint)
    {
        return MockedIsUp;
    }

    /// <summary>
    /// Cancellation token source configured to avoid duplicate calls while waiting for a semaphore for a target endpoint.
    /// </summary>
    private readonly Dictionary<EndpointToUse, CancellationTokenSource?> _cancellationTokenSources = new();

    /// <summary>
    /// Configures the cancellation token source allowing to avoid duplicate calls while waiting for a semaphore for a target endpoint.
    /// </summary>
    /// <param name="targetEndpoint">The target endpoint.</param>
    /// <param name="cancellationTokenSource">The cancellation token source.</param>
    public void SetCancellationTokenSource(EndpointToUse targetEndpoint, CancellationTokenSource? cancellationTokenSource)
    {
        // Stored only; no mock call reads these sources.
        _cancellationTokenSources[targetEndpoint] = cancellationTokenSource;
    }

    /// <summary>
    /// Are there any clients existing for mapping possibilities?
    /// </summary>
    /// <param name="endpointToUse">The endpoint to use.</param>
    /// <returns>true, if there are existing client (folders), false otherwise.</returns>
    public bool ClientsExist(EndpointToUse endpointToUse)
    {
        try
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
            var exist = false;
            var resp = new HttpResponseMessage();
            // Counts toward the same per-minute limit as every other call.
            if (TryEnterRequest())
            {
                switch (endpointToUse)
                {
                    case EndpointToUse.Belege:
                        Task.Run(async () => await Task.Delay(TimeSpan.FromMilliseconds(20))).Wait();
                        switch (GetClientsPlaylist.GetNextBehaviour())
                        {
                            case Playlist.Success:
                                exist = true;
                                break;
                            case Playlist.RecoverableError:
                                resp.StatusCode = HttpStatusCode.ServiceUnavailable;
                                resp.EnsureSuccessStatusCode();
                                break;
                            default:
                                resp.StatusCode = HttpStatusCode.InternalServerError;
                                resp.EnsureSuccessStatusCode();
                                break;
                        }
                        break;

                    case EndpointToUse.Personalakte:
                        Task.Run(async () => await Task.Delay(TimeSpan.FromMilliseconds(20))).Wait();
                        switch (GetClientsNpaPlaylist.GetNextBehaviour())
                        {
                            case Playlist.Success:
                                exist = true;
                                break;
                            case Playlist.RecoverableError:
                                resp.StatusCode = HttpStatusCode.ServiceUnavailable;
                                resp.EnsureSuccessStatusCode();
                                break;
                            default:
                                resp.StatusCode = HttpStatusCode.InternalServerError;
                                resp.EnsureSuccessStatusCode();
                                break;
                        }
                        break;
                }
            }
            else
            {
                resp.StatusCode = HttpStatusCode.TooManyRequests;
                resp.EnsureSuccessStatusCode();
            }

            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            return exist;
        }
        catch (Exception ex)
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=RETHROW");
            Logger.Details.Error(ex, "Rethrown Exception");
            throw;
        }
    }
}
