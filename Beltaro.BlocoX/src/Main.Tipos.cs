/*
 * Declares the private enums and the interruption struct nested in Main, the SQL text that stores
 * and reads a branch's digital certificates in BLOCOX_CERTIFICADO_DIGITAL, and plain holder types
 * for configuration and connection data. The enums and sInterrupcao only carry state; none of them
 * runs logic. The Queries strings expect the caller to bind their @ parameters, and the two read
 * queries filter by @codigo_filial. SpGetAppLock builds new instances from a dynamic row and
 * passes along the DadosAcesso it was created with.
 */
using System;
using System.Data.SqlClient;
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;
using System.Timers;
using Beltaro.BlocoX.Properties;
using Beltaro.BlocoX.Repositorio;
using Beltaro.BlocoX.Transmissao.PriviNia.DTO;
using Beltaro.BlocoX.Transmissao.PriviNia.Enums;
using Beltaro.BlocoX.Transmissao.PriviNia.Resources;
using Beltaro.BlocoX.Util;
using Microsoft.Win32;

namespace Beltaro.BlocoX
{
    public partial class Main
    {
        #region Worker

        /// <summary>
        /// Steps of the processing cycle, running from not started through standby and the file
        /// stages to shutdown. BlocoXNaoIniciado is 0, so an unassigned field of this type reads as
        /// not started.
        /// </summary>
        private enum eAcaoAtual
        {
            BlocoXNaoIniciado = 0,
            IniciandoBlocoX = 1,
            StandBy = 2,
            GerandoArquivo = 3,
            AssinandoArquivo = 4,
            TransmitindoArquivo = 5,
            ConsultandoArquivo = 6,
            VerificandoPendencias = 7,
            ProcessandoArquivo = 8,
            EncerrandoBlocoX = 9
        }

        #endregion Worker


        /// <summary>
        /// Normal is 0, so a field of this type that is never assigned reads as the normal context.
        /// </summary>
        private enum eContextoOperacao
        {
            Normal = 0,
            Recuperacao1 = 1,
            Recuperacao2 = 2,
            TransmissaoAutomatica = 3
        }

        #region Synchronizer

        private struct sInterrupcao
        {
            public eInterrupStatus Status;
            public string MotivoRejeicao;
            public eTipoArquivo NovoContextoProc;
            public eTipoArquivo TipoArquivo;
            public int IdArquivo;
            public int Situacao;
            public string IdEquipamento;
            public DateTime DataMes;
            public int CRO;
            public int CRZ;
            public bool ObrigaRegerar;
        }

        /// <summary>
        /// Indica o tipo de arquivo que deve ser processado - ou seja, o seu tipo
        /// </summary>
        private enum eTipoArquivo
        {
            Todos = 0,
            SohRZ = 1,
            SohEM = 2,
            EspecificoEM = 3,
            EspecificoRZ = 4,
            Nenhum = -1
        }

        /// <summary>
        /// Indica o tipo de pendência possível para um arquivo.
        /// </summary>
        private enum eTipoPendencia
        {
            Todas = 0,
            AntesTransmitir = 1,
            AntesConsultar = 2,
            Consultar = 3,
            AposConsultar = 4,
            /// <summary>
            /// Nenhum is 99, outside the 0 to 4 run, while a default zero value means Todas.
            /// </summary>
            Nenhum = 99
        }

        /// <summary>
        /// Indica o status de uma solicitação de interrupção por parte do Bloco X
        /// </summary>
        private enum eInterrupStatus
        {
            /// <summary>
            /// Being 0, this is the status of any sInterrupcao that has not been assigned one.
            /// </summary>
            SemSolicitacao = 0,
            Solicitada = 1,
            EmAtendimento = 2,
            Atendida = 3,
            Rejeitada = 4
        }

        #endregion Synchronizer
    }

