/*
 * Carries one row keyed by ID_LOG_BLOCOX and linked to an ID_BLOCOX: branch code, occurrence code,
 * date-time, description and transfer date. The constructor only stores the given DadosAcesso.
 */
using System;

namespace Beltaro.BlocoX.Models
{
    class Md_BlocoXLogEnvioRetorno
    {
        private DadosAcesso DadosAcesso { get; set; }
        public int ID_LOG_BLOCOX { get; set; }
        public int ID_BLOCOX { get; set; }
        public string CODIGO_FILIAL { get; set; }
        public int COD_OCORRENCIA { get; set; }
        public DateTime DATA_HORA { get; set; }
        public string DESCRICAO { get; set; }
        public DateTime DATA_PARA_TRANSFERENCIA { get; set; }

        public Md_BlocoXLogEnvioRetorno(DadosAcesso dadosAcesso)
        {
            DadosAcesso = dadosAcesso;
        }

        public Md_BlocoXLogEnvioRetorno dsBlocoXLogEnvioRetorno(object lista)
        {
            return null;
        }
    }
}
