// Stand-in for the unserved Syncfusion package: the data grid and its row sizing, built on WPF's
// own DataGrid.
using System.Windows;
using System.Windows.Controls;

namespace Syncfusion.UI.Xaml.Grid
{
    public class QueryRowHeightEventArgs : EventArgs
    {
        public int RowIndex { get; init; }
        public double Height { get; set; }
        public bool Handled { get; set; }
    }

    /// <summary>
    /// Options for measuring a row; the rows are measured at their full content.
    /// </summary>
    public class GridRowSizingOptions
    {
    }

    /// <summary>
    /// A DataGrid that asks QueryRowHeight for the height of each row it shows.
    /// </summary>
    public class SfDataGrid : DataGrid
    {
        public SfDataGrid()
        {
            GridColumnSizer = new GridColumnSizer(this);
            LoadingRow += (s, e) => e.Row.Dispatcher.BeginInvoke(() => QueryHeight(e.Row),
                System.Windows.Threading.DispatcherPriority.Loaded);
        }

        public event EventHandler<QueryRowHeightEventArgs>? QueryRowHeight;

        public GridColumnSizer GridColumnSizer { get; }

        internal DataGridRow? RowAt(int rowIndex) => ItemContainerGenerator.ContainerFromIndex(rowIndex) as DataGridRow;

        internal IEnumerable<DataGridRow> RealizedRows()
        {
            for (int index = 0; index < Items.Count; index++)
            {
                if (RowAt(index) is DataGridRow row)
                    yield return row;
            }
        }

        internal void QueryHeight(DataGridRow row)
        {
            var args = new QueryRowHeightEventArgs { RowIndex = row.GetIndex(), Height = row.ActualHeight };
            QueryRowHeight?.Invoke(this, args);
            if (args.Handled)
                row.Height = args.Height;
        }
    }

    public class GridColumnSizer
    {
        private readonly SfDataGrid _grid;

        internal GridColumnSizer(SfDataGrid grid)
        {
            _grid = grid;
        }

        /// <summary>
        /// Measures the content of the row at rowIndex without a fixed height; false when that row
        /// is not shown.
        /// </summary>
        public bool GetAutoRowHeight(int rowIndex, GridRowSizingOptions options, out double height, bool keepFixedHeight)
        {
            height = 0;
            DataGridRow? row = _grid.RowAt(rowIndex);
            if (row == null)
                return false;

            double fixedHeight = row.Height;
            if (!keepFixedHeight)
                row.ClearValue(FrameworkElement.HeightProperty);
            row.Measure(new Size(_grid.ActualWidth > 0 ? _grid.ActualWidth : double.PositiveInfinity, double.PositiveInfinity));
            height = row.DesiredSize.Height;
            if (!keepFixedHeight && !double.IsNaN(fixedHeight))
                row.Height = fixedHeight;
            return true;
        }
    }

    public class RowHeightManager
    {
        private readonly SfDataGrid _grid;

        internal RowHeightManager(SfDataGrid grid)
        {
            _grid = grid;
        }

        /// <summary>
        /// Drops every height that QueryRowHeight set.
        /// </summary>
        public void Reset()
        {
            foreach (DataGridRow row in _grid.RealizedRows())
                row.ClearValue(FrameworkElement.HeightProperty);
        }
    }

    /// <summary>
    /// The rows area of an SfDataGrid.
    /// </summary>
    public class VisualContainer
    {
        private readonly SfDataGrid _grid;

        internal VisualContainer(SfDataGrid grid)
        {
            _grid = grid;
            RowHeightManager = new RowHeightManager(grid);
        }

        public RowHeightManager RowHeightManager { get; }

        /// <summary>
        /// Lays the rows out again, asking QueryRowHeight anew for each one shown.
        /// </summary>
        public void InvalidateMeasureInfo()
        {
            _grid.UpdateLayout();
            foreach (DataGridRow row in _grid.RealizedRows())
                _grid.QueryHeight(row);
            _grid.InvalidateMeasure();
        }
    }
}

namespace Syncfusion.UI.Xaml.Grid.Helpers
{
    public static class GridHelper
    {
        public static VisualContainer? GetVisualContainer(SfDataGrid grid) => grid.IsLoaded ? new VisualContainer(grid) : null;
    }
}