    #region Queries - Worker
    public class Queries
    {
        public static string InserirOuAtualizarCertificadoQuery
        {
            get
            {
                // The guard and the UPDATE look for this branch's active row with the same validity
                // dates. Both SELECTs test the incoming validity dates against the current time,
                // not any stored row. @data_fim_validade is the number argument of DateAdd and the
                // date argument is the literal 1.
                return @"IF NOT EXISTS(SELECT TOP 1 * FROM dbo.BLOCOX_CERTIFICADO_DIGITAL where DATA_INI_VALIDADE = @data_ini_validade AND DATA_FIM_VALIDADE = @data_fim_validade AND INATIVO = 0 AND CODIGO_FILIAL = @codigo_filial) " +
                    "BEGIN " +
                    "INSERT INTO dbo.BLOCOX_CERTIFICADO_DIGITAL(CODIGO_FILIAL," +
                                            " CERTIFICADO," +
                                            " DATA_INI_VALIDADE," +
                                            " DATA_FIM_VALIDADE," +
                                            " INATIVO," +
                                            " DATA_PARA_TRANSFERENCIA) VALUES(@codigo_filial, @certificado, @data_ini_validade, @data_fim_validade, @inativo, getdate()) " +
                    "SELECT TOP 1 * FROM dbo.BLOCOX_CERTIFICADO_DIGITAL where getdate() between @data_ini_validade and DateAdd(day, @data_fim_validade,1 ) AND INATIVO = 0 " +
                    "END " +
                    "ELSE " +
                    "BEGIN " +
                        "UPDATE dbo.BLOCOX_CERTIFICADO_DIGITAL SET CODIGO_FILIAL = @codigo_filial, CERTIFICADO = @certificado, DATA_INI_VALIDADE = @data_ini_validade, DATA_FIM_VALIDADE = @data_fim_validade , INATIVO = @inativo, DATA_PARA_TRANSFERENCIA = getdate()  where DATA_INI_VALIDADE = @data_ini_validade AND DATA_FIM_VALIDADE = @data_fim_validade AND INATIVO = 0 AND CODIGO_FILIAL = @codigo_filial " +
                        "SELECT TOP 1 * FROM dbo.BLOCOX_CERTIFICADO_DIGITAL where getdate() between @data_ini_validade and DateAdd(day, @data_fim_validade,1 ) AND INATIVO = 0 " +
                    "END ";
            }
        }

        /// <summary>
        /// Returns at most one row: the branch's active certificate with the latest
        /// DATA_FIM_VALIDADE.
        /// </summary>
        public static string RetornarCertificadosDigitaisQuery
        {
            get
            {
                return @"SELECT top 1 ID, CODIGO_FILIAL, CERTIFICADO, DATA_INI_VALIDADE, DATA_FIM_VALIDADE, INATIVO, DATA_PARA_TRANSFERENCIA FROM DBO.BLOCOX_CERTIFICADO_DIGITAL where Inativo = 0 and CODIGO_FILIAL = @codigo_filial order by DATA_FIM_VALIDADE desc";
            }
        }

        /// <summary>
        /// The filter keeps only INATIVO = 1, so the computed CERTIFICADO_VALIDO column reads
        /// 'INATIVO' on every returned row.
        /// </summary>
        public static string RetornarCertificadosDigitaisInativosQuery
        {
            get
            {
                return @"SELECT ID, CASE WHEN INATIVO = 0 THEN 'ATIVO' ELSE 'INATIVO' END AS CERTIFICADO_VALIDO, CODIGO_FILIAL, CERTIFICADO, DATA_INI_VALIDADE, DATA_FIM_VALIDADE, INATIVO, DATA_PARA_TRANSFERENCIA FROM DBO.BLOCOX_CERTIFICADO_DIGITAL where inativo = 1 and CODIGO_FILIAL = @codigo_filial ";
            }
        }

        public static string ScriptCreateXsdEstoqueBlocoX
        {
            get
            {
                return @"";
            }
        }
    }
    #endregion

    internal class SpGetAppLock
    {
        public SpGetAppLock(DadosAcesso dadosAcesso)
        {
            DadosAcesso = dadosAcesso;
        }

        private DadosAcesso DadosAcesso { get; set; }
        public int RESULT { get; set; }

        /// <summary>
        /// Reads RESULT from a dynamic row and casts it to int at runtime. Any failure, such as a
        /// missing member or a value that cannot be cast, is caught and yields null instead of an
        /// exception. The new instance gets this instance's DadosAcesso.
        /// </summary>
        public SpGetAppLock dsSpGetAppLock(dynamic lista)
        {
            try
            {
                SpGetAppLock sp = new SpGetAppLock(this.DadosAcesso)
                {
                    RESULT = (int)lista.RESULT
                };

                return sp;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public int LockSession(int intlock)
        {
            return 1;
        }

        public void creatTemp()
        {

        }

        public void deleteTemp()
        {

        }

        public int proximoTerminal()
        {
            return 0;
        }
    }

    /// <summary>
    /// The parameterless constructor sets nothing, so until the fields are filled the strings and
    /// InfoConexao are null, DataIniBX is DateTime.MinValue and both flags are false.
    /// </summary>
    public class ConfigFile
    {
        public InfoConexaoModel InfoConexao;
        public string CertSubject;
        public string CodigoFilial;
        public string CodigoFilialOld;
        public string CnpjFilial;
        public DateTime DataIniBX;
        public bool DataIniBXValida;
        public bool CertDb;

        public ConfigFile()
        {


        }

    }

    public class InfoConexaoModel
    {
        public string Servidor;
        public string BD;
        public string Usuario;
        public string Senha;
        public bool AW;
        public string ConnectionString;
        public SqlConnection objCon;
    }
}
