/*
 * Runs every remote call of a wrapped upload service inside the same guarded loop. Each call first
 * asks the flow controller for a slot with RequestCallTo and always hands it back with
 * RequestReturnFrom in a finally block, so every attempt is paired. HttpRequestExceptions whose
 * message contains 503 or 429 are retried after a fixed blocking pause, up to
 * RepoLoadRetryDelayLimit attempts. The lookup methods (version info, clients, document types) log
 * other errors, swallow them and return a default, while upload and job methods rethrow. Login,
 * logout, the IsLoggedIn and NoCompaniesAvailable state, and both events are passed through to the
 * wrapped service.
 */
using IdentityModel;
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Claims;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading.Tasks;
using static System.Net.Mime.MediaTypeNames;
using System.Linq.Expressions;
using System.Windows.Media.Animation;
using System.Security.Authentication;
using Microsoft.Extensions.Primitives;
using System.Security.Cryptography;
using IdentityModel.Client;
using IdentityModel.OidcClient;
using System.Reflection.PortableExecutable;
using System.Xml.Serialization;
using Microsoft.Win32;
using System.Buffers.Text;
using PribeTix.View.ViewModel.Dialog;
using PribeTix.View.View.Dialog;
using PribeTix.Model.FileDetailsScanning;

namespace PribeTix.Model.DCO
{
    /// <summary>
    /// Implements the same IDcoUploadService contract as the service it wraps, so callers can use
    /// either one. Every retrying method follows one shape: the loop runs until exactly one of
    /// failed or succeeded is set, or until an exception leaves it.
    /// </summary>
    public class DcoUploadServiceInsistent : IDcoUploadService
    {
        /// <summary>
        /// The inner service that does the real work; all remote calls, login state and the
        /// NoCompaniesAvailable flag are read from or written to it.
        /// </summary>
        private readonly IDcoUploadService _originDcoUploadService;
        /// <summary>
        /// Supplies RepoLoadRetryDelayLimit (attempt cap), RepoLoadRetryDelaySecs (pause between
        /// attempts) and DocTypesCacheValidityTimeSpanSeconds (cache lifetime); all are read on
        /// each call, so changed values take effect on the next call.
        /// </summary>
        private readonly AppSettings _appSettings;
        /// <summary>
        /// May be null; every use is null-conditional, so without it calls run unpaced and
        /// RequestReturnFrom is skipped.
        /// </summary>
        private readonly IUploadFlowControllerService _uploadFlowControllerService;

        /// <summary>
        /// Wires the wrapper to the inner service; construction makes no remote call.
        /// </summary>
        public DcoUploadServiceInsistent(IDcoUploadService originDcoUploadService, AppSettings appSettings, IUploadFlowControllerService uploadFlowControllerService)
        {
            _originDcoUploadService = originDcoUploadService;
            _appSettings = appSettings;
            _uploadFlowControllerService = uploadFlowControllerService;
             
            // Subscribes to the inner service's events so they can be re-raised with this wrapper
            // as sender; handlers attached to the wrapper are kept in its own delegate fields, not
            // in the inner service's.
            _originDcoUploadService.CurrentlyLoggedInUserName += _uploadServiceInsistent_CurrentlyLoggedInUserName;
            _originDcoUploadService.CurrentlyOccuredOidcError += _uploadServiceInsistent_CurrentlyOccuredOidcError;
        }

