using System.Data;

namespace Core.DataAccess.Model
{
    public interface IDBFactory
    {
        /// <summary>
        /// A new connection, opened when isOpen is true.
        /// </summary>
        IDbConnection Create(bool isOpen);
    }
}
