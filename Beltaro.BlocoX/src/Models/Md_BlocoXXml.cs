/*
 * Pairs an ID_BLOCOX and branch code with the XML_ARQUIVO text and its XML_RECIBO text, plus a
 * transfer date; the constructor only keeps the DadosAcesso it receives.
 */
using System;

namespace Beltaro.BlocoX.Models
{
    class Md_BlocoXXml
    {
        private DadosAcesso DadosAcesso { get; set; }
        public int ID_BLOCOX { get; set; }
        public string CODIGO_FILIAL { get; set; }
        public string XML_ARQUIVO { get; set; }
        public string XML_RECIBO { get; set; }
        public DateTime DATA_PARA_TRANSFERENCIA { get; set; }

        public Md_BlocoXXml(DadosAcesso dadosAcesso)
        {
            DadosAcesso = dadosAcesso;
        }

        public Md_BlocoXXml dsBlocoXXML(object lista)
        {
            return null;
        }
    }
}