        /// <summary>
        /// Returns the inner service's version info, or null when every attempt failed or any
        /// non-busy error occurred; this method never throws from the remote call, so callers must
        /// check for null.
        /// </summary>
        public DuoVersionInfo GetDuoVersionInfo(Client client)
        {
            DuoVersionInfo result = null;
            bool failed = false;
            bool succeeded = false;
            int retryCount = 0;
            // Caps attempts, not pauses: with a limit of 3, busy errors raise retryCount to 1 and
            // 2 with a pause after each, and the third busy error reaches 3 >= 3 and stops, so at
            // most 3 calls are made; a limit of 0 or less stops after the first busy error.
            int retryRetryLimit = _appSettings.RepoLoadRetryDelayLimit;

            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");

            // Exits when the call succeeds or when failed is set; there is no other exit, and the
            // flags never both become true.
            while (!failed && !succeeded)
            {
                OutgoingRequestItem outgoingRequestItem = null; 
                try
                {
                    // Takes a flow-controller slot before the remote call; if RequestCallTo itself
                    // throws, outgoingRequestItem stays null and that null is what the finally
                    // block hands back.
                    outgoingRequestItem = _uploadFlowControllerService?.RequestCallTo();
                    Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=CALL_TO target=IDcoUploadService.GetDuoVersionInfo");
                    result = _originDcoUploadService.GetDuoVersionInfo(client);
                    succeeded = true;
                    Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=RETURN_FROM target=IDcoUploadService.GetDuoVersionInfo");
                }
                catch (Exception ex)
                {
                    // Busy detection is a substring test on the exception text, so any
                    // HttpRequestException whose message contains "503" or "429" anywhere is
                    // treated as retryable; other exception types with those codes are not.
                    if (ex is HttpRequestException && (ex.Message.Contains($"{503}") || ex.Message.Contains($"{429}")))
                    {
                        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=ABORT_FROM target=ICOUploadService.GetDuoVersionInfo behaviour=IGNORE_EXCEPTION exception=HttpRequestException");
                        // The pre-increment counts this failure before comparing, so the
                        // comparison sees the number of failed attempts so far, including this
                        // one.
                        if (++retryCount >= retryRetryLimit)
                        {
                            failed = true;
                        }
                        Logger.Details.Error(ex, "Ignored Exception");
                    }
                    else
                    {
                        // Any other error ends the loop at once with result left null; the
                        // exception is logged and not passed on.
                        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=ABORT_FROM behaviour=IGNORE_EXCEPTION exception={ex.GetType().Name}");
                        Logger.Details.Error(ex, "Ignored Exception");
                        failed = true;
                    }
                }
                finally
                {
                    // Runs on success and on every failure, so each RequestCallTo is matched by
                    // exactly one RequestReturnFrom; 0L is passed because this call transfers no
                    // file.
                    _uploadFlowControllerService?.RequestReturnFrom(outgoingRequestItem, 0L);
                }

                if (!failed && !succeeded)
                {
                    // Pauses only when another attempt will follow; the pause blocks the calling
                    // thread for RepoLoadRetryDelaySecs, and it happens after the slot has been
                    // returned, so the wait does not hold a slot.
                    Task.Run(async () => await Task.Delay(TimeSpan.FromSeconds(_appSettings.RepoLoadRetryDelaySecs))).Wait();
                }
            }

            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT AllowedFileExtensions={result?.AllowedFileExtensions} failed={failed} succeeded={succeeded} retryCount={retryCount}");
            // Null here means either an inner null result or a failure; the exit log's
            // failed/succeeded values tell the two apart.
            return result;
        }

        /// <summary>
        /// Lists clients with the same retry loop; returns null on failure and also records whether
        /// the service refused the listing outright.
        /// </summary>
        public Client[] GetClients()
        {
            Client[] result = null;
            bool failed = false;
            bool succeeded = false;
            int retryCount = 0;
            int retryRetryLimit = _appSettings.RepoLoadRetryDelayLimit;
            // Resets the flag on the inner service (the property forwards there) before trying, so
            // a refusal from an earlier call does not survive a new attempt.
            NoCompaniesAvailable = false;

            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");

            while (!failed && !succeeded)
            {
                OutgoingRequestItem outgoingRequestItem = null;
                try
                {
                    outgoingRequestItem = _uploadFlowControllerService?.RequestCallTo();
                    Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=CALL_TO target=IDcoUploadService.GetClients");
                    result = _originDcoUploadService.GetClients();
                    succeeded = true;
                    Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=RETURN_FROM target=IDcoUploadService.GetClients");
                }
                catch (Exception ex)
                {
                    if (ex is HttpRequestException && (ex.Message.Contains($"{503}") || ex.Message.Contains($"{429}")))
                    {
                        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=ABORT_FROM target=ICOUploadService.GetClients behaviour=IGNORE_EXCEPTION exception=HttpRequestException");
                        if (++retryCount >= retryRetryLimit)
                        {
                            failed = true;
                        }
                        Logger.Details.Error(ex, "Ignored Exception");
                    }
                    else
                    {
                        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=ABORT_FROM behaviour=IGNORE_EXCEPTION exception={ex.GetType().Name}");
                        Logger.Details.Error(ex, "Ignored Exception");
                        failed = true;
                        // HttpResponseException is checked only in this non-busy branch, so the
                        // flag is set only for a final failure, never for a retried busy error.
                        if (ex is HttpResponseException)
                        {
                            HttpResponseException httpResponseException = (HttpResponseException)ex;
                            // A 404 or 403 response is read as "this account has no companies";
                            // any other status leaves the flag false, and the method returns null
                            // in all failure cases.
                            if (httpResponseException.ResponseStatusCode == System.Net.HttpStatusCode.NotFound || httpResponseException.ResponseStatusCode == System.Net.HttpStatusCode.Forbidden)
                            {
                                NoCompaniesAvailable = true;
                            }
                        }
                    }
                }
                finally
                {
                    _uploadFlowControllerService?.RequestReturnFrom(outgoingRequestItem, 0L);
                }

                if (!failed && !succeeded)
                {
                    Task.Run(async () => await Task.Delay(TimeSpan.FromSeconds(_appSettings.RepoLoadRetryDelaySecs))).Wait();
                }
            }

            // Writes "null" rather than an empty count so a failed load can be told apart from an
            // empty list in the log.
            string count = result == null ? "null" : result.Length.ToString();
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT count={count} failed={failed} succeeded={succeeded} retryCount={retryCount}");
            return result;
        }


