// Stand-in for the store's SQL Server: listens for TDS on 127.0.0.1 and gives each client connection
// its own thread and its own PostgreSQL session (see Sessao.cs and Lote.cs).
using System.Net;
using System.Net.Sockets;

namespace ServidorSql;

static class Program
{
    internal static int PortaPg = Numero("BLOCOX_PG_PORT", 54329);
    internal static bool Rastro = Environment.GetEnvironmentVariable("BLOCOX_SQL_TRACE") == "1";

    static int Numero(string nome, int padrao) =>
        int.TryParse(Environment.GetEnvironmentVariable(nome), out int n) ? n : padrao;

    internal static void Log(string msg) => Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff ") + msg);

    static void Main()
    {
        int porta = Numero("BLOCOX_SQL_PORT", 14330);
        var ouvinte = new TcpListener(IPAddress.Loopback, porta);
        ouvinte.Start();
        Log("TDS em 127.0.0.1:" + porta + ", PostgreSQL em 127.0.0.1:" + PortaPg);
        while (true)
        {
            TcpClient cliente = ouvinte.AcceptTcpClient();
            new Thread(() => new Sessao(cliente).Executar()) { IsBackground = true }.Start();
        }
    }
}
