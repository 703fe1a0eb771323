// Exemplo: a parte do programa de ponto de venda (PDV) que usa o componente Main do Bloco X.
// Grava o BX.cfg, inicia o Bloco X, acompanha as mensagens e o bloqueio de vendas, gera a próxima
// Redução Z pendente e o Estoque Mensal do mês passado, lê o BX.cfg e encerra.
using System;
using System.Threading;
using Beltaro.BlocoX;

class Program
{
    static void Main()
    {
        // O BX.cfg ao lado da biblioteca vem antes do Main: o bloqueio do estoque lê dele a conexão ao ser criado.
        new Main().Gravar(new ConfigFile
        {
            InfoConexao = new InfoConexaoModel { Servidor = "127.0.0.1,14330", BD = "ERPLOJA", Usuario = "blocox", Senha = "blocox123",
                                                 ConnectionString = "data source=127.0.0.1,14330;initial catalog=ERPLOJA;user id=blocox;password=blocox123;" },
            CodigoFilial = "000001"
        });
        var bx = new Main { UsaCertDb = false, IntervaloSegundos = 2, IntervaloConsulta = 3 };
        DateTime fimMesPassado = DateTime.Today.AddDays(-DateTime.Today.Day);

        bool iniciado = bx.IniciarBlocoX(false, "blocox", "blocox123", "127.0.0.1,14330", "ERPLOJA", AppDomain.CurrentDomain.BaseDirectory,
                                         "000001", "001", "", "7.6", "123456", fimMesPassado.AddMonths(-2), 0);
        Console.WriteLine("IniciarBlocoX: " + iniciado + ", arquivos na fila: " + bx.QtdeArquivosFilaProcessamento);
        Mostrar(bx, 20);

        Console.WriteLine("GerarArquivos(1): " + bx.GerarArquivos(1));
        Mostrar(bx, 20);
        Console.WriteLine("GerarUmArquivo(2, " + fimMesPassado.ToString("MM/yyyy") + "): " + bx.GerarUmArquivo(2, fimMesPassado, 0, 0, ""));
        Mostrar(bx, 20);

        bx.Ler();
        bx.EncerrarBlocoX();
    }

    /// <summary>Mostra as mensagens para o operador e o bloqueio de vendas durante alguns segundos.</summary>
    static void Mostrar(Main bx, int segundos)
    {
        for (int i = 0; i < segundos; i++)
        {
            for (string msg = bx.MessagePdv(); msg.Length > 0; msg = bx.MessagePdv())
                Console.WriteLine("  PDV: " + msg);
            Thread.Sleep(1000);
        }
        Console.WriteLine("  BloquearPAF: " + bx.BloquearPAF + ", ação atual: " + bx.AcaoAtual + ", situação do último arquivo: " + bx.SituacaoUltArquivo);
    }
}