        /// <summary>
        /// Loads document types for the client and, when the service returns at least one, appends
        /// an extra "ohne Belegtyp" entry for the caller to offer.
        /// </summary>
        public DocumentType[] GetDocumentTypes(Client client)
        {
            // Starts as an empty array, so a failed load returns empty rather than null; only a
            // null returned by the inner service yields null.
            DocumentType[] result = Array.Empty<DocumentType>();
            bool failed = false;
            bool succeeded = false;
            int retryCount = 0;
            int retryRetryLimit = _appSettings.RepoLoadRetryDelayLimit;

            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY clientFolder.Client.Id={client?.Id}");

            while (!failed && !succeeded)
            {
                OutgoingRequestItem outgoingRequestItem = null;
                try
                {
                    outgoingRequestItem = _uploadFlowControllerService?.RequestCallTo();
                    Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=CALL_TO target=IDcoUploadService.GetDocumentTypes");
                    result = _originDcoUploadService.GetDocumentTypes(client);
                    succeeded = true;
                    Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=RETURN_FROM target=IDcoUploadService.GetDocumentTypes");

                    // The extra entry is added only to a non-empty list: with 4 types from the
                    // service the caller gets 5, the last being "ohne Belegtyp", while an empty or
                    // null result is returned unchanged.
                    if (result != null && result.Length > 0)
                    {
                        // The entry has only a Name and an empty Category; every other property
                        // keeps its default, so code that sends this type to the service must
                        // treat it specially.
                        var meineMagischeDocTypeOhneBelegtyp = new DocumentType
                        {
                            Name = "ohne Belegtyp",
                            Category = string.Empty,
                        };

                        // Copies into a list because arrays cannot grow; the service's order is
                        // kept and the extra entry always comes last.
                        var neueList = result.ToList();
                        neueList.Add(meineMagischeDocTypeOhneBelegtyp);
                        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event= added \"ohne Belegtyp\"");
                        result = neueList.ToArray();
                    }
                }
                catch (Exception ex)
                {
                    // A retry reassigns result only when the inner call returns, so the extra
                    // entry is never added twice.
                    if (ex is HttpRequestException && (ex.Message.Contains($"{503}") || ex.Message.Contains($"{429}")))
                    {
                        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=ABORT_FROM target=ICOUploadService.GetDocumentTypes behaviour=IGNORE_EXCEPTION exception=HttpRequestException");
                        if (++retryCount >= retryRetryLimit)
                        {
                            failed = true;
                        }
                        Logger.Details.Error(ex, "Ignored Exception");
                    }
                    else
                    {
                        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=ABORT_FROM behaviour=IGNORE_EXCEPTION exception={ex.GetType().Name}");
                        Logger.Details.Error(ex, "Ignored Exception");
                        failed = true;
                    }
                }
                finally
                {
                    _uploadFlowControllerService?.RequestReturnFrom(outgoingRequestItem, 0L);
                }

                if (!failed && !succeeded)
                {
                    Task.Run(async () => await Task.Delay(TimeSpan.FromSeconds(_appSettings.RepoLoadRetryDelaySecs))).Wait();
                }
            }

            // A failed load logs count=0 because result is still the initial empty array.
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT count={result?.Length} failed={failed} succeeded={succeeded} retryCount={retryCount}");
            return result;
        }

