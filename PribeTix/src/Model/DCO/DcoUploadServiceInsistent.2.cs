/*
 * Wraps another IDcoUploadService and repeats its remote calls when they fail with an
 * HttpRequestException whose message contains the too-many-requests status code 429. It waits a
 * configured number of seconds between attempts, up to a configured attempt limit. Each attempt is
 * bracketed by RequestCallTo and RequestReturnFrom on the upload flow controller, with the return
 * call in a finally block so failed attempts are closed too. The lookup methods (version info,
 * clients, document types, client existence) log and swallow any other failure and return an empty
 * or null result, while the upload and job methods rethrow it to the caller. Login, logout,
 * reachability checks, the company-availability flags and two events are forwarded to the wrapped
 * service, and document types go through a per-client cache service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace PribeTix.Model.DCO;

/// <summary>
/// All retry state lives in locals of each method, so concurrent calls on one instance share only
/// the wrapped service, the flow controller, the cache service and the two availability flags on
/// the wrapped service.
/// </summary>
public class DcoUploadServiceInsistent : IDcoUploadService
{
    /// <summary>
    /// Does the real work: every public member here ends in a call to it, and the
    /// NoCompaniesAvailable and CompaniesTemporaryUnavailable flags this class reads and writes are
    /// stored on it.
    /// </summary>
    private readonly IDcoUploadService                _originDcoUploadService;
    /// <summary>
    /// Supplies RepoLoadRetryDelayLimit (the 429 attempt ceiling), RepoLoadRetryDelaySecs (the
    /// pause between attempts) and DocTypesCacheValidityTimeSpanSeconds. The limit is read once per
    /// method call and the delay at every wait.
    /// </summary>
    private readonly AppSettings                      _appSettings;
    /// <summary>
    /// Every use goes through ?., so when this is null the RequestCallTo/RequestReturnFrom
    /// bracketing is skipped and the wrapped calls run without flow control.
    /// </summary>
    private readonly IUploadFlowControllerService     _uploadFlowControllerService;
    /// <summary>
    /// Stores document type arrays per client; only GetDocumentTypes reads it and writes to it.
    /// </summary>
    private readonly IDocumentTypeCacheService        _documentTypeCacheService;

    public DcoUploadServiceInsistent(
        IDcoUploadService originDcoUploadService, 
        AppSettings appSettings, 
        IUploadFlowControllerService uploadFlowControllerService, 
        IDocumentTypeCacheService documentTypeCacheService)
    {
        _originDcoUploadService = originDcoUploadService;
        _documentTypeCacheService = documentTypeCacheService;
        _appSettings = appSettings;
        _uploadFlowControllerService = uploadFlowControllerService;

        // These subscriptions route the wrapped service's events through this wrapper for as long
        // as the wrapped instance holds them; nothing in this class removes the handlers.
        _originDcoUploadService.CurrentlyLoggedInUserName += _uploadServiceInsistent_CurrentlyLoggedInUserName;
        _originDcoUploadService.CurrentlyOccuredOidcError += _uploadServiceInsistent_CurrentlyOccuredOidcError;
    }

    /// <summary>
    /// Forwarded directly, with no retry loop and no flow-controller bracketing.
    /// </summary>
    public void RefreshTokensWhenTooOld()
    {
        _originDcoUploadService.RefreshTokensWhenTooOld();
    }

    /// <summary>
    /// Returns the wrapped service's version info. It returns null when a non-429 failure occurs or
    /// the 429 attempt limit is reached, and no exception from the wrapped call reaches the caller.
    /// </summary>
    public DuoVersionInfo GetDuoVersionInfo(Client client)
    {
        DuoVersionInfo? duoVersionInfo = null;
        bool failed = false;
        bool succeeded = false;
        int retryCount = 0;
        // Worked example: with a limit of 3 and three 429 failures in a row, retryCount goes 1, 2,
        // 3 and the third reaches the limit, so there are three calls and two waits. A limit of 0
        // or 1 stops after the first 429 with no retry.
        int retryCountLimit = _appSettings.RepoLoadRetryDelayLimit;

        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
        // The loop runs until one flag is set: succeeded after a returned call, failed after a
        // non-429 exception or an exhausted 429 count.
        while (!failed && !succeeded)
        {
            OutgoingRequestItem? outgoingRequestItem = null;
            try
            {
                // Requested per attempt, not once per method, so every retry is a separate
                // outgoing request as far as the controller is concerned. If this call throws, the
                // item stays null and the exception goes through the same switch below.
                outgoingRequestItem = _uploadFlowControllerService?.RequestCallTo();
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=CALL_TO target=IDcoUploadService.GetDuoVersionInfo");
                duoVersionInfo = _originDcoUploadService.GetDuoVersionInfo(client);
                // Set only after the wrapped call returns, so an exception leaves succeeded false
                // and the result still null.
                succeeded = true;

                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=RETURN_FROM target=IDcoUploadService.GetDuoVersionInfo");
            }
            catch (Exception exception)
            {
                switch (exception)
                {
                    case HttpRequestException httpRequestException:
                     {
                         string details = httpRequestException.Message;

                         // Throttling is recognised by searching the message text for the digits
                         // of 429 rather than reading a status property, so any message that
                         // contains "429" anywhere is treated as throttling.
                         if (details.Contains($"{(int)HttpStatusCode.TooManyRequests}"))
                         {
                             Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=ABORT_FROM target=ICOUploadService.GetDuoVersionInfo behaviour=IGNORE_EXCEPTION exception={nameof(HttpRequestException)}");
                             retryCount++;
                             // Reaching the limit sets failed, so the loop ends without a further
                             // wait and the method returns null.
                             if (retryCount >= retryCountLimit)
                             {
                                 failed = true;
                             }

                             Logger.Details.Error(exception, "Ignored Exception");
                             break;
                         }

                         // A request failure without 429 in its message jumps to default and ends
                         // the loop at once, with no retry.
                         goto default;
                     }
                    default:
                        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=ABORT_FROM behaviour=IGNORE_EXCEPTION exception={exception.GetType().Name}");
                        Logger.Details.Error(exception, "Ignored Exception");
                        // Every exception other than a 429 HttpRequestException stops the loop on
                        // its first occurrence; it is logged and swallowed, and the null result is
                        // returned.
                        failed = true;
                        break;
                }
            }
            finally
            {
                // Runs after every attempt, successful or not, so each RequestCallTo is matched by
                // a RequestReturnFrom. The item is null here when RequestCallTo threw before
                // assigning it.
                _uploadFlowControllerService?.RequestReturnFrom(outgoingRequestItem);
            }

            // Only a 429 that has not yet reached the limit leaves both flags false, so the wait
            // falls between attempts and never after the last one.
            if (!failed && !succeeded)
            {
                // Task.Run followed by Wait blocks the calling thread for RepoLoadRetryDelaySecs.
                // The method stays synchronous, so the caller's thread is held for the whole retry
                // sequence, for example about ten seconds of waiting with a limit of 3 and a delay
                // of 5.
                Task.Run(async () =>
                { await Task.Delay(TimeSpan.FromSeconds(_appSettings.RepoLoadRetryDelaySecs)); }).Wait();
            }
        }
        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT AllowedFileExtensions={duoVersionInfo?.AllowedFileExtensions} failed={failed} succeeded={succeeded} retryCount={retryCount}");
        return duoVersionInfo;
    }

    /// <summary>
    /// Uses the same swallowing retry loop as GetDuoVersionInfo. It also translates the final
    /// failure into the NoCompaniesAvailable and CompaniesTemporaryUnavailable flags, which callers
    /// can read after getting null back.
    /// </summary>
    public Client[]? GetClients(EndpointToUse endpointToUse = EndpointToUse.Belege)
    {
        Client[]? clients = null;
        bool failed = false;
        bool succeeded = false;
        int retryCount = 0;
        int retryCountLimit = _appSettings.RepoLoadRetryDelayLimit;

        // Both flags are cleared before the first attempt so that after return they describe only
        // this call. These setters write through to the wrapped service. A success or an exhausted
        // 429 count leaves both flags false.
        NoCompaniesAvailable = false;
        CompaniesTemporaryUnavailable = false;

        Logger.Details.Debug( $"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
        while (!failed && !succeeded)
        {
            OutgoingRequestItem? outgoingRequestItem = null;
            try
            {
                outgoingRequestItem = _uploadFlowControllerService?.RequestCallTo();
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=CALL_TO target=IDcoUploadService.GetClients");
                clients = _originDcoUploadService.GetClients(endpointToUse);
                succeeded = true;

                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=RETURN_FROM target=IDcoUploadService.GetClients");
            }
            catch (Exception exception)
            {
                switch (exception)
                {
                    case HttpRequestException httpRequestException:
                     {
                         string details = httpRequestException.Message;
                         if (details.Contains($"{(int)HttpStatusCode.TooManyRequests}"))
                         {
                             Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=ABORT_FROM target=ICOUploadService.GetClients behaviour=IGNORE_EXCEPTION exception=HttpRequestException");
                             retryCount++;
                             if (retryCount >= retryCountLimit)
                             {
                                 failed = true;
                             }

                             Logger.Details.Error(exception, "Ignored Exception");
                             break;
                         }

                         // Falls through to default, so request failures without 429 also go
                         // through the flag classification below.
                         goto default;
                     }
                    default:
                     {
                         Logger.Details.Debug(
                             $"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} " +
                             $"event=ABORT_FROM " +
                             $"behaviour=IGNORE_EXCEPTION " +
                             $"exception={exception.GetType().Name}");
                         Logger.Details.Error(exception, "Ignored Exception");
                         failed = true;

                         // Classifies the failure that ended the loop. An HttpResponseException is
                         // judged by its status code; any other exception by asking the wrapped
                         // service whether the endpoint is currently up.
                         switch (exception)
                         {
                             case HttpResponseException httpResponseException:
                              {
                                  // 404 and 403 both mean no companies are available, and 503
                                  // means they are temporarily unavailable. Any other status, such
                                  // as 500, leaves both flags false.
                                  if (httpResponseException.ResponseStatusCode == HttpStatusCode.NotFound
                                      || httpResponseException.ResponseStatusCode == HttpStatusCode.Forbidden
                                  )
                                  {
                                      NoCompaniesAvailable = true;
                                  }
                                  else if (httpResponseException.ResponseStatusCode ==
                                           HttpStatusCode.ServiceUnavailable)
                                  {
                                      CompaniesTemporaryUnavailable = true;
                                  }

                                  break;
                              }
                             default:
                              {
                                  
                                  // A further call on the wrapped service, made inside the catch
                                  // block. If the endpoint reports up, both flags stay false. An
                                  // exception thrown by IsCurrentlyUp here is not caught, and it
                                  // leaves the method after the finally block has run.
                                  if  (_originDcoUploadService.IsCurrentlyUp(endpointToUse) == false)
                                  {
                                      
                                      CompaniesTemporaryUnavailable = true;
                                  }

                                  break;
                              }
                         }

                         break;
                     }
                }
            }
            finally
            {
                _uploadFlowControllerService?.RequestReturnFrom(outgoingRequestItem);
            }

            if (!failed && !succeeded)
            {
                Task.Run(async () =>
                { await Task.Delay(TimeSpan.FromSeconds(_appSettings.RepoLoadRetryDelaySecs)); }).Wait();
            }
        }
        // A null result is logged as the word null, so the exit line tells no result apart from an
        // empty array of length 0.
        string count = clients == null ? "null" : $"{clients.Length}";
        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT count={count} failed={failed} succeeded={succeeded} retryCount={retryCount}");
        return clients;
    }

    /// <summary>
    /// Works cache-first: a cached array for the client is returned as is, without contacting the
    /// wrapped service or the flow controller.
    /// </summary>
    public DocumentType[]? GetDocumentTypes(Client client)
    {
        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY clientFolder.Client.Id={client?.Id}");
        // Only a null from the cache counts as a miss. An empty cached array would be returned
        // directly, although this method never stores one.
        var documentTypes = _documentTypeCacheService.GetCachedDocumentTypes(client);
        if (documentTypes == null)
        {
            // GetNativeDocumentTypes starts from an empty array, so when every attempt fails it
            // returns an empty array; only a non-empty result is cached, so the next call reloads.
            documentTypes = GetNativeDocumentTypes(client);
            if (documentTypes != null && documentTypes.Length > 0)
            {
                _documentTypeCacheService.SetCachedDocumentTypes(client, documentTypes);
            }
        }
        
        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT count={documentTypes?.Length}");

        return documentTypes;
    }

    /// <summary>
    /// Always goes to the wrapped service through the retry loop and bypasses the cache;
    /// GetDocumentTypes calls it on a cache miss.
    /// </summary>
    public DocumentType[]? GetNativeDocumentTypes(Client client)
    {
        DocumentType[]? documentTypes = new DocumentType[0]; 
        bool failed = false;
        bool succeeded = false;
        int retryCount = 0;
        int retryCountLimit = _appSettings.RepoLoadRetryDelayLimit;

        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY clientFolder.Client.Id={client?.Id}");
        while (!failed && !succeeded)
        {
            OutgoingRequestItem? outgoingRequestItem = null;
            try
            {
                outgoingRequestItem = _uploadFlowControllerService?.RequestCallTo();
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=CALL_TO target=IDcoUploadService.GetDocumentTypes");
                // If the wrapped service returns null, that null replaces the starting array and
                // is what the caller receives.
                documentTypes = _originDcoUploadService.GetDocumentTypes(client);
                succeeded = true;

                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=RETURN_FROM target=IDcoUploadService.GetDocumentTypes");
                // The extra entry is added only for the Rechnungseingangsbuch endpoint and only
                // when the service returned at least one type; a null or empty result is passed
                // through without it.
                if (documentTypes != null && documentTypes.Any() && client.EndpointToUse == EndpointToUse.Rechnungseingangsbuch)
                {
                    // A pseudo document type with an empty Category, appended last. For three
                    // returned types the result has four entries, with this one at index 3, and
                    // GetDocumentTypes caches the array with it included.
                    DocumentType OhneBelegtyp = new DocumentType { Name = "ohne Belegtyp", Category = String.Empty };
                    List<DocumentType> EditableDocumentTypes = documentTypes.ToList();
                    EditableDocumentTypes.Add(OhneBelegtyp);
                    Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event= added \"ohne Belegtyp\"");

                    // The list is a copy, so the array returned by the wrapped service is left
                    // untouched and a new, longer array is returned instead.
                    documentTypes = EditableDocumentTypes.ToArray();
                }

            }
            catch (Exception exception)
            {
                switch (exception)
                {
                    case HttpRequestException httpRequestException:
                     {
                         string details = httpRequestException.Message;
            
                         if (details.Contains($"{(int)HttpStatusCode.TooManyRequests}"))
                         {
                             Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=ABORT_FROM target=ICOUploadService.GetDocumentTypes behaviour=IGNORE_EXCEPTION exception=HttpRequestException");
                             retryCount++;
                             if (retryCount >= retryCountLimit)
                             {
                                 failed = true;
                             }

                             Logger.Details.Error(exception, "Ignored Exception");
                             break;
                         }

                         goto default;
                     }
                    default:
                        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=ABORT_FROM behaviour=IGNORE_EXCEPTION exception={exception.GetType().Name}");
                        Logger.Details.Error(exception, "Ignored Exception");
                        // As in GetDuoVersionInfo, the failure is swallowed; because the wrapped
                        // call threw before assigning, the caller gets the empty starting array.
                        failed = true;
                        break;
                }
            }
            finally
            {
                _uploadFlowControllerService?.RequestReturnFrom(outgoingRequestItem);
            }

            if (!failed && !succeeded)
            {
                Task.Run(async () =>
                { await Task.Delay(TimeSpan.FromSeconds(_appSettings.RepoLoadRetryDelaySecs)); }).Wait();
            }
        }

        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT count={documentTypes?.Length} failed={failed} succeeded={succeeded} retryCount={retryCount}");
        
        return documentTypes;
    }

    /// <summary>
    /// Unlike the lookup methods, this method and the Dxso job methods rethrow. A non-429 failure
    /// is thrown on its first occurrence, and a 429 is thrown once the limit is reached, so a null
    /// return can only come from the wrapped service itself.
    /// </summary>
    public Document? UploadDocument(string filePath, Client client, DocumentType documentType, string note = "", string? sequenceGuid = null, int sequencePosition = 0)
    {
        Document? document = null;
        bool failed = false;
        bool succeeded = false;
        int retryCount = 0;
        int retryCountLimit = _appSettings.RepoLoadRetryDelayLimit;

        // Declared outside the loop and set only once a document has come back, so failed attempts
        // report 0 bytes to the controller.
        long bytesToUpload = 0;
        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
        while (!failed && !succeeded)
        {
            OutgoingRequestItem? outgoingRequestItem = null;
            try
            {
                outgoingRequestItem = _uploadFlowControllerService?.RequestCallTo();
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=CALL_TO target=IDcoUploadService.UploadDocument");
                // On each 429 the whole upload is sent again with the same arguments; nothing
                // between attempts changes them.
                document = _originDcoUploadService.UploadDocument(filePath, client, documentType, note, sequenceGuid, sequencePosition); 
                succeeded = true;

                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=RETURN_FROM target=IDcoUploadService.UploadDocument");
            }
            catch (Exception exception)
            {
                switch (exception)
                {
                    case HttpRequestException httpRequestException:
                     {
                         string details = httpRequestException.Message;
                         if (details.Contains($"{(int)HttpStatusCode.TooManyRequests}"))
                         {
                             Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=ABORT_FROM target=ICOUploadService.UploadDocument behaviour=IGNORE_EXCEPTION exception=HttpRequestException");
                             retryCount++;
                             if (retryCount >= retryCountLimit)
                             {
                                 // failed is set before the rethrow, although the throw already
                                 // leaves the loop. The finally block still calls
                                 // RequestReturnFrom before the exception reaches the caller.
                                 failed = true;

                                 Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=ABORT_FROM behaviour=RETHROW_EXCEPTION exception={exception.GetType().Name}");
                                 Logger.Details.Error(exception, "Rethrown Exception");
                                 // A bare throw keeps the original HttpRequestException and its
                                 // stack trace.
                                 throw;
                             }

                             Logger.Details.Error(exception, "Ignored Exception");
                             break;
                         }

                         goto default;
                     }
                    default:
                        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=ABORT_FROM behaviour=RETHROW_EXCEPTION exception={exception.GetType().Name}");
                        Logger.Details.Error(exception, "Rethrown Exception");
                        failed = true;
                        // The default case throws on the first non-429 failure, so no wait or
                        // retry follows it.
                        throw;
                }
            }
            finally
            {
                // The byte count reported to the controller is summed from the returned document's
                // file sizes, which are held as strings.
                if (document != null && document.FileInfos != null)
                {
                    bytesToUpload = document.FileInfos.Sum(x =>
                    {
                        // Sizes that fail to parse, including null, count as 0. For sizes "1024",
                        // "abc" and "2048" the total is 3072.
                        _ = long.TryParse(x.Size, out long size);
                        return size;
                    });
                }
                // Only this method passes a byte count; every other method calls the one-argument
                // form.
                _uploadFlowControllerService?.RequestReturnFrom(outgoingRequestItem, bytesToUpload);
            }

            if (!failed && !succeeded)
            {
                Task.Run(async () =>
                { await Task.Delay(TimeSpan.FromSeconds(_appSettings.RepoLoadRetryDelaySecs)); }).Wait();
            }
        }
        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT failed={failed} succeeded={succeeded} retryCount={retryCount}");
        return document;
    }

    /// <summary>
    /// Uses the same rethrowing retry loop as UploadDocument. A 429 leads to the creation request
    /// being sent again with the same client and creation info, and no byte count is reported.
    /// </summary>
    public DxsoJob? DxsoCreateJob(Client client, DxsoJobCreationInfo dxsoJobCreationInfo)
    {
        DxsoJob? dxsoJob = null;
        bool failed = false;
        bool succeeded = false;
        int retryCount = 0;
        int retryCountLimit = _appSettings.RepoLoadRetryDelayLimit;

        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
        while (!failed && !succeeded)
        {
            OutgoingRequestItem? outgoingRequestItem = null;
            try
            {
                outgoingRequestItem = _uploadFlowControllerService?.RequestCallTo();
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=CALL_TO target=IDcoUploadService.DxsoCreateJob");
                dxsoJob = _originDcoUploadService.DxsoCreateJob(client, dxsoJobCreationInfo); 
                succeeded = true;

                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=RETURN_FROM target=IDcoUploadService.DxsoCreateJob");
            }
            catch (Exception exception)
            {
                switch (exception)
                {
                    case HttpRequestException httpRequestException:
                     {
                         string details = httpRequestException.Message;
                         if (details.Contains($"{(int)HttpStatusCode.TooManyRequests}"))
                         {
                             Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=ABORT_FROM target=ICOUploadService.DxsoCreateJob behaviour=IGNORE_EXCEPTION exception=HttpRequestException");
                             retryCount++;
                             if (retryCount >= retryCountLimit)
                             {
                                 failed = true;

                                 Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=ABORT_FROM behaviour=RETHROW_EXCEPTION exception={exception.GetType().Name}");
                                 Logger.Details.Error(exception, "Rethrown Exception");
                                 throw;
                             }

                             Logger.Details.Error(exception, "Ignored Exception");
                             break;
                         }

                         goto default;
                     }
                    default:
                        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=ABORT_FROM behaviour=RETHROW_EXCEPTION exception={exception.GetType().Name}");
                        Logger.Details.Error(exception, "Rethrown Exception");
                        failed = true;
                        throw;
                }
            }
            finally
            {
                _uploadFlowControllerService?.RequestReturnFrom(outgoingRequestItem);
            }

            if (!failed && !succeeded)
            {
                Task.Run(async () =>
                { await Task.Delay(TimeSpan.FromSeconds(_appSettings.RepoLoadRetryDelaySecs)); }).Wait();
            }
        }
        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT failed={failed} succeeded={succeeded} retryCount={retryCount}");
        return dxsoJob;
    }

    /// <summary>
    /// Returns nothing, so the caller sees success only as a normal return. Any failure other than
    /// a 429 that is still within the limit reaches the caller as an exception.
    /// </summary>
    public void DxsoAttachFileToJob(string filePath, Client client, DxsoJob dxsoJob, DocumentType documentType, string note = "", string originalFilename = "")
    {
        bool failed = false;
        bool succeeded = false;
        int retryCount = 0;
        int retryCountLimit = _appSettings.RepoLoadRetryDelayLimit;

        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
        while (!failed && !succeeded)
        {
            OutgoingRequestItem? outgoingRequestItem = null;
            try
            {
                outgoingRequestItem = _uploadFlowControllerService?.RequestCallTo();
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=CALL_TO target=IDcoUploadService.DxsoAttachFileToJob");
                _originDcoUploadService.DxsoAttachFileToJob(filePath, client, dxsoJob, documentType, note, originalFilename); 
                succeeded = true;

                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=RETURN_FROM target=IDcoUploadService.DxsoAttachFileToJob");
            }
            catch (Exception exception)
            {
                switch (exception)
                {
                    case HttpRequestException httpRequestException:
                     {
                         string details = httpRequestException.Message;
                         if (details.Contains($"{(int)HttpStatusCode.TooManyRequests}"))
                         {
                             Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=ABORT_FROM target=ICOUploadService.DxsoAttachFileToJob behaviour=IGNORE_EXCEPTION exception=HttpRequestException");
                             retryCount++;
                             if (retryCount >= retryCountLimit)
                             {
                                 failed = true;
                                 Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=ABORT_FROM behaviour=RETHROW_EXCEPTION exception={exception.GetType().Name}");
                                 Logger.Details.Error(exception, "Rethrown Exception");
                                 throw;
                             }

                             Logger.Details.Error(exception, "Ignored Exception");
                             break;
                         }

                         goto default;
                     }
                    default:
                        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=ABORT_FROM behaviour=RETHROW_EXCEPTION exception={exception.GetType().Name}");
                        Logger.Details.Error(exception, "Rethrown Exception");
                        failed = true;
                        throw;
                }
            }
            finally
            {
                _uploadFlowControllerService?.RequestReturnFrom(outgoingRequestItem);
            }

            if (!failed && !succeeded)
            {
                Task.Run(async () =>
                { await Task.Delay(TimeSpan.FromSeconds(_appSettings.RepoLoadRetryDelaySecs)); }).Wait();
            }
        }
        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT failed={failed} succeeded={succeeded} retryCount={retryCount}");
    }

    /// <summary>
    /// Follows the same pattern as DxsoAttachFileToJob: it returns nothing, retries on 429 and
    /// rethrows every other failure.
    /// </summary>
    public void DxsoFinalizeJob(Client client, DxsoJob dxsoJob)
    {
        bool failed = false;
        bool succeeded = false;
        int retryCount = 0;
        int retryCountLimit = _appSettings.RepoLoadRetryDelayLimit;

        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
        while (!failed && !succeeded)
        {
            OutgoingRequestItem? outgoingRequestItem = null;
            try
            {
                outgoingRequestItem = _uploadFlowControllerService?.RequestCallTo();
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=CALL_TO target=IDcoUploadService.DxsoFinalizeJob");
                _originDcoUploadService.DxsoFinalizeJob(client, dxsoJob); 
                succeeded = true;

                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=RETURN_FROM target=IDcoUploadService.DxsoFinalizeJob");
            }
            catch (Exception exception)
            {
                switch (exception)
                {
                    case HttpRequestException httpRequestException:
                     {
                         string details = httpRequestException.Message;
                         if (details.Contains($"{(int)HttpStatusCode.TooManyRequests}"))
                         {
                             Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=ABORT_FROM target=ICOUploadService.DxsoFinalizeJob behaviour=IGNORE_EXCEPTION exception=HttpRequestException");
                             retryCount++;
                             if (retryCount >= retryCountLimit)
                             {
                                 failed = true;

                                 Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=ABORT_FROM behaviour=RETHROW_EXCEPTION exception={exception.GetType().Name}");
                                 Logger.Details.Error(exception, "Rethrown Exception");
                                 throw;
                             }

                             Logger.Details.Error(exception, "Ignored Exception");
                             break;
                         }

                         goto default;
                     }

                    default:
                        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=ABORT_FROM behaviour=RETHROW_EXCEPTION exception={exception.GetType().Name}");
                        Logger.Details.Error(exception, "Rethrown Exception");
                        failed = true;
                        throw;
                }
            }
            finally
            {
                _uploadFlowControllerService?.RequestReturnFrom(outgoingRequestItem);
            }

            if (!failed && !succeeded)
            {
                Task.Run(async () =>
                { await Task.Delay(TimeSpan.FromSeconds(_appSettings.RepoLoadRetryDelaySecs)); }).Wait();
            }
        }
        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT failed={failed} succeeded={succeeded} retryCount={retryCount}");
    }

    /// <summary>
    /// Retries on 429 like the other job methods. A null status can only come from the wrapped
    /// service, because failures are rethrown rather than turned into null.
    /// </summary>
    public DxsoJobStatus? DxsoGetJobStatus(Client client, DxsoJob dxsoJob)
    {
        DxsoJobStatus? dxsoJobStatus = null;
        bool failed = false;
        bool succeeded = false;
        int retryCount = 0;
        int retryCountLimit = _appSettings.RepoLoadRetryDelayLimit;

        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
        while (!failed && !succeeded)
        {
            OutgoingRequestItem? outgoingRequestItem = null;
            try
            {
                outgoingRequestItem = _uploadFlowControllerService?.RequestCallTo();
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=CALL_TO target=IDcoUploadService.DxsoGetJobStatus");
                dxsoJobStatus = _originDcoUploadService.DxsoGetJobStatus(client, dxsoJob);
                succeeded = true;

                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=RETURN_FROM target=IDcoUploadService.DxsoGetJobStatus");
            }
            catch (Exception exception)
            {
                switch (exception)
                {
                    case HttpRequestException httpRequestException:
     {
         string details = httpRequestException.Message;
         if (details.Contains($"{(int)HttpStatusCode.TooManyRequests}"))
         {
             Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=ABORT_FROM target=ICOUploadService.DxsoGetJobStatus behaviour=IGNORE_EXCEPTION exception=HttpRequestException");
             retryCount++;
             if (retryCount >= retryCountLimit)
             {
                 failed = true;

                 Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=ABORT_FROM behaviour=RETHROW_EXCEPTION exception={exception.GetType().Name}");
                 Logger.Details.Error(exception, "Rethrown Exception");
                 throw;
             }

             Logger.Details.Error(exception, "Ignored Exception");
             break;
         }

         goto default;
     }
                    default:
                        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=ABORT_FROM behaviour=RETHROW_EXCEPTION exception={exception.GetType().Name}");
                        Logger.Details.Error(exception, "Rethrown Exception");
                        failed = true;
                        throw;
                }
            }
            finally
            {
                _uploadFlowControllerService?.RequestReturnFrom(outgoingRequestItem);
            }

            if (!failed && !succeeded)
            {
                Task.Run(async () =>
                { await Task.Delay(TimeSpan.FromSeconds(_appSettings.RepoLoadRetryDelaySecs)); }).Wait();
            }
        }
        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT failed={failed} succeeded={succeeded} retryCount={retryCount}");
        return dxsoJobStatus;
    }

    /// <summary>
    /// Retries on 429 and rethrows everything else, so a null array here is the wrapped service's
    /// own answer rather than a sign of failure.
    /// </summary>
    public ProtocolEntry[]? DxsoGetJobProtocolEntries(Client client, DxsoJob dxsoJob)
    {
        ProtocolEntry[]? protocolEntries = null;
        bool failed = false;
        bool succeeded = false;
        int retryCount = 0;
        int retryCountLimit = _appSettings.RepoLoadRetryDelayLimit;

        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
        while (!failed && !succeeded)
        {
            OutgoingRequestItem? outgoingRequestItem = null;
            try
            {
                outgoingRequestItem = _uploadFlowControllerService?.RequestCallTo();
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=CALL_TO target=IDcoUploadService.DxsoGetJobProtocolEntries");
                protocolEntries = _originDcoUploadService.DxsoGetJobProtocolEntries(client, dxsoJob);
                succeeded = true;

                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=RETURN_FROM target=IDcoUploadService.DxsoGetJobProtocolEntries");
            }
            catch (Exception exception)
            {
                switch (exception)
                {
                    case HttpRequestException httpRequestException:
     {
         string details = httpRequestException.Message;
         if (details.Contains($"{(int)HttpStatusCode.TooManyRequests}"))
         {
             Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=ABORT_FROM target=ICOUploadService.DxsoGetJobProtocolEntries behaviour=IGNORE_EXCEPTION exception=HttpRequestException");
             retryCount++;
             if (retryCount >= retryCountLimit)
             {
                 failed = true;

                 Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=ABORT_FROM behaviour=RETHROW_EXCEPTION exception={exception.GetType().Name}");
                 Logger.Details.Error(exception, "Rethrown Exception");
                 throw;
             }

             Logger.Details.Error(exception, "Ignored Exception");
             break;
         }

         goto default;
     }
                    default:
                        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=ABORT_FROM behaviour=RETHROW_EXCEPTION exception={exception.GetType().Name}");
                        Logger.Details.Error(exception, "Rethrown Exception");
                        failed = true;
                        throw;
                }
            }
            finally
            {
                _uploadFlowControllerService?.RequestReturnFrom(outgoingRequestItem);
            }

            if (!failed && !succeeded)
            {
                Task.Run(async () =>
                { await Task.Delay(TimeSpan.FromSeconds(_appSettings.RepoLoadRetryDelaySecs)); }).Wait();
            }
        }
        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT failed={failed} succeeded={succeeded} retryCount={retryCount}");
        return protocolEntries;
    }

    /// <summary>
    /// Retries on 429 and rethrows every other failure. After a 429 the delete request is sent
    /// again for the same job.
    /// </summary>
    public void DxsoDeleteJob(Client client, DxsoJob dxsoJob)
    {
        bool failed = false;
        bool succeeded = false;
        int retryCount = 0;
        int retryCountLimit = _appSettings.RepoLoadRetryDelayLimit;

        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
        while (!failed && !succeeded)
        {
            OutgoingRequestItem? outgoingRequestItem = null;
            try
            {
                outgoingRequestItem = _uploadFlowControllerService?.RequestCallTo();
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=CALL_TO target=IDcoUploadService.DxsoDeleteJob");
                _originDcoUploadService.DxsoDeleteJob(client, dxsoJob); 
                succeeded = true;

                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=RETURN_FROM target=IDcoUploadService.DxsoDeleteJob");
            }
            catch (Exception exception)
            {
                switch (exception)
                {
                    case HttpRequestException httpRequestException:
     {
         string details = httpRequestException.Message;
         if (details.Contains($"{(int)HttpStatusCode.TooManyRequests}"))
         {
             Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=ABORT_FROM target=ICOUploadService.DxsoDeleteJob behaviour=IGNORE_EXCEPTION exception=HttpRequestException");
             retryCount++;
             if (retryCount >= retryCountLimit)
             {
                 failed = true;

                 Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=ABORT_FROM behaviour=RETHROW_EXCEPTION exception={exception.GetType().Name}");
                 Logger.Details.Error(exception, "Rethrown Exception");
                 throw;
             }

             Logger.Details.Error(exception, "Ignored Exception");
             break;
         }

         goto default;
     }
                    default:
                        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=ABORT_FROM behaviour=RETHROW_EXCEPTION exception={exception.GetType().Name}");
                        Logger.Details.Error(exception, "Rethrown Exception");
                        failed = true;
                        throw;
                }
            }
            finally
            {
                _uploadFlowControllerService?.RequestReturnFrom(outgoingRequestItem);
            }

            if (!failed && !succeeded)
            {
                Task.Run(async () =>
                { await Task.Delay(TimeSpan.FromSeconds(_appSettings.RepoLoadRetryDelaySecs)); }).Wait();
            }
        }
        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT failed={failed} succeeded={succeeded} retryCount={retryCount}");
    }

    /// <summary>
    /// This and the credential, reachability and logout members below go straight to the wrapped
    /// service, outside the retry loop and the flow controller; no exception from them is caught
    /// here.
    /// </summary>
    public void TryLoginAndInitializeHttpClient(bool credentialAlreadyRestored = false)
    {
        _originDcoUploadService.TryLoginAndInitializeHttpClient(credentialAlreadyRestored);
    }

    public bool ReadAndValidateCredential()
    {
        return _originDcoUploadService.ReadAndValidateCredential();
    }

   

    /// <summary>
    /// Also consulted inside GetClients when the final failure carries no response status code.
    /// </summary>
    public bool IsCurrentlyUp(EndpointToUse targetEndpoint)
    {
        return _originDcoUploadService.IsCurrentlyUp(targetEndpoint);
    }

    public bool WasRecentlyUp(EndpointToUse targetEndpoint)
    {
        return _originDcoUploadService.WasRecentlyUp(targetEndpoint);
    }

    public bool IsLoggedIn => _originDcoUploadService.IsLoggedIn;
    /// <summary>
    /// Both properties write through to the wrapped service, so the values set by GetClients and
    /// ClientsExist are stored on that instance and seen by anything else that reads it.
    /// </summary>
    public bool NoCompaniesAvailable { get => _originDcoUploadService.NoCompaniesAvailable; set => _originDcoUploadService.NoCompaniesAvailable = value; }
    public bool CompaniesTemporaryUnavailable { get => _originDcoUploadService.CompaniesTemporaryUnavailable; set => _originDcoUploadService.CompaniesTemporaryUnavailable = value; }

    

    public void TryLogout(string logoutReason)
    {
        _originDcoUploadService.TryLogout(logoutReason);
    }

    public void AlreadyLoggedOut(string logoutReason)
    {
        _originDcoUploadService.AlreadyLoggedOut(logoutReason);
    }

    /// <summary>
    /// Backing delegate for this wrapper's own event. The custom add and remove accessors keep
    /// subscribers here rather than on the wrapped service.
    /// </summary>
    private EventHandler<Tuple<string, string>>? _currentlyLoggedInUserName;
    public event EventHandler<Tuple<string, string>>? CurrentlyLoggedInUserName
    {
        add => _currentlyLoggedInUserName += value;
        remove => _currentlyLoggedInUserName -= value;
    }
    /// <summary>
    /// Attached to the wrapped service in the constructor. It re-raises the event with this wrapper
    /// as sender, so subscribers see the wrapper as the source, and it does nothing when no one has
    /// subscribed.
    /// </summary>
    private void _uploadServiceInsistent_CurrentlyLoggedInUserName(object? sender, Tuple<string, string> e)
    {
        _currentlyLoggedInUserName?.Invoke(this, e);
    }

    /// <summary>
    /// Backing delegate for the wrapper's error event, filled only through the add and remove
    /// accessors below.
    /// </summary>
    private EventHandler<string>? _currentlyOccuredOidcError;
    public event EventHandler<string>? CurrentlyOccuredOidcError
    {
        add => _currentlyOccuredOidcError += value;
        remove => _currentlyOccuredOidcError -= value;
    }
    /// <summary>
    /// Re-raises the wrapped service's error text unchanged, with this wrapper as sender.
    /// </summary>
    private void _uploadServiceInsistent_CurrentlyOccuredOidcError(object? sender, string e)
    {
        _currentlyOccuredOidcError?.Invoke(this, e);
    }

    /// <summary>
    /// Returns true only when version info was obtained and copied into the folder's cache.
    /// Otherwise it returns false, and no exception from this method reaches the caller.
    /// </summary>
    public bool RefreshDocTypesCache(ClientFolder clientFolder)
    {
        try
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
            var docTypeCache = clientFolder.DocTypeCache;
            // GetDuoVersionInfo already retries on 429 and swallows other service failures, so
            // this call can block for the whole retry sequence and yields null rather than
            // throwing.
            var duoVersionInfo = GetDuoVersionInfo(clientFolder.Client);
            if (duoVersionInfo != null)
            {
                var allowedFileExtensions = duoVersionInfo.AllowedFileExtensions;
                // The allowed file extensions become the folder's valid types. A null extension
                // list makes ToList throw before anything is assigned, and the catch below turns
                // that into false.
                docTypeCache.ValidDocTypes = allowedFileExtensions.ToList();
                // Expiry is measured from the local clock: with a setting of 3600 seconds, a
                // refresh at 10:00 gives a ValidUntil of 11:00.
                docTypeCache.ValidUntil =
                    DateTime.Now + TimeSpan.FromSeconds(_appSettings.DocTypesCacheValidityTimeSpanSeconds);
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT ValidDocTypes={docTypeCache.ValidDocTypes} ValidUntil={docTypeCache.ValidUntil}");
                return true;
            }
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT duoVersionInfo=null");
        }
        catch (Exception exception)
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour = IGNORE_EXCEPTION");
            Logger.Details.Error(exception, "Ignored Exception");
        }

        return false;
    }

   
    /// <summary>
    /// Forwarded unchanged; this class does not use the token source itself.
    /// </summary>
    public void SetCancellationTokenSource(EndpointToUse targetEndpoint, CancellationTokenSource? cancellationTokenSource)
    {
        _originDcoUploadService.SetCancellationTokenSource(targetEndpoint, cancellationTokenSource);
    }

    /// <summary>
    /// Uses the same swallowing retry loop as GetClients but returns the wrapped service's yes or
    /// no answer. The answer is false whenever every attempt fails.
    /// </summary>
    public bool ClientsExist(EndpointToUse endpointToUse)
    {
        bool clientsExist = false;
        bool failed = false;
        bool succeeded = false;
        int retryCount = 0;
        int retryCountLimit = _appSettings.RepoLoadRetryDelayLimit;

        // Only this flag is cleared. CompaniesTemporaryUnavailable keeps whatever value the last
        // GetClients call left on the wrapped service.
        NoCompaniesAvailable = false;

        Logger.Details.Debug( $"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
        while (!failed && !succeeded)
        {
            OutgoingRequestItem? outgoingRequestItem = null;
            try
            {
                outgoingRequestItem = _uploadFlowControllerService?.RequestCallTo();
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=CALL_TO target=IDcoUploadService.GetClients");
                clientsExist = _originDcoUploadService.ClientsExist(endpointToUse);
                succeeded = true;

                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=RETURN_FROM target=IDcoUploadService.GetClients");
            }
            catch (Exception exception)
            {
                switch (exception)
                {
                    case HttpRequestException httpRequestException:
                     {
                         string details = httpRequestException.Message;
                         if (details.Contains($"{(int)HttpStatusCode.TooManyRequests}"))
                         {
                             Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=ABORT_FROM target=ICOUploadService.GetClients behaviour=IGNORE_EXCEPTION exception=HttpRequestException");
                             retryCount++;
                             if (retryCount >= retryCountLimit)
                             {
                                 failed = true;
                             }

                             Logger.Details.Error(exception, "Ignored Exception");
                             break;
                         }

                         goto default;
                     }
                    default:
                        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=ABORT_FROM behaviour=IGNORE_EXCEPTION exception={exception.GetType().Name}");
                        Logger.Details.Error(exception, "Ignored Exception");
                        failed = true;

                        // Only 404 and 403 responses are classified. A 503, or a failure without a
                        // response status, sets no flag here, unlike in GetClients.
                        if (exception is HttpResponseException httpResponseException)
                        {
                            if (httpResponseException.ResponseStatusCode == HttpStatusCode.NotFound
                                || httpResponseException.ResponseStatusCode == HttpStatusCode.Forbidden)
                            {
                                NoCompaniesAvailable = true;
                            }
                        }
                        break;
                }
            }
            finally
            {
                _uploadFlowControllerService?.RequestReturnFrom(outgoingRequestItem);
            }

            if (!failed && !succeeded)
            {
                Task.Run(async () =>
                        { await Task.Delay(TimeSpan.FromSeconds(_appSettings.RepoLoadRetryDelaySecs)); })
                    .Wait();
            }
        }

        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT clientsExist={clientsExist} failed={failed} succeeded={succeeded} retryCount={retryCount}");
        return clientsExist;
    }
}
