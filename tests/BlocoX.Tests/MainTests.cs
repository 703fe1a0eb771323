using System;
using Beltaro.BlocoX;
using Beltaro.BlocoX.Models;
using Xunit;

namespace BlocoX.Tests
{
    public class MainTests
    {
        [Fact]
        public void RetonarReciboTiraOReciboDaMensagem()
        {
            string recibo = "0a1b2c3d-4e5f-6071-8293-a4b5c6d7e8f9";
            Assert.Equal(recibo, Main.RetonarRecibo("1009 - Arquivo já recebido anteriormente. Recibo: " + recibo));
            Assert.Equal(recibo, Main.RetonarRecibo("3001 - Arquivo já processado anteriormente. Recibo: " + recibo + "."));
            Assert.Equal("", Main.RetonarRecibo("1008 - Arquivo recebido. Recibo: " + recibo));
        }

        [Fact]
        public void NomeDoArquivoSegueTipoEquipamentoDataECrz()
        {
            var rz = new Md_BlocoXArquivo { TIPO_ARQUIVO = "RZ", ID_EQUIPAMENTO = "E1", DATA_MES = new DateTime(2019, 3, 5) };
            Assert.Equal("", rz.NOME_ARQUIVO);
            rz.CRZ = 7;
            Assert.Equal("RZE1201903050007.xml", rz.NOME_ARQUIVO);
            var em = new Md_BlocoXArquivo { DATA_MES = new DateTime(2019, 3, 31), TIPO_ARQUIVO = "EM" };
            Assert.Equal("EM201903.xml", em.NOME_ARQUIVO);
        }

        [Fact]
        public void BXcfgGravadoPelaBibliotecaELidoPeloPrograma()
        {
            var main = new Main { CertSubject = "CN=LOJA CENTRO LTDA:11222333000181" };
            var config = new ConfigFile
            {
                InfoConexao = new InfoConexaoModel { Servidor = "127.0.0.1,14330", BD = "ERPLOJA", Usuario = "blocox", Senha = "blocox123", AW = false, ConnectionString = "data source=127.0.0.1,14330;" },
                CodigoFilial = "000001",
                CertDb = true,
                DataIniBX = new DateTime(2026, 1, 1),
                DataIniBXValida = true
            };
            main.Gravar(config);

            var lido = new global::BlocoX.LPBlocoX.sConfigFile();
            lido.Ler();
            Assert.Equal("127.0.0.1,14330", lido.InfoCon.Servidor);
            Assert.Equal("blocox123", lido.InfoCon.Senha);
            Assert.Equal("CN=LOJA CENTRO LTDA:11222333000181", lido.CertSubject);
            Assert.True(lido.CertDb);
            Assert.Equal(new DateTime(2026, 1, 1), lido.DataIniBX);
            Assert.Equal("000001", lido.CodigoFilial);

            lido.CertDb = false;
            lido.Gravar();
            var outro = new Main();
            outro.Ler();
            Assert.Equal("CN=LOJA CENTRO LTDA:11222333000181", outro.CertSubject);
        }
    }
}
