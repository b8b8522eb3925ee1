// Stand-in for SQL Server's client (System.Data.SqlClient) on machines without SQL Server: the SQL
// is handed to SQLite through Mono.Data.Sqlite. SqlConnection opens the SQLite file named by the
// connection string's Data Source; the other keys (Application Name, ...) are accepted and ignored.
using System.Data.Common;
using System.IO;
using Mono.Data.Sqlite;

namespace System.Data.SqlClient
{
    public sealed class SqlConnection : DbConnection
    {
        private string connectionString = "";
        private string caminho;
        private string nomeBanco;
        private SqliteConnection interna;

        public SqlConnection()
        {
        }

        public SqlConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        /// <summary>
        /// "Data Source=&lt;file&gt;;..." A relative file is taken from the program's folder.
        /// DB_NAME() is the file name without its extension.
        /// </summary>
        public override string ConnectionString
        {
            get { return connectionString; }
            set
            {
                var chaves = new DbConnectionStringBuilder { ConnectionString = value ?? "" };
                object dataSource;
                if (!chaves.TryGetValue("Data Source", out dataSource) || string.IsNullOrWhiteSpace(dataSource as string))
                    throw new ArgumentException("A string de conexão não tem Data Source (o arquivo do banco SQLite).");
                connectionString = value;
                caminho = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ((string)dataSource).Trim());
                nomeBanco = Path.GetFileNameWithoutExtension(caminho);
            }
        }

        public override string Database => nomeBanco;

        public override string DataSource => caminho;

        public override string ServerVersion => "SQLite " + SqliteConnection.SQLiteVersion;

        public override ConnectionState State =>
            interna != null && interna.State == ConnectionState.Open ? ConnectionState.Open : ConnectionState.Closed;

        /// <summary>The transaction begun on this connection and not yet committed or rolled back.</summary>
        internal SqlTransaction TransacaoAtiva { get; set; }

        internal SqliteConnection Interna => interna;

        internal string NomeBanco => nomeBanco;

        public override void Open()
        {
            if (State == ConnectionState.Open)
                throw new InvalidOperationException("The connection was not closed. The connection's current state is open.");
            if (caminho == null)
                throw new InvalidOperationException("The ConnectionString property has not been initialized.");
            Close();
            interna = BancoSqlite.Abrir(caminho, nomeBanco);
        }

        /// <summary>Closing rolls back a transaction still pending, as on the server.</summary>
        public override void Close()
        {
            TransacaoAtiva?.Abandonar();
            TransacaoAtiva = null;
            interna?.Dispose();
            interna = null;
        }

        public new SqlTransaction BeginTransaction()
        {
            if (State != ConnectionState.Open)
                throw new InvalidOperationException("Invalid operation. The connection is closed.");
            if (TransacaoAtiva != null)
                throw new InvalidOperationException("SqlConnection does not support parallel transactions.");
            TransacaoAtiva = new SqlTransaction(this);
            return TransacaoAtiva;
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            return BeginTransaction();
        }

        public override void ChangeDatabase(string databaseName)
        {
            throw new NotSupportedException("O banco é o arquivo do Data Source; não há outro para onde mudar.");
        }

        protected override DbCommand CreateDbCommand()
        {
            return new SqlCommand { Connection = this };
        }

        internal void Executar(string sql)
        {
            BancoSqlite.Executar(interna, sql);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Close();
            base.Dispose(disposing);
        }
    }
}
