/*
 * Lists and updates rows of [cloud].[NodePackage] through connections from the injected
 * IDBFactory. It gives a page of packages in a chosen order with the table's total count, and
 * writes a state per package id. Each call opens its own connection and disposes it before
 * returning.
 */
using System.Linq;
using Core.DataAccess.Model;
using Dapper;
using Local.Interface;

namespace Local.Implement
{
    /// <summary>
    /// [cloud].[NodePackage]: the packages to install; state is 1 once installed, -1 when the
    /// install failed.
    /// </summary>
    public class NodeInstallPackage : INodeInstallPackage
    {
        private IDBFactory iDBFactory;

        public NodeInstallPackage(IDBFactory iDBFactory)
        {
            this.iDBFactory = iDBFactory;
        }

        public ResultData<PageData> GetNodePackageList(Pagination pagination)
        {
            // sidx names a column, so it is checked against NodePackage before it is written into the SQL.
            var column = typeof(NodePackage).GetProperty(pagination.sidx) != null ? pagination.sidx : "id";
            // GetProperty is case-sensitive, so an unknown or differently cased sidx such as
            // DrName sorts by id. Any sord other than desc, in any case, sorts ascending.
            var order = pagination.sord?.ToLower() == "desc" ? "DESC" : "ASC";
            using (var conn = this.iDBFactory.Create(true))
            {
                var records = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM [cloud].[NodePackage]");
                // Row numbers start at 1 in sort order. For example, page 2 with rows 10 gives
                // skip 10 and keeps row numbers 11 to 20.
                var rows = conn.Query<NodePackage>(
                    "SELECT [id],[packageName],[drName],[version] FROM (SELECT *, ROW_NUMBER() OVER (ORDER BY [" + column + "] " + order + ") AS [rowNumber] FROM [cloud].[NodePackage]) AS t WHERE [rowNumber] > @skip AND [rowNumber] <= @skip + @rows ORDER BY [rowNumber]",
                    new { skip = (pagination.page - 1) * pagination.rows, rows = pagination.rows });
                // records is the whole table's count, not the page's.
                return new ResultData<PageData> { Data = new PageData { records = records, Data = rows.ToList() } };
            }
        }

        public void InstallSuccess(int id)
        {
            SetState(id, 1);
        }

        public void InstallError(int id)
        {
            SetState(id, -1);
        }

        private void SetState(int id, int state)
        {
            using (var conn = this.iDBFactory.Create(true))
            {
                conn.Execute("UPDATE [cloud].[NodePackage] SET [state] = @state WHERE [id] = @id", new { id, state });
            }
        }
    }
}
