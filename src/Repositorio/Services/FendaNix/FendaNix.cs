using Npgsql;
using System.Configuration;

namespace Repositorio.Services.FendaNix
{
    /// <summary>
    /// Rotina que gera a fila de e-mail no banco de dados.
    /// </summary>
    public class FendaNix
    {
        public ParametroSistema ParametroSistema { get; set; }

        /// <summary>
        /// Começa com o tempo padrão de 5 minutos, que vale até a primeira execução ler parametro_sistema; assim o
        /// serviço não cai quando o banco ainda não responde na partida.
        /// </summary>
        public FendaNix()
        {
            ParametroSistema = new ParametroSistema { TempoPadraoProcessamento = 5 };
        }

        /// <summary>
        /// Executa o procedimento gerar_fila_email e lê de novo os parâmetros do sistema.
        /// </summary>
        public void ExecutarProcedimento()
        {
            using (var conexao = AbrirConexao())
            using (var comando = new NpgsqlCommand("CALL gerar_fila_email()", conexao))
            {
                comando.ExecuteNonQuery();
            }
            ParametroSistema = BuscarParametroSistema();
        }

        /// <summary>
        /// Busca os parâmetros do sistema na tabela parametro_sistema.
        /// </summary>
        private static ParametroSistema BuscarParametroSistema()
        {
            using (var conexao = AbrirConexao())
            using (var comando = new NpgsqlCommand("SELECT tempo_padrao_processamento FROM parametro_sistema", conexao))
            {
                return new ParametroSistema { TempoPadraoProcessamento = (int)comando.ExecuteScalar() };
            }
        }

        /// <summary>
        /// Abre a conexão com o banco configurada em "ConnDB".
        /// </summary>
        private static NpgsqlConnection AbrirConexao()
        {
            var conexao = new NpgsqlConnection(ConfigurationManager.ConnectionStrings["ConnDB"].ConnectionString);
            conexao.Open();
            return conexao;
        }
    }
}
