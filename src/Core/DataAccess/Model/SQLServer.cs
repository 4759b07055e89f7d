/*
 * Makes SQL Server connections from the MSSQL connection string in AppSetting. Each call returns a
 * new connection, opened only when isOpen is true, and the caller disposes it.
 */
using System.Data;
using System.Data.SqlClient;
using Core.Framework;

namespace Core.DataAccess.Model
{
    /// <summary>
    /// 数据库工厂: connections to ConnectionStrings:MSSQL.
    /// </summary>
    public class SQLServer : IDBFactory
    {
        public IDbConnection Create(bool isOpen)
        {
            var connection = new SqlConnection(AppSetting.GetConnectionString("MSSQL"));
            if (isOpen)
            {
                connection.Open();
            }
            return connection;
        }
    }
}
