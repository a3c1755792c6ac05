/*
 * Turns the file names found in a document-type subfolder into documents in progress and routes
 * them to upload. Without packaging, each document goes straight into the shared first-upload
 * queue. In package mode only the first document of a package is queued, and every later one is
 * parked in the dictionary keyed by package Guid that the constructor receives from its caller.
 * The control block passed in is changed in place, so its sequence number and first flag carry a
 * package's position from one call to the next.
 */
using System.Reflection;

namespace PribeTix.Model
{
	public class TransferPoint
	{
		/// <summary>
		/// The caller's dictionary is held by reference, so lists added here stay reachable through
		/// the caller's own reference.
		/// </summary>
		private Dictionary<Guid, List<DocumentInProgress>> _packageStorageDictionary;
		private readonly BlockingQueue<DocumentInProgress> _firstUploadQueue;
		/// <summary>
		/// Both strings are passed unchanged to TryAddDocumentsInProgress on every call.
		/// </summary>
		private readonly string _jobDetection;
		private readonly string _excludedPrefixes;

		public TransferPoint(BlockingQueue<DocumentInProgress> firstUploadQueue, Dictionary<Guid, List<DocumentInProgress>> packageStorageDictionary, string jobDetection, string excludedPrefixes)
		{
			_firstUploadQueue = firstUploadQueue;
			_packageStorageDictionary = packageStorageDictionary;
			_jobDetection = jobDetection;
			_excludedPrefixes = excludedPrefixes;
		}

		public void TransferImmediate(DocumentTypeSubfolder documentTypeSubfolder, string[] fileNamesToUpload, PackagedUploadControlBlock? packagedUploadControlBlock)
		{
			try
			{
				Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} " +
					$"event=METHOD_ENTRY " +
					$"category={documentTypeSubfolder.DocumentType.Category} " +
					$"id={documentTypeSubfolder.Parent.Client.Id} " +
					$"realPackageMode={documentTypeSubfolder.Parent.RealPackageMode} " +
					$"containsJob={documentTypeSubfolder.ContainsJob} " +
					$"files=[{string.Join(",", fileNamesToUpload)}] "
				);

