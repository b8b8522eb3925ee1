// Stand-in for SQL Server's client (System.Data.SqlClient) on machines without SQL Server: the SQL
// is handed to SQLite through Mono.Data.Sqlite. SqlCommand keeps the SQL as written, translates it
// (TraducaoSql) when it runs, and binds the parameters whatever the case of their names.
using System.Data.Common;
using Mono.Data.Sqlite;

namespace System.Data.SqlClient
{
    public sealed class SqlCommand : DbCommand
    {
        private readonly SqliteCommand interno = new SqliteCommand();
        private SqlConnection conexao;
        private SqlTransaction transacao;

        public override string CommandText { get; set; } = "";

        public override int CommandTimeout { get; set; } = 30;

        public override CommandType CommandType { get; set; } = CommandType.Text;

        public override bool DesignTimeVisible { get; set; }

        public override UpdateRowSource UpdatedRowSource { get; set; }

        protected override DbConnection DbConnection
        {
            get { return conexao; }
            set { conexao = (SqlConnection)value; }
        }

        protected override DbParameterCollection DbParameterCollection => interno.Parameters;

        protected override DbTransaction DbTransaction
        {
            get { return transacao; }
            set { transacao = (SqlTransaction)value; }
        }

        protected override DbParameter CreateDbParameter()
        {
            return interno.CreateParameter();
        }

        public override int ExecuteNonQuery()
        {
            return Preparar() ? interno.ExecuteNonQuery() : -1;
        }

        public override object ExecuteScalar()
        {
            return Preparar() ? interno.ExecuteScalar() : null;
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            return Preparar() ? interno.ExecuteReader(behavior) : new DataTable().CreateDataReader();
        }

        public override void Cancel()
        {
            interno.Cancel();
        }

        public override void Prepare()
        {
        }

        /// <summary>
        /// Checks the connection and transaction as the server would, then puts the translated SQL
        /// into the SQLite command. Returns false when the statement was already carried out here
        /// (ALTER TABLE ... ADD ... INT IDENTITY).
        /// </summary>
        private bool Preparar()
        {
            if (conexao == null || conexao.State != ConnectionState.Open)
                throw new InvalidOperationException("This command requires an open and available Connection. The connection's current state is closed.");
            if (CommandType != CommandType.Text)
                throw new NotSupportedException("Só comandos de texto (CommandType.Text) são aceitos.");
            if (conexao.TransacaoAtiva != transacao)
            {
                throw new InvalidOperationException(transacao == null
                    ? "This command requires the command to have a transaction when the connection assigned to the command is in a pending local transaction.  The Transaction property of the command has not been initialized."
                    : "The transaction is either not associated with the current connection or has been completed.");
            }
            transacao?.Iniciar();

            var identidade = TraducaoSql.AlterIdentidade.Match(CommandText);
            if (identidade.Success)
            {
                BancoSqlite.AcrescentarIdentidade(conexao.Interna, identidade.Groups[1].Value, identidade.Groups[2].Value);
                return false;
            }

            interno.Connection = conexao.Interna;
            interno.CommandTimeout = CommandTimeout;
            interno.CommandText = TraducaoSql.Traduzir(CommandText, conexao.NomeBanco, out var nomes);

            // The SQL's spelling wins; parameters the SQL does not mention are left out, as the
            // server ignores them.
            for (int i = interno.Parameters.Count - 1; i >= 0; i--)
            {
                var parametro = interno.Parameters[i];
                string nome;
                if (nomes.TryGetValue(parametro.ParameterName.TrimStart('@', ':', '$'), out nome))
                    parametro.ParameterName = "@" + nome;
                else
                    interno.Parameters.RemoveAt(i);
            }
            return true;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                interno.Dispose();
            base.Dispose(disposing);
        }
    }
}