        /// <summary>
        /// Uploads one file with the retry loop but, unlike the lookups, rethrows on final failure;
        /// the flow controller is told the total size the service reported for the stored files.
        /// </summary>
        public Document UploadDocument(string filePath, Client client, DocumentType documentType, string note = "", string sequenceGuid = null, int sequencePosition = 0)
        {
            Document result = null;
            bool failed = false;
            bool succeeded = false;
            int retryCount = 0;
            int retryRetryLimit = _appSettings.RepoLoadRetryDelayLimit;
            // Stays 0 unless a result with FileInfos exists, so failed attempts report 0 to the
            // flow controller.
            long totalSize = 0;

            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");

            while (!failed && !succeeded)
            {
                OutgoingRequestItem outgoingRequestItem = null;
                try
                {
                    outgoingRequestItem = _uploadFlowControllerService?.RequestCallTo();
                    Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=CALL_TO target=IDcoUploadService.UploadDocument");
                    result = _originDcoUploadService.UploadDocument(filePath, client, documentType, note, sequenceGuid, sequencePosition);
                    succeeded = true;
                    Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=RETURN_FROM target=IDcoUploadService.UploadDocument");
                }
                catch (Exception ex)
                {
                    if (ex is HttpRequestException && (ex.Message.Contains($"{503}") || ex.Message.Contains($"{429}")))
                    {
                        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=ABORT_FROM target=ICOUploadService.UploadDocument behaviour=IGNORE_EXCEPTION exception=HttpRequestException");
                        // Busy errors are retried like the lookups, but once the limit is reached
                        // the original exception is rethrown instead of returning null.
                        if (++retryCount >= retryRetryLimit)
                        {
                            failed = true;
                            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=ABORT_FROM behaviour=RETHROW_EXCEPTION exception={ex.GetType().Name}");
                            Logger.Details.Error(ex, "Rethrown Exception");
                            // The bare throw keeps the original stack trace; the finally block
                            // still runs first, so the slot is returned before the exception
                            // leaves.
                            throw;
                        }
                        Logger.Details.Error(ex, "Ignored Exception");
                    }
                    else
                    {
                        // Any non-busy error leaves at once with the original exception; no null
                        // result is ever returned for a failed upload.
                        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=ABORT_FROM behaviour=RETHROW_EXCEPTION exception={ex.GetType().Name}");
                        Logger.Details.Error(ex, "Rethrown Exception");
                        failed = true;
                        throw;
                    }
                }
                finally
                {
                    // Runs inside finally, so it sees result only after a successful call; on a
                    // first-attempt exception result is still null and the size stays 0.
                    if (result != null && result.FileInfos != null)
                    {
                        // Sums the string Size fields: sizes "100", "abc" and "250" give 100 + 0 +
                        // 250 = 350, since TryParse yields 0 for text it cannot read.
                        totalSize = result.FileInfos.Sum(x =>
                        {
                            long.TryParse(x.Size, out long size);
                            return size;
                        });
                    }
                    // Passes the summed size rather than 0, the only call in this class that
                    // reports a nonzero amount to the flow controller.
                    _uploadFlowControllerService?.RequestReturnFrom(outgoingRequestItem, totalSize);
                }


                if (!failed && !succeeded)
                {
                    Task.Run(async () => await Task.Delay(TimeSpan.FromSeconds(_appSettings.RepoLoadRetryDelaySecs))).Wait();
                }
            }

            // Reached only after success, because every failure path in this method throws.
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT failed={failed} succeeded={succeeded} retryCount={retryCount}");
            return result;
        }

        /// <summary>
        /// Creates a batch job with the same rethrowing retry loop as UploadDocument; a returned
        /// value is the inner service's result, and failures surface as exceptions.
        /// </summary>
        public DxsoJob DxsoCreateJob(Client client, DxsoJobCreationInfo dxsoJobCreationInfo)
        {
            DxsoJob result = null;
            bool failed = false;
            bool succeeded = false;
            int retryCount = 0;
            int retryRetryLimit = _appSettings.RepoLoadRetryDelayLimit;

            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");

            while (!failed && !succeeded)
            {
                OutgoingRequestItem outgoingRequestItem = null;
                try
                {
                    outgoingRequestItem = _uploadFlowControllerService?.RequestCallTo();
                    Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=CALL_TO target=IDcoUploadService.DxsoCreateJob");
                    result = _originDcoUploadService.DxsoCreateJob(client, dxsoJobCreationInfo);
                    succeeded = true;
                    Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=RETURN_FROM target=IDcoUploadService.DxsoCreateJob");
                }
                catch (Exception ex)
                {
                    if (ex is HttpRequestException && (ex.Message.Contains($"{503}") || ex.Message.Contains($"{429}")))
                    {
                        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=ABORT_FROM target=ICOUploadService.DxsoCreateJob behaviour=IGNORE_EXCEPTION exception=HttpRequestException");
                        // Busy errors below the limit are logged and retried after the pause; at
                        // the limit the busy exception itself is rethrown.
                        if (++retryCount >= retryRetryLimit)
                        {
                            failed = true;
                            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=ABORT_FROM behaviour=RETHROW_EXCEPTION exception={ex.GetType().Name}");
                            Logger.Details.Error(ex, "Rethrown Exception");
                            throw;
                        }
                        Logger.Details.Error(ex, "Ignored Exception");
                    }
                    else
                    {
                        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=ABORT_FROM behaviour=RETHROW_EXCEPTION exception={ex.GetType().Name}");
                        Logger.Details.Error(ex, "Rethrown Exception");
                        failed = true;
                        throw;
                    }
                }
                finally
                {
                    _uploadFlowControllerService?.RequestReturnFrom(outgoingRequestItem, 0L);
                }

                // Re-calling a create after a busy error sends a second request; whether the
                // service created a job on the rejected one is not checked here.
                if (!failed && !succeeded)
                {
                    Task.Run(async () => await Task.Delay(TimeSpan.FromSeconds(_appSettings.RepoLoadRetryDelaySecs))).Wait();
                }
            }

            // As in the other rethrowing methods, this exit log is reached only after a successful
            // call.
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT failed={failed} succeeded={succeeded} retryCount={retryCount}");
            return result;
        }

