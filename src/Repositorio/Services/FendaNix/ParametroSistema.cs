namespace Repositorio.Services.FendaNix
{
    /// <summary>
    /// Parâmetros do sistema lidos da tabela parametro_sistema.
    /// </summary>
    public class ParametroSistema
    {
        /// <summary>
        /// Tempo em minutos entre uma execução e a próxima.
        /// </summary>
        public int TempoPadraoProcessamento { get; set; }
    }
}
