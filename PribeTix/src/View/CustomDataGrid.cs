/*
 * Remembers one sort column and direction and mirrors them into an optional provider found in the
 * data context. When a new items source arrives, the remembered sort and the column arrow are
 * applied to it. When the user sorts, the choice is written back. Without a provider the fields
 * alone carry the sort, starting ascending by client name.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows.Controls;
using PribeTix.ViewModel;

namespace PribeTix.View
{
    public class CustomDataGrid : DataGrid
    {
        private ListSortDirection _currentSortDirection;
        private ISortInfoPersistenceProvider _sortInfoPersistenceProvider;
        private string _sortMemberPath = nameof(DirectoryItem.ClientName);

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);

            // The provider is looked up only here, so the data context present at initialization
            // decides whether sort choices are persisted.
            if (DataContext != null && DataContext is ISortInfoPersistenceProvider)
            {
                _sortInfoPersistenceProvider = (ISortInfoPersistenceProvider)DataContext;
            }
        }

        protected override void OnItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");
                // An empty source gets no sort description and no column arrow.
                if (Items.Count > 0)
                {
                    if (_sortInfoPersistenceProvider != null)
                    {
                        if (_sortInfoPersistenceProvider.SortDirection != null)
                        {
                            // TryParse sets the out value to Ascending when parsing fails. For
                            // example, a stored "Descending" restores descending, while
                            // unrecognised text falls back to ascending.
                            Enum.TryParse(_sortInfoPersistenceProvider.SortDirection, out _currentSortDirection);
                        }
                        if (_sortInfoPersistenceProvider.SortMember != null)
                        {
                            _sortMemberPath = _sortInfoPersistenceProvider.SortMember;
                        }
                    }
                    // Clearing first leaves exactly one sort description, so only the remembered
                    // member orders the rows.
                    Items.SortDescriptions.Clear();
                    Items.SortDescriptions.Add(new SortDescription(_sortMemberPath, _currentSortDirection));
                    // Takes the first headed column whose SortMemberPath matches. When none
                    // matches, FirstOrDefault yields null, IndexOf returns -1 and no arrow is set.
                    var columnIndex = Columns.IndexOf(Columns
                        .Where(column => column.Header != null)
                        .Select(column => column)
                        .FirstOrDefault(column => column.SortMemberPath == _sortMemberPath));
                    if (columnIndex >= 0)
                    {
                        Columns[columnIndex].SortDirection = _currentSortDirection;
                    }
                }
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
            }
            catch (Exception exception)
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(exception, "Ignored Exception");
            }
            // Runs even when applying the sort threw and the exception was logged.
            base.OnItemsSourceChanged(oldValue, newValue);
        }

        protected override void OnSorting(DataGridSortingEventArgs eventArgs)
        {
            // The base call performs the grid's own sort first, so afterwards the first sort
            // description holds the direction just chosen.
            base.OnSorting(eventArgs);
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");
                if (Items.SortDescriptions.Count > 0)
                {
                    _currentSortDirection = Items.SortDescriptions[0].Direction;
                }
                _sortMemberPath = eventArgs.Column.SortMemberPath;
                if (_sortInfoPersistenceProvider != null)
                {
                    switch (_currentSortDirection)
                    {
                        default:
                            // Every direction is stored as its enum name, the same text TryParse
                            // reads back when the next source arrives.
                            _sortInfoPersistenceProvider.SortDirection = _currentSortDirection.ToString();
                            break;
                    }
                    if (_sortMemberPath != null)
                    {
                        _sortInfoPersistenceProvider.SortMember = _sortMemberPath;
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(exception, "Ignored Exception");
            }
        }
    }
}
