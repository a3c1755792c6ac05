/*
 * Keeps a running count of active upload threads and pushes each new value to the window view
 * model. The flag fixed at construction decides whether a value goes to the files-in-zip display
 * or to the regular one.
 */
using PribeTix.ViewModel;

namespace PribeTix.Model
{
	public class ThreadCounter
	{
		private int _currentCount;
		private readonly IDirectoryListWindowViewModel? _directoryListWindowViewModel;
		private readonly bool _countFilesInZip;

		//------------------------------

		public ThreadCounter(IDirectoryListWindowViewModel? directoryListWindowViewModel, bool countFilesInZip)
		{
			_currentCount = 0;

			_directoryListWindowViewModel = directoryListWindowViewModel;
			_directoryListWindowViewModel?.SetDynamicUploadFlowThreadCount(_currentCount);

			_countFilesInZip = countFilesInZip;
		}

		//------------------------------

		public int CurrentCount
		{
			get { return _currentCount; }
		}

		public void Increase()
		{
			// Interlocked keeps concurrent increments from losing updates. With a null view model
			// the count still changes but nothing is shown. Example: two Increase calls and then
			// one Decrease show 1, 2, then 1.
			Interlocked.Increment(ref _currentCount);

			if (_countFilesInZip)
			{
				_directoryListWindowViewModel?.SetDynamicUploadFlowThreadCountForFilesInZip(_currentCount);
			}
			else
			{
				_directoryListWindowViewModel?.SetDynamicUploadFlowThreadCount(_currentCount);
			}
		}

		public void Decrease()
		{
			Interlocked.Decrement(ref _currentCount);

			if (_countFilesInZip)
			{
				_directoryListWindowViewModel?.SetDynamicUploadFlowThreadCountForFilesInZip(_currentCount);
			}
			else
			{
				_directoryListWindowViewModel?.SetDynamicUploadFlowThreadCount(_currentCount);
			}
		}
	}
}
