/*
 * Models one BlocoX file row and derives its file name from the row's data. The setters of
 * TIPO_ARQUIVO, ID_EQUIPAMENTO, CRZ and DATA_MES each call AtualizarNomeArquivo, which rebuilds
 * NOME_ARQUIVO from all four fields. The fields can therefore be set in any order, and the name
 * always reflects the latest values. Other properties carry the SEFAZ status and reply data,
 * access timestamps, the IBlocoX package object and two flags.
 */
using System;
using Beltaro.BlocoX.Transmissao.PriviNia.Interfaces;

namespace Beltaro.BlocoX.Models
{
    class Md_BlocoXArquivo
    {
        /// <summary>
        /// Os valores de SITUACAO em LJ_BLOCOX_CONTROLE_GERA_XML.
        /// </summary>
        public enum eStatus
        {
            /// <summary>
            /// SITUACAO is held as a plain int; the constructor's default of -1 matches none of
            /// these members.
            /// </summary>
            EmEspera = 0,
            StandBy = 1,
            GeradoAguardandoAssinatura = 2,
            AssinadoAguardandoTransmissao = 3,
            TransmitidoAguardandoAutorizacaoSEFAZ = 4,
            RejeitadoSEFAZ = 5,
            AutorizadoSEFAZ = 6
        }

        //====================================================
        // Dados do Banco de Dados
        //====================================================
        public int ID_BLOCOX { get; set; }

        private String m_strTipoArquivo;
        /// <summary>
        /// Only "RZ" and "EM" produce a name; any other value, the default empty string included,
        /// leaves NOME_ARQUIVO empty.
        /// </summary>
        public String TIPO_ARQUIVO 
        {
            set
            {
                m_strTipoArquivo = value;
                AtualizarNomeArquivo();
            }
            get
            {
                return m_strTipoArquivo;
            }
        }

        private String m_strIdEquipamento;
        /// <summary>
        /// Read only for RZ names; if it is null while TIPO_ARQUIVO is "RZ", the Length check in
        /// AtualizarNomeArquivo throws NullReferenceException.
        /// </summary>
        public String ID_EQUIPAMENTO 
        {
            set
            {
                m_strIdEquipamento = value;
                AtualizarNomeArquivo();
            }
            get
            {
                return m_strIdEquipamento;
            }
        }
        /// <summary>
        /// Setting CRO leaves NOME_ARQUIVO alone, since neither name pattern uses it.
        /// </summary>
        public int CRO { get; set; }

        private int m_intCRZ;
        /// <summary>
        /// An RZ name needs CRZ above zero and pads it to at least four digits: 7 gives "0007",
        /// while 12345 stays "12345".
        /// </summary>
        public int CRZ
        {
            set
            {
                m_intCRZ = value;
                AtualizarNomeArquivo();
            }
            get
            {
                return m_intCRZ;
            }
        }

        private DateTime m_dteDataMes;
        /// <summary>
        /// DateTime.MinValue counts as unset and blocks both patterns; RZ uses year, month and day,
        /// EM only year and month.
        /// </summary>
        public DateTime DATA_MES 
        {
            set
            {
                m_dteDataMes = value;
                AtualizarNomeArquivo();
            }
            get
            {
                return m_dteDataMes;
            }
        }

        public int SITUACAO { get; set; }
        public int COD_RET_SEFAZ { get; set; }
        public String MSG_RET_SEFAZ { get; set; }
        public String RECIBO { get; set; }

        public bool OBRIGA_REGERAR { get; set; }

        //====================================================
        // Campos auxiliares
        //====================================================
        // Controla o momento de envio do último pacote para o BlocoX
        public DateTime MomentoUltAcessoSEFAZ { get; set; }
        // Controla o momento de envio do primeiro pacote para o BlocoX
        public DateTime MomentoPrimeiroAcessoSEFAZ { get; set; }
        // Controla a interface do pacote do blocoX
        public IBlocoX objArqBX { get; set; }

        // Controla o nome do arquivo do blocoX
        private String m_strNomeArquivo;
        public String NOME_ARQUIVO 
        { 
            get
            {
                return m_strNomeArquivo;
            }
        }

        /// <summary>
        /// Defaults to true, while PermiteGerarVazio defaults to false; neither flag affects the
        /// file name.
        /// </summary>
        private bool m_PermiteTrocarArquivo = true;
        public bool PermiteTrocarArquivo
        {
            get
            {
                return m_PermiteTrocarArquivo;
            }
            set
            {
                m_PermiteTrocarArquivo = value;
            }
        }

        private bool m_blnPermiteGerarVazio;
        public bool PermiteGerarVazio 
        { 
            get
            {
                return m_blnPermiteGerarVazio;
            }
            set
            {
                m_blnPermiteGerarVazio = value;
            }
        }
        /// <summary>
        /// Assigns the backing fields directly, so AtualizarNomeArquivo does not run and
        /// NOME_ARQUIVO stays empty until one of the four watched properties is set.
        /// </summary>
        public Md_BlocoXArquivo()
        {
            //====================================================
            // Dados do Banco de Dados
            //====================================================
            ID_BLOCOX = -1;
            m_strTipoArquivo = "";
            m_strIdEquipamento = "";
            CRO = 0;
            m_intCRZ = 0;
            SITUACAO = -1;
            COD_RET_SEFAZ = -1;
            MSG_RET_SEFAZ = "";
            RECIBO = "";

            OBRIGA_REGERAR = false;

            m_strNomeArquivo = "";
            m_dteDataMes = DateTime.MinValue;

            MomentoUltAcessoSEFAZ = DateTime.MinValue;
            MomentoPrimeiroAcessoSEFAZ = DateTime.MinValue;

            m_blnPermiteGerarVazio = false;
        }

        private void AtualizarNomeArquivo()
        {
            // Cleared first so that a name built from earlier values never survives once the
            // current values stop satisfying a pattern.
            m_strNomeArquivo = "";

            if (m_strTipoArquivo == "RZ")
            {
                if (m_strIdEquipamento.Length > 0)
                {
                    if (m_intCRZ > 0)
                    {
                        if (m_dteDataMes != DateTime.MinValue)
                        {
                            // With equipment "ECF01" and CRZ 12, this yields "RZECF01", then eight
                            // date digits, then "0012.xml".
                            m_strNomeArquivo = "RZ" + 
                                m_strIdEquipamento +
                                m_dteDataMes.ToString("yyyyMMdd") +
                                m_intCRZ.ToString("0000") + ".xml";
                        }
                    }
                }
            }
            else if (m_strTipoArquivo == "EM")
            {
                if (m_dteDataMes != DateTime.MinValue)
                {
                    m_strNomeArquivo = "EM" +
                        m_dteDataMes.ToString("yyyyMM") + ".xml";
                }
            }
        }
    }
}
