using System.Diagnostics;

namespace Repositorio.Util
{
    /// <summary>
    /// Gravação de eventos no log de eventos do Windows.
    /// </summary>
    public static class EventoWindows
    {
        /// <summary>
        /// Grava um evento no log, criando a origem quando ela ainda não existe.
        /// </summary>
        /// <param name="pLog">Log em que o evento será gravado.</param>
        /// <param name="pOrigem">Origem do evento.</param>
        /// <param name="pMensagem">Mensagem do evento.</param>
        /// <param name="pTipo">Tipo do evento.</param>
        public static void GravarEvento(string pLog, string pOrigem, string pMensagem, EventLogEntryType pTipo)
        {
            if (!EventLog.SourceExists(pOrigem))
            {
                EventLog.CreateEventSource(pOrigem, pLog);
            }
            EventLog.WriteEntry(pOrigem, pMensagem, pTipo);
        }
    }
}