        /// <summary>
        /// Attaches one file to an existing job; retried on busy errors, rethrown otherwise, and
        /// reports 0 to the flow controller even though a file is sent.
        /// </summary>
        public void DxsoAttachFileToJob(string filePath, Client client, DxsoJob dxsoJob, DocumentType documentType, string note = "", string originalFilename = "")
        {
            bool failed = false;
            bool succeeded = false;
            int retryCount = 0;
            int retryRetryLimit = _appSettings.RepoLoadRetryDelayLimit;

            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");

            while (!failed && !succeeded)
            {
                OutgoingRequestItem outgoingRequestItem = null;
                try
                {
                    outgoingRequestItem = _uploadFlowControllerService?.RequestCallTo();
                    Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=CALL_TO target=IDcoUploadService.DxsoAttachFileToJob");
                    // All arguments, including note and originalFilename, are passed through
                    // unchanged on every attempt.
                    _originDcoUploadService.DxsoAttachFileToJob(filePath, client, dxsoJob, documentType, note, originalFilename);
                    succeeded = true;
                    Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=RETURN_FROM target=IDcoUploadService.DxsoAttachFileToJob");
                }
                catch (Exception ex)
                {
                    if (ex is HttpRequestException && (ex.Message.Contains($"{503}") || ex.Message.Contains($"{429}")))
                    {
                        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=ABORT_FROM target=ICOUploadService.DxsoAttachFileToJob behaviour=IGNORE_EXCEPTION exception=HttpRequestException");
                        if (++retryCount >= retryRetryLimit)
                        {
                            failed = true;
                            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=ABORT_FROM behaviour=RETHROW_EXCEPTION exception={ex.GetType().Name}");
                            Logger.Details.Error(ex, "Rethrown Exception");
                            throw;
                        }
                        Logger.Details.Error(ex, "Ignored Exception");
                    }
                    else
                    {
                        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=ABORT_FROM behaviour=RETHROW_EXCEPTION exception={ex.GetType().Name}");
                        Logger.Details.Error(ex, "Rethrown Exception");
                        failed = true;
                        // Non-busy errors are passed up to the caller unchanged after logging,
                        // with the slot already returned by the finally block.
                        throw;
                    }
                }
                finally
                {
                    _uploadFlowControllerService?.RequestReturnFrom(outgoingRequestItem, 0L);
                }


                if (!failed && !succeeded)
                {
                    Task.Run(async () => await Task.Delay(TimeSpan.FromSeconds(_appSettings.RepoLoadRetryDelaySecs))).Wait();
                }
            }

            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT failed={failed} succeeded={succeeded} retryCount={retryCount}");
        }

