// Stand-in for the host's data-access base class (Millennium.Queue.Consumer.Dao.BaseDao): the
// subclass sets the provider factory and connection string; CreateConnection hands out an open
// connection.
using System.Data.Common;

namespace Millennium.Queue.Consumer.Dao
{
    public class BaseDao
    {
        protected DbProviderFactory _providerFactory;
        protected string _connectionString;

        protected DbConnection CreateConnection()
        {
            DbConnection connection = _providerFactory.CreateConnection();
            connection.ConnectionString = _connectionString;
            connection.Open();
            return connection;
        }
    }
}
