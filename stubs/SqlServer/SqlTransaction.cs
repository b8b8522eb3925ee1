// Stand-in for SQL Server's client (System.Data.SqlClient) on machines without SQL Server: the SQL
// is handed to SQLite through Mono.Data.Sqlite. SqlTransaction takes no lock until its first
// command runs (as the server takes none before the first statement); it then begins an immediate
// SQLite transaction, which holds the database's write lock until Commit or Rollback.
using System.Data.Common;

namespace System.Data.SqlClient
{
    public sealed class SqlTransaction : DbTransaction
    {
        private SqlConnection conexao;
        private bool iniciada;

        internal SqlTransaction(SqlConnection conexao)
        {
            this.conexao = conexao;
        }

        public new SqlConnection Connection => conexao;

        protected override DbConnection DbConnection => conexao;

        public override IsolationLevel IsolationLevel => IsolationLevel.ReadCommitted;

        /// <summary>Called by SqlCommand before a command runs inside this transaction.</summary>
        internal void Iniciar()
        {
            if (!iniciada)
            {
                conexao.Executar("BEGIN IMMEDIATE");
                iniciada = true;
            }
        }

        public override void Commit()
        {
            var c = Encerrar();
            if (!iniciada)
                return;
            try
            {
                c.Executar("COMMIT");
            }
            catch
            {
                try { c.Executar("ROLLBACK"); } catch { }
                throw;
            }
        }

        public override void Rollback()
        {
            var c = Encerrar();
            if (iniciada)
                c.Executar("ROLLBACK");
        }

        /// <summary>The connection is closing: roll back quietly.</summary>
        internal void Abandonar()
        {
            try { Rollback(); } catch { }
        }

        private SqlConnection Encerrar()
        {
            if (conexao == null)
                throw new InvalidOperationException("This SqlTransaction has completed; it is no longer usable.");
            var c = conexao;
            conexao = null;
            c.TransacaoAtiva = null;
            return c;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && conexao != null)
                Abandonar();
            base.Dispose(disposing);
        }
    }
}