        /// <summary>
        /// Finalizes a job with the same rethrowing retry loop; nothing is returned, so success is
        /// signalled only by returning without an exception.
        /// </summary>
        public void DxsoFinalizeJob(Client client, DxsoJob dxsoJob)
        {
            bool failed = false;
            bool succeeded = false;
            int retryCount = 0;
            int retryRetryLimit = _appSettings.RepoLoadRetryDelayLimit;

            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");

            while (!failed && !succeeded)
            {
                OutgoingRequestItem outgoingRequestItem = null;
                try
                {
                    outgoingRequestItem = _uploadFlowControllerService?.RequestCallTo();
                    Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=CALL_TO target=IDcoUploadService.DxsoFinalizeJob");
                    _originDcoUploadService.DxsoFinalizeJob(client, dxsoJob);
                    succeeded = true;
                    Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=RETURN_FROM target=IDcoUploadService.DxsoFinalizeJob");
                }
                catch (Exception ex)
                {
                    // The same substring test on "503" and "429" decides retrying here as in every
                    // other method of this class.
                    if (ex is HttpRequestException && (ex.Message.Contains($"{503}") || ex.Message.Contains($"{429}")))
                    {
                        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=ABORT_FROM target=ICOUploadService.DxsoFinalizeJob behaviour=IGNORE_EXCEPTION exception=HttpRequestException");
                        if (++retryCount >= retryRetryLimit)
                        {
                            failed = true;
                            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=ABORT_FROM behaviour=RETHROW_EXCEPTION exception={ex.GetType().Name}");
                            Logger.Details.Error(ex, "Rethrown Exception");
                            throw;
                        }
                        Logger.Details.Error(ex, "Ignored Exception");
                    }
                    else
                    {
                        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=ABORT_FROM behaviour=RETHROW_EXCEPTION exception={ex.GetType().Name}");
                        Logger.Details.Error(ex, "Rethrown Exception");
                        failed = true;
                        throw;
                    }
                }
                finally
                {
                    _uploadFlowControllerService?.RequestReturnFrom(outgoingRequestItem, 0L);
                }


                if (!failed && !succeeded)
                {
                    // The pause happens on the caller's thread; with RepoLoadRetryDelaySecs of 10
                    // and a limit of 3, a persistently busy service blocks for about 20 seconds of
                    // pauses before the third failure is rethrown.
                    Task.Run(async () => await Task.Delay(TimeSpan.FromSeconds(_appSettings.RepoLoadRetryDelaySecs))).Wait();
                }
            }

            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT failed={failed} succeeded={succeeded} retryCount={retryCount}");
        }

        /// <summary>
        /// Reads a job's status with the rethrowing retry loop; a null return can only come from
        /// the inner service, since failures throw.
        /// </summary>
        public DxsoJobStatus DxsoGetJobStatus(Client client, DxsoJob dxsoJob)
        {
            DxsoJobStatus result = null;
            bool failed = false;
            bool succeeded = false;
            int retryCount = 0;
            int retryRetryLimit = _appSettings.RepoLoadRetryDelayLimit;

            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");

            while (!failed && !succeeded)
            {
                OutgoingRequestItem outgoingRequestItem = null;
                try
                {
                    outgoingRequestItem = _uploadFlowControllerService?.RequestCallTo();
                    Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=CALL_TO target=IDcoUploadService.DxsoGetJobStatus");
                    result = _originDcoUploadService.DxsoGetJobStatus(client, dxsoJob);
                    succeeded = true;
                    Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=RETURN_FROM target=IDcoUploadService.DxsoGetJobStatus");
                }
                catch (Exception ex)
                {
                    if (ex is HttpRequestException && (ex.Message.Contains($"{503}") || ex.Message.Contains($"{429}")))
                    {
                        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=ABORT_FROM target=ICOUploadService.DxsoGetJobStatus behaviour=IGNORE_EXCEPTION exception=HttpRequestException");
                        if (++retryCount >= retryRetryLimit)
                        {
                            failed = true;
                            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=ABORT_FROM behaviour=RETHROW_EXCEPTION exception={ex.GetType().Name}");
                            Logger.Details.Error(ex, "Rethrown Exception");
                            throw;
                        }
                        Logger.Details.Error(ex, "Ignored Exception");
                    }
                    else
                    {
                        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=ABORT_FROM behaviour=RETHROW_EXCEPTION exception={ex.GetType().Name}");
                        Logger.Details.Error(ex, "Rethrown Exception");
                        failed = true;
                        throw;
                    }
                }
                finally
                {
                    _uploadFlowControllerService?.RequestReturnFrom(outgoingRequestItem, 0L);
                }


                if (!failed && !succeeded)
                {
                    Task.Run(async () => await Task.Delay(TimeSpan.FromSeconds(_appSettings.RepoLoadRetryDelaySecs))).Wait();
                }
            }

            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT failed={failed} succeeded={succeeded} retryCount={retryCount}");
            return result;
        }

