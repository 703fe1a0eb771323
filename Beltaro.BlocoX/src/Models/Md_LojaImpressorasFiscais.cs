/*
 * Holds one fiscal printer row of a branch: serial number, model, firmware, brand, type, terminal,
 * ECF number, equipment id, and the establishment's CNPJ, IE and accreditation state. Status and
 * hash are raw byte arrays. The constructor only stores the given DadosAcesso.
 */
using System;

namespace Beltaro.BlocoX.Models
{
    class Md_LojaImpressorasFiscais
    {
        public string CODIGO_FILIAL { get; set; }
        public short ID_IMPRESSORA { get; set; }
        public string NUMERO_DE_SERIE { get; set; }
        public string IMPRESSORA { get; set; }
        public string TERMINAL { get; set; }
        public string MODELO { get; set; }
        public string FIRMWARE { get; set; }
        public DateTime DATA_PARA_TRANSFERENCIA { get; set; }
        /// <summary>
        /// Kept as text rather than a number, so any arithmetic on the current gross sale needs
        /// parsing first.
        /// </summary>
        public string VENDA_BRUTA_ATUAL { get; set; }
        public byte[] LX_STATUS_IMPRESSORA { get; set; }
        public string ID_EQUIPAMENTO { get; set; }
        public byte[] LX_HASH { get; set; }
        public string MF_ADICIONAL { get; set; }
        public string TIPO_ECF { get; set; }
        public string MARCA { get; set; }
        public DateTime DATA_HORA_SB { get; set; }
        public short ECF { get; set; }
        public string CNPJ_ESTABELECIMENTO { get; set; }
        public string IE_ESTABELECIMENTO { get; set; }
        public DateTime DATA_PARA_TRANSFERÊNCIA { get; set; }
        public string CREDENCIAMENTO_UF { get; set; }

        private DadosAcesso DadosAcesso { get; set; }

        public Md_LojaImpressorasFiscais(DadosAcesso dadosAcesso)
        {
            DadosAcesso = dadosAcesso;
        }

        public Md_LojaImpressorasFiscais dsLojaImpressorasFiscais(object lista)
        {
            return null;
        }
    }
}
