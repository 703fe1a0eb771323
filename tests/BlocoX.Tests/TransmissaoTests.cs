using System;
using Beltaro.BlocoX.Transmissao.PriviNia;
using Beltaro.BlocoX.Transmissao.PriviNia.DTOs;
using Beltaro.BlocoX.Transmissao.PriviNia.Enums;
using Beltaro.BlocoX.Transmissao.PriviNia.TiposDeArquivoBlocoX;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BlocoX.Tests
{
    public class TransmissaoTests
    {
        static ServicoBlocoX Servico(ReducaoZ arquivo, int recepcao, int consulta)
        {
            var parametros = new ParametrosServicoBlocoXdto { TipoAmbiente = TipoAmbienteBlocoX.Contingencia, ECodRetRecepcao = recepcao, ECodRetConsulta = consulta };
            return new ServicoBlocoX(new ParametrosConfigBlocoX { BlocoX = arquivo, CodigoFilial = "000001" }, parametros);
        }

        [Fact]
        public void AmbienteRestritoEmulaRecepcaoEConsulta()
        {
            var arquivo = new ReducaoZ("<ReducaoZ/>", DateTime.Today, true);
            Servico(arquivo, 0, 1).TransmitirArquivo(false);
            Assert.Equal(StatusRetornoBlocoX.AUT, arquivo.Status);
            Assert.Equal(36, arquivo.Recibo.Length);
            string recibo = arquivo.Recibo;

            Servico(arquivo, 0, 1).ConsultarArquivo(recibo);
            Assert.Equal(StatusRetornoBlocoX.OK, arquivo.Status);
            Assert.Contains(recibo, arquivo.XmlRecibo);

            Servico(arquivo, 0, 2).ConsultarArquivo(recibo);
            Assert.Equal(StatusRetornoBlocoX.Rejeitado, arquivo.Status);
            Servico(arquivo, 0, 7).ConsultarArquivo(recibo);
            Assert.Equal(StatusRetornoBlocoX.Desconhecido, arquivo.Status);
        }
    }
}