        /// <summary>
        /// Reads a job's protocol entries with the rethrowing retry loop; the array is returned as
        /// the inner service gave it.
        /// </summary>
        public ProtocolEntry[] DxsoGetJobProtocolEntries(Client client, DxsoJob dxsoJob)
        {
            ProtocolEntry[] result = null;
            bool failed = false;
            bool succeeded = false;
            int retryCount = 0;
            int retryRetryLimit = _appSettings.RepoLoadRetryDelayLimit;

            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");

            while (!failed && !succeeded)
            {
                OutgoingRequestItem outgoingRequestItem = null;
                try
                {
                    outgoingRequestItem = _uploadFlowControllerService?.RequestCallTo();
                    Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=CALL_TO target=IDcoUploadService.DxsoGetJobProtocolEntries");
                    result = _originDcoUploadService.DxsoGetJobProtocolEntries(client, dxsoJob);
                    succeeded = true;
                    Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=RETURN_FROM target=IDcoUploadService.DxsoGetJobProtocolEntries");
                }
                catch (Exception ex)
                {
                    if (ex is HttpRequestException && (ex.Message.Contains($"{503}") || ex.Message.Contains($"{429}")))
                    {
                        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=ABORT_FROM target=ICOUploadService.DxsoGetJobProtocolEntries behaviour=IGNORE_EXCEPTION exception=HttpRequestException");
                        if (++retryCount >= retryRetryLimit)
                        {
                            failed = true;
                            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=ABORT_FROM behaviour=RETHROW_EXCEPTION exception={ex.GetType().Name}");
                            Logger.Details.Error(ex, "Rethrown Exception");
                            throw;
                        }
                        Logger.Details.Error(ex, "Ignored Exception");
                    }
                    else
                    {
                        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=ABORT_FROM behaviour=RETHROW_EXCEPTION exception={ex.GetType().Name}");
                        Logger.Details.Error(ex, "Rethrown Exception");
                        failed = true;
                        throw;
                    }
                }
                finally
                {
                    _uploadFlowControllerService?.RequestReturnFrom(outgoingRequestItem, 0L);
                }


                if (!failed && !succeeded)
                {
                    Task.Run(async () => await Task.Delay(TimeSpan.FromSeconds(_appSettings.RepoLoadRetryDelaySecs))).Wait();
                }
            }

            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT failed={failed} succeeded={succeeded} retryCount={retryCount}");
            return result;
        }

        /// <summary>
        /// Deletes a job with the rethrowing retry loop; a retry after a busy error sends the
        /// delete again.
        /// </summary>
        public void DxsoDeleteJob(Client client, DxsoJob dxsoJob)
        {
            bool failed = false;
            bool succeeded = false;
            int retryCount = 0;
            int retryRetryLimit = _appSettings.RepoLoadRetryDelayLimit;

            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");

            while (!failed && !succeeded)
            {
                OutgoingRequestItem outgoingRequestItem = null;
                try
                {
                    outgoingRequestItem = _uploadFlowControllerService?.RequestCallTo();
                    Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=CALL_TO target=IDcoUploadService.DxsoDeleteJob");
                    _originDcoUploadService.DxsoDeleteJob(client, dxsoJob);
                    succeeded = true;
                    Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=RETURN_FROM target=IDcoUploadService.DxsoDeleteJob");
                }
                catch (Exception ex)
                {
                    if (ex is HttpRequestException && (ex.Message.Contains($"{503}") || ex.Message.Contains($"{429}")))
                    {
                        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=ABORT_FROM target=ICOUploadService.DxsoDeleteJob behaviour=IGNORE_EXCEPTION exception=HttpRequestException");
                        if (++retryCount >= retryRetryLimit)
                        {
                            failed = true;
                            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=ABORT_FROM behaviour=RETHROW_EXCEPTION exception={ex.GetType().Name}");
                            Logger.Details.Error(ex, "Rethrown Exception");
                            throw;
                        }
                        Logger.Details.Error(ex, "Ignored Exception");
                    }
                    else
                    {
                        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=ABORT_FROM behaviour=RETHROW_EXCEPTION exception={ex.GetType().Name}");
                        Logger.Details.Error(ex, "Rethrown Exception");
                        failed = true;
                        throw;
                    }
                }
                finally
                {
                    _uploadFlowControllerService?.RequestReturnFrom(outgoingRequestItem, 0L);
                }


                if (!failed && !succeeded)
                {
                    Task.Run(async () => await Task.Delay(TimeSpan.FromSeconds(_appSettings.RepoLoadRetryDelaySecs))).Wait();
                }
            }

            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT failed={failed} succeeded={succeeded} retryCount={retryCount}");
        }

