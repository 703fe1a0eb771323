/*
 * Carries one control row for a BlocoX file: its ID_BLOCOX, branch code, file type, equipment, CRO
 * and CRZ, reference month, status, SEFAZ return code and message, receipt and transfer date. The
 * constructor only keeps the DadosAcesso it is given, in a private property.
 */
using System;

namespace Beltaro.BlocoX.Models
{
    class Md_BlocoXControleGeraXML
    {
        private DadosAcesso DadosAcesso { get; set; }
        public int ID_BLOCOX { get; set; }
        public string CODIGO_FILIAL { get; set; }
        public string TIPO_ARQUIVO { get; set; }
        public string ID_EQUIPAMENTO { get; set; }
        public int CRO { get; set; }
        public int CRZ { get; set; }
        public DateTime DATA_MES { get; set; }
        public int SITUACAO { get; set; }
        public int COD_RET_SEFAZ { get; set; }
        public string MSG_RET_SEFAZ { get; set; }
        public string RECIBO { get; set; }
        public DateTime DATA_PARA_TRANSFERENCIA { get; set; }

        public Md_BlocoXControleGeraXML(DadosAcesso dadosAcesso)
        {
            DadosAcesso = dadosAcesso;
        }

        public Md_BlocoXControleGeraXML dsBlocoXControleGeraXML(object lista)
        {
            return null;
        }
    }
}
