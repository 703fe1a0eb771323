/*
 * Mirrors one fiscal-control row of a store terminal. It holds the branch, terminal, fiscal date,
 * equipment, starting and ending GT, first and last CF numbers, the reduction count, and decimal
 * totals split by kind, with separate ISSQN totals. All members are plain auto-properties with no
 * checks, so any consistency between them, such as GT_FINAL against GT_INICIAL, is left to whoever
 * fills the object. The constructor only stores the given DadosAcesso.
 */
using System;

namespace Beltaro.BlocoX.Models
{
    class Md_LojaControleFiscal
    {
        private DadosAcesso DadosAcesso { get; set; }
        public string CODIGO_FILIAL { get; set; }
        public string TERMINAL { get; set; }
        public DateTime DATA_FISCAL { get; set; }
        public string FILIAL { get; set; }
        public string ID_EQUIPAMENTO { get; set; }
        public int ECF { get; set; }
        public decimal GT_INICIAL { get; set; }
        public DateTime DATA_SISTEMA { get; set; }
        public decimal GT_FINAL { get; set; }
        public int CF_INICIAL { get; set; }
        public int CF_FINAL { get; set; }
        public int QTDE_REDUCOES_Z { get; set; }
        public decimal TOTAL_BRUTO { get; set; }
        public decimal TOTAL_CANCELADO { get; set; }
        public decimal TOTAL_DESCONTO { get; set; }
        public decimal TOTAL_ISENTO { get; set; }
        public decimal TOTAL_NAO_TRIBUTAVEL { get; set; }
        public decimal TOTAL_SUBSTITUICAO { get; set; }
        public decimal TOTAL_ACRESCIMO { get; set; }
        /// <summary>
        /// ORIGEM_MOVIMENTO, LX_HASH, LX_STATUS_CFISCAL and NUMERO_USUARIO are single bytes, so
        /// each holds only 0 to 255.
        /// </summary>
        public byte ORIGEM_MOVIMENTO { get; set; }
        public DateTime DATA_PARA_TRANSFERENCIA { get; set; }
        public int CONTADOR_REINICIO_OPERACAO { get; set; }
        public string SERIE_NF { get; set; }
        public DateTime DATA_HORA_REDUCAO_Z { get; set; }
        public decimal TOTAL_OPNF { get; set; }
        public byte LX_HASH { get; set; }
        public byte LX_STATUS_CFISCAL { get; set; }
        public string MODELO { get; set; }
        public decimal TOTAL_CANCELADO_ISSQN { get; set; }
        public decimal TOTAL_DESCONTO_ISSQN { get; set; }
        public decimal TOTAL_ACRESCIMO_ISSQN { get; set; }
        public string MF_ADICIONAL { get; set; }
        public byte NUMERO_USUARIO { get; set; }
        public string RATEIA_DESCONTO_ISSQN { get; set; }

        public Md_LojaControleFiscal(DadosAcesso dadosAcesso)
        {
            DadosAcesso = dadosAcesso;
        }

        public Md_LojaControleFiscal dsLojaControleFiscal(object lista)
        {
            return null;
        }
    }
}
