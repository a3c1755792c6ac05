/*
 * Declares the contract for a service that signs in, lists clients and their document types,
 * uploads single documents and runs a job flow. In that flow DxsoCreateJob returns a DxsoJob, and
 * the attach, finalize, status, protocol and delete methods each take one. Endpoint state is
 * queried and cancelled per EndpointToUse value. Login outcomes and errors reach callers through
 * two events.
 */
using PribeTix;
using PribeTix.Model.DCO;
using System;
using System.Threading;

namespace PribeTix.Model.DCO
{
    public interface IDcoUploadService
    {
        void RefreshTokensWhenTooOld();

        DuoVersionInfo GetDuoVersionInfo(Client client);

        /// <summary>
        /// Callers that omit the endpoint query the Belege endpoint.
        /// </summary>
        Client[] GetClients(EndpointToUse endpointToUse = EndpointToUse.Belege);

        DocumentType[] GetDocumentTypes(Client client);

        /// <summary>
        /// By default the note is empty, sequenceGuid is null and sequencePosition is 0.
        /// </summary>
        Document UploadDocument(string filePath, Client client, DocumentType documentType, string note = "", string sequenceGuid = null, int sequencePosition = 0);

        DxsoJob DxsoCreateJob(Client client, DxsoJobCreationInfo dxsoJobCreationInfo);

        void DxsoAttachFileToJob(string filePath, Client client, DxsoJob dxsoJob, DocumentType documentType, string note = "", string originalFilename = "");

        void DxsoFinalizeJob(Client client, DxsoJob dxsoJob);

        DxsoJobStatus DxsoGetJobStatus(Client client, DxsoJob dxsoJob);

        ProtocolEntry[] DxsoGetJobProtocolEntries(Client client, DxsoJob dxsoJob);

        void DxsoDeleteJob(Client client, DxsoJob dxsoJob);

        void TryLoginAndInitializeHttpClient(bool credentialAlreadyRestored = false);

        bool IsLoggedIn { get; }

        bool NoCompaniesAvailable { get; set; }

        bool CompaniesTemporaryUnavailable { get; set; }

        void TryLogout(string logoutReason);

        void AlreadyLoggedOut(string logoutReason);

        /// <summary>
        /// Each event argument carries a pair of strings.
        /// </summary>
        event EventHandler<Tuple<string, string>> CurrentlyLoggedInUserName;

        event EventHandler<string> CurrentlyOccuredOidcError;

        /// <summary>
        /// Refreshes the stored DocumentTypes.
        /// </summary>
        /// <param name="clientFolder">the client</param>
        /// <returns>true on success</returns>
        bool RefreshDocTypesCache(ClientFolder clientFolder);

        /// <summary>
        /// Reads the token from the token file and then does the validation.
        /// </summary>
        /// <returns>true if successful</returns>
        bool ReadAndValidateCredential();

        bool IsCurrentlyUp(EndpointToUse targetEndpoint);

        bool WasRecentlyUp(EndpointToUse targetEndpoint);

        /// <summary>
        /// Sets a cancellation source for one endpoint only.
        /// </summary>
        void SetCancellationTokenSource(EndpointToUse targetEndpoint, CancellationTokenSource cancelationTokenSource);

        bool ClientsExist(EndpointToUse targetEndpoint);
    }
}