				// Packaging applies only when the client's package mode is not None, the subfolder
				// holds no job and a control block was given. If any of these fails, all files go
				// down the plain path.
				if (documentTypeSubfolder.Parent.RealPackageMode == ClientFolder.PackageModeEnum.None || documentTypeSubfolder.ContainsJob || packagedUploadControlBlock == null)
				{
					TransferImmediatePackageModeNone(documentTypeSubfolder, fileNamesToUpload);
				}
				else
				{
					TransferImmediatePackageModeSort(documentTypeSubfolder, fileNamesToUpload, packagedUploadControlBlock);
				}

				Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
			}
			catch (Exception ex)
			{
				Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT");
				Logger.Details.Error(ex, "Rethrown Exception");
				throw;
			}
		}

		public void TransferImmediatePackageModeNone(DocumentTypeSubfolder documentTypeSubfolder, string[] fileNamesToUpload)
		{
			try
			{
				Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} " +
					$"event=METHOD_ENTRY " +
					$"category={documentTypeSubfolder.DocumentType.Category} " +
					$"id={documentTypeSubfolder.Parent.Client.Id} " +
					$"files=[{string.Join(",", fileNamesToUpload)}]"
				);

				// Only documents returned here are queued. An empty array means the loop below
				// does nothing, after NoDocumentsToUpload has closed the attempt.
				DocumentInProgress[] addedDocumentsInProgress = documentTypeSubfolder.TryAddDocumentsInProgress(fileNamesToUpload, _jobDetection, _excludedPrefixes);

				if (addedDocumentsInProgress.Length == 0)
				{
					documentTypeSubfolder.NoDocumentsToUpload();

					//Pfad notwendig, um die Anzahl aktueller Uploadversuche richtig hochzuzählen - nach dem Aufruf von NoDocumentsToUpload() ist der Vorgang abgeschlossen, taucht also in tatsächlichen Zähler nicht mehr auf
				}

                // States are set before Enqueue so the document never sits in the queue with its
                // previous states.
                addedDocumentsInProgress.ToList().ForEach((d) =>
                    {
                        d.QueueState = DocumentInProgress.QueueStateEnum.FirstUploadEnqueued;
                        d.DocumentState = DocumentInProgress.DocumentStateEnum.WaitForUpload;
                        _firstUploadQueue.Enqueue(d);
                    }
                );


                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
			}
			catch (Exception ex)
			{
				Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT");
				Logger.Details.Error(ex, "Rethrown Exception");
				throw;
			}
		}

		public void TransferImmediatePackageModeSort(DocumentTypeSubfolder documentTypeSubfolder, string[] fileNamesToUpload, PackagedUploadControlBlock packagedUploadControlBlock)
		{
			try
			{
				Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY " +
					$"category={documentTypeSubfolder.DocumentType.Category} " +
					$"id={documentTypeSubfolder.Parent.Client.Id} " +
					$"files=[{string.Join(",", fileNamesToUpload)}] " +
					$"btGuidOfPackage={packagedUploadControlBlock.BtGuidOfPackage} " +
					$"sequenceNumberInPackage={packagedUploadControlBlock.SequenceNumberInPackage} " +
					$"isFirstInPackage={packagedUploadControlBlock.IsFirstInPackage}"
				);

				DocumentInProgress[] addedDocumentsInProgress = documentTypeSubfolder.TryAddDocumentsInProgress(fileNamesToUpload, _jobDetection, _excludedPrefixes);

				if (addedDocumentsInProgress.Length == 0)
				{
					documentTypeSubfolder.NoDocumentsToUpload();

					//Pfad notwendig, um die Anzahl aktueller Uploadversuche richtig hochzuzählen - nach dem Aufruf von NoDocumentsToUpload() ist der Vorgang abgeschlossen, taucht also in tatsächlichen Zähler nicht mehr auf
				}

				// Created once per subfolder and kept across calls, so IncreaseCount below
				// accumulates over all calls for a package.
				if (documentTypeSubfolder.DocumentOfPackageInProgress == null)
				{
					documentTypeSubfolder.DocumentOfPackageInProgress = new DocumentOfPackageInProgress();
				}

				foreach (DocumentInProgress document in addedDocumentsInProgress.ToList())
				{
					// Jobs bypass package ordering: they are queued at once, are not counted and
					// do not consume a sequence number.
					if (document.IsJob)
					{
						Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} " +
											$"event=CHECKPOINT_DOCUMENT_IN_PROGRESS_ADDED " +
											$"isJob=true " +
											$"fileName={document.FileName} " +
											$"id={documentTypeSubfolder.Parent.Client.Id} " +
											$"category={documentTypeSubfolder.DocumentType.Category} "
											);

						document.QueueState = DocumentInProgress.QueueStateEnum.FirstUploadEnqueued;
						document.DocumentState = DocumentInProgress.DocumentStateEnum.WaitForUpload;
						_firstUploadQueue.Enqueue(document);
						continue;
					}

					// Buffered before the zip loop because that loop clears IsFirstInPackage.
					// Without the copy, a zip document that opens a package would be parked
					// instead of queued.
					bool isFirstPackagedBuffered = packagedUploadControlBlock.IsFirstInPackage;
					Guid guidForTransaction = packagedUploadControlBlock.BtGuidOfPackage;

					documentTypeSubfolder.DocumentOfPackageInProgress.IncreaseCount(guidForTransaction);
					// The clone is taken before any increment, so the document keeps its own
					// sequence number while the shared block moves on.
					document.PackagedUploadControlBlock = (PackagedUploadControlBlock)packagedUploadControlBlock.Clone();

					// Each zip entry takes its own clone and sequence number, and only the first
					// entry can carry IsFirstInPackage. Example: with the block at sequence 3 and
					// first set, a zip of two entries gives the document and the first entry 3
					// with first set. The second entry gets 4 without it, and the block is left at
					// 5.
					if (document.ZipContentInProgress.Count > 0)
					{
						foreach (var zipContentInProgress in document.ZipContentInProgress)
						{
							zipContentInProgress.PackagedUploadControlBlock = (PackagedUploadControlBlock)packagedUploadControlBlock.Clone();

							packagedUploadControlBlock.SequenceNumberInPackage += 1;
							packagedUploadControlBlock.IsFirstInPackage = false;
						}
					}
					else
					{
						// A plain file consumes exactly one sequence number.
						packagedUploadControlBlock.SequenceNumberInPackage += 1;
					}

					if (isFirstPackagedBuffered)
					{
						document.QueueState = DocumentInProgress.QueueStateEnum.FirstUploadEnqueued;
						document.DocumentState = DocumentInProgress.DocumentStateEnum.WaitForUpload;
						_firstUploadQueue.Enqueue(document);

						// Clearing the flag on the shared block sends every later document of this
						// package to the package list, both in this call and in later calls with
						// the same block.
						packagedUploadControlBlock.IsFirstInPackage = false;

						Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} " +
											$"event=CHECKPOINT_DOCUMENT_IN_PROGRESS_ADDED " +
											$"isJob=false " +
											$"isFirstInPackage=true " +
											$"fileName={document.FileName} " +
											$"id={documentTypeSubfolder.Parent.Client.Id} " +
											$"category={documentTypeSubfolder.DocumentType.Category} "
											);
					}
					else
					{
						List<DocumentInProgress> packageList;

						// Parking and UploadConsumerBase.ReleasePackage take turns on the
						// dictionary, so no document is added to a list while it is released.
						lock (_packageStorageDictionary)
						{
							// The list for a Guid is created with its first parked document. Later
							// documents are appended, so list order follows the order in which
							// documents were processed.
							if (!_packageStorageDictionary.ContainsKey(packagedUploadControlBlock.BtGuidOfPackage))
							{
								packageList = new List<DocumentInProgress>();
								_packageStorageDictionary.Add(packagedUploadControlBlock.BtGuidOfPackage, packageList);
							}
							else
							{
								packageList = _packageStorageDictionary[packagedUploadControlBlock.BtGuidOfPackage];
							}

							// Parked documents get the same queue and document states as queued ones,
							// although they are held only in the package list.
							document.QueueState = DocumentInProgress.QueueStateEnum.FirstUploadEnqueued;
							document.DocumentState = DocumentInProgress.DocumentStateEnum.WaitForUpload;

							// Once released, a package's list holds only its first document (parked ones
							// never are): a later document of it is queued at once, with the server id
							// of that one.
							if (packageList.Count > 0 && packageList[0].PackagedUploadControlBlock.IsFirstInPackage)
							{
								document.SetDcoGuidOfPackage(packageList[0].PackagedUploadControlBlock.DcoGuidOfPackageOrNull);
								_firstUploadQueue.Enqueue(document);
							}
							else
							{
								packageList.Add(document);
							}
						}

						Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} " +
											$"event=CHECKPOINT_DOCUMENT_IN_PROGRESS_ADDED " +
											$"isJob=false " +
											$"isFirstInPackage=false " +
											$"DocumentOfPackageInProgress.totalCount={documentTypeSubfolder.DocumentOfPackageInProgress.GetTotalCount()} " +
											$"fileName={document.FileName} " +
											$"id={documentTypeSubfolder.Parent.Client.Id} " +
											$"category={documentTypeSubfolder.DocumentType.Category} "
											);
					}
				}

				// The logged length counts every added document, including jobs and the first
				// document of the package, not only the parked ones.
				Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT " +
					$"addedDocumentsInProgress.Length={addedDocumentsInProgress.Length}"
				);
			}
			catch (Exception ex)
			{
				Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT");
				Logger.Details.Error(ex, "Rethrown Exception");
				throw;
			}
		}
	}
}
