// Stand-in for a feature package that the market publishes (the market's real packages are not
// to be had here): one ITableGISFeature that works only through what the add-in hands it.
using TableGIS.Contracts;

namespace SampleFeature
{
    /// <summary>Writes the selection's row count into the cell right of its first row, and says so on the status bar.</summary>
    public class RowCountFeature : ITableGISFeature
    {
        public void Execute(IFeatureHost host)
        {
            dynamic sel = ((dynamic)host.App).Selection;
            int rows = sel.Rows.Count;
            sel.Cells[1, sel.Columns.Count + 1] = rows;
            host.Toast("选区共 " + rows + " 行");
        }
    }
}
