namespace PribeTix
{
    /// <summary>
    /// Bound from the "AppSettings" section of appsettings.json beside the program; the services
    /// get it as IOptions&lt;AppSettings&gt;, the upload consumers as the plain object.
    /// </summary>
    public class AppSettings
    {
        // document server calls (DcoUploadServiceInsistent)
        public int RepoLoadRetryDelayLimit { get; set; }
        public int RepoLoadRetryDelaySecs { get; set; }
        public int DocTypesCacheValidityTimeSpanSeconds { get; set; }

        // scripted answers of DcoUploadServiceMock, one letter per call (S, R, Q, T, U, L, E)
        public string GetClientsPlaylistDefinition { get; set; }
        public string GetClientsNpaPlaylistDefinition { get; set; }
        public string GetDocumentTypePlaylistDefinition { get; set; }
        public string UploadDocumentPlaylistDefinition { get; set; }
        public string DxsoCreateJobPlaylistDefinition { get; set; }
        public string DxsoAttachFileToJobPlaylistDefinition { get; set; }
        public string DxsoFinalizeJobPlaylistDefinition { get; set; }

        // update service and main window
        public string UpdateServiceBaseAddress { get; set; }
        public int RemindMeTimeSpanMinutes { get; set; }
        public bool UseMutexForSingleInstanceApp { get; set; }

        // upload pipeline (DirectoryService)
        public int DecompressCodePage { get; set; }
        public int ParallelUploadLimit { get; set; }
        public int ParallelMaxUploadLimit { get; set; }
        public int ParallelUploadLimitOfFilesInZipOrJob { get; set; }
        public int DeleteRetryTimeSpanSecs { get; set; }
        public int DeleteRetryLimit { get; set; }
        public bool ShowParallelUploadThreadCount { get; set; }
        public string JobDetection { get; set; }
        public string ExcludedFileNamesStartWithOneOf { get; set; }

        // DynamicUploadFlowControllerService
        public int DeleteRequestsTimeSpanSecs { get; set; }
        public int UpdateRequestsTimeSpanMilliSecs { get; set; }
        public int MinimumNumberOfWaitingUploadsForAdditionalThread { get; set; }
        public int IntendedRequestCountPerMinute { get; set; }

        // DriveMappingCacheService
        public int ExecutionLimitMsecs { get; set; }
    }
}