        /// <summary>
        /// Login and credential handling are passed straight to the inner service with no pacing,
        /// logging or retry.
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
        /// Read-only pass-through, so login state always reflects the inner service.
        /// </summary>
        public bool IsLoggedIn { get => _originDcoUploadService.IsLoggedIn; }

        /// <summary>
        /// Both getter and setter forward, so GetClients' reset and refusal marking are visible to
        /// anyone holding the inner service as well.
        /// </summary>
        public bool NoCompaniesAvailable { get => _originDcoUploadService.NoCompaniesAvailable; set => _originDcoUploadService.NoCompaniesAvailable = value; }

        /// <summary>
        /// Logout calls go straight to the inner service without retry.
        /// </summary>
        public void TryLogout(string logoutReason)
        {
            _originDcoUploadService.TryLogout(logoutReason);
        }

        public void AlreadyLoggedOut(string logoutReason)
        {
            _originDcoUploadService.AlreadyLoggedOut(logoutReason);
        }

        // 
        // wird durchgereicht
        // 
        private EventHandler<Tuple<string, string>> _currentlyLoggedInUserName;
        /// <summary>
        /// Handlers are stored on the wrapper, not on the inner service, so they receive events
        /// only through the forwarding handler below.
        /// </summary>
        public event EventHandler<Tuple<string, string>> CurrentlyLoggedInUserName
        {
            add { _currentlyLoggedInUserName += value; }
            remove { _currentlyLoggedInUserName -= value; }
        }

        /// <summary>
        /// Re-raises the inner event with this wrapper as sender and the same user-name tuple;
        /// nothing is raised when no handler is attached.
        /// </summary>
        private void _uploadServiceInsistent_CurrentlyLoggedInUserName(object? sender, Tuple<string, string> e)
        {
            _currentlyLoggedInUserName?.Invoke(this, e);
        }

        // 
        // wird durchgereicht
        // 
        private EventHandler<String> _currentlyOccuredOidcError;
        /// <summary>
        /// Same forwarding pattern as CurrentlyLoggedInUserName, for OIDC error messages.
        /// </summary>
        public event EventHandler<String>? CurrentlyOccuredOidcError
        {
            add { _currentlyOccuredOidcError += value; }
            remove { _currentlyOccuredOidcError -= value; }
        }

        /// <summary>
        /// Forwards the message unchanged, with this wrapper as sender.
        /// </summary>
        private void _uploadServiceInsistent_CurrentlyOccuredOidcError(object? sender, String msg)
        {
            _currentlyOccuredOidcError?.Invoke(this, msg);
        }

        /// <summary>
        /// Refreshes the folder's cache of allowed file extensions from the version info; returns
        /// true only when the info was obtained and stored, false on null info or any exception.
        /// </summary>
        public bool RefreshDocTypesCache(ClientFolder clientFolder)
        {
            try
            { 
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
                // Reading the cache through clientFolder means a null clientFolder throws here and
                // the method returns false via the catch.
                DocTypeCache docTypeCache = clientFolder.DocTypeCache;

                // Calls this wrapper's GetDuoVersionInfo, not the inner one, so the refresh gets
                // pacing and busy retries and sees failures as null.
                var duoVersionInfo = GetDuoVersionInfo(clientFolder.Client);
                if (duoVersionInfo != null)
                {
                    var allowedFileExtensions = duoVersionInfo.AllowedFileExtensions;
                    // ValidDocTypes receives the allowed file extensions as a new list; if
                    // AllowedFileExtensions is null, ToList throws and the cache is left unchanged
                    // apart from nothing, returning false.
                    docTypeCache.ValidDocTypes = allowedFileExtensions.ToList();
                    // Expiry uses local time: with DocTypesCacheValidityTimeSpanSeconds of 300, a
                    // refresh at 10:00:00 sets ValidUntil to 10:05:00.
                    docTypeCache.ValidUntil = DateTime.Now + TimeSpan.FromSeconds(_appSettings.DocTypesCacheValidityTimeSpanSeconds);
                    Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT ValidDocTypes={docTypeCache.ValidDocTypes} ValidUntil={docTypeCache.ValidUntil}");
                    return true;
                }
                else
                {
                    // On null info the existing cache values are left untouched, so an older list
                    // and expiry stay in place.
                    Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT duoVersionInfo=null");
                }
            }
            catch (Exception ex)
            {
                // Every exception, including ones from the cache object, is logged and turned into
                // a false result.
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour = IGNORE_EXCEPTION");
                Logger.Details.Error(ex, "Ignored Exception");
            }

            // Reached for both the null-info path and the exception path.
            return false;
        }


    }

}
