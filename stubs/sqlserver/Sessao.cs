// Stand-in for the store's SQL Server: one TDS 7.4 client session (PRELOGIN, LOGIN7, SQL batch, RPC
// sp_executesql, transaction manager requests, attention, MARS) over one PostgreSQL session.
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using Npgsql;
using NpgsqlTypes;

namespace ServidorSql;

/// <summary>Error that goes back to the client as a TDS ERROR token.</summary>
class ErroSql(string msg, int numero = 50000, byte classe = 16) : Exception(msg)
{
    public int Numero = numero;
    public byte Classe = classe;
}

/// <summary>A T-SQL variable or parameter: PostgreSQL type for casts, type for binding, value.</summary>
class Variavel
{
    public string Tipo = "text";
    public NpgsqlDbType Db = NpgsqlDbType.Unknown;
    public object Valor;
    public string Tabela;   // table variable: the temporary table standing for it
}

class Sessao
{
    // SQL_Latin1_General_CP1_CI_AS
    static readonly byte[] Colacao = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    readonly TcpClient cliente;
    readonly NetworkStream rede;
    readonly MemoryStream saida = new();
    int tamPacote = 4096;
    long idTransacao;
    internal NpgsqlConnection Pg;
    internal bool EmTransacao, EmRpc;
    internal string Host = "";
    internal readonly HashSet<string> MinhasGlobais = new();

    // MARS: after the login every TDS packet travels in an SMP frame; each SMP session is one more
    // request channel of this same session (same PostgreSQL connection, ## tables, HOST_NAME).
    class Canal { public uint Recebidos, Enviados; }
    bool marsPedido, smp;
    int canal;
    readonly Dictionary<int, Canal> canais = new();

    public Sessao(TcpClient c) { cliente = c; rede = c.GetStream(); }

    public void Executar()
    {
        try
        {
            while (true)
            {
                var (tipo, status, dados) = LerMensagem();
                if (dados == null) break;
                if ((status & 0x18) != 0 && tipo != 0x06) Reiniciar((status & 0x08) != 0);
                switch (tipo)
                {
                    case 0x12: PreLogin(dados); break;
                    case 0x10: if (!Login(dados)) return; smp = marsPedido; break;
                    case 0x01: Pedido(() => new Lote(this).Executar(Ucs2(dados, Cabecalhos(dados), dados.Length), null)); break;
                    case 0x03: Pedido(() => Rpc(dados)); break;
                    case 0x0E: Pedido(() => Transacao(dados)); break;
                    // The attention is only read between requests, so it never cancels a running
                    // statement. It only gets its acknowledging DONE.
                    case 0x06: Fim(0xFD, 0x20, 0, 0); Enviar(); break;
                    default: throw new IOException("pacote TDS desconhecido " + tipo);
                }
            }
        }
        catch (Exception e) when (e is IOException || e is SocketException) { }
        catch (Exception e) { Program.Log("sessão encerrada: " + e); }
        finally { Encerrar(); }
    }

    // ---------- packets ----------

    (byte, byte, byte[]) LerMensagem()
    {
        var corpo = new MemoryStream();
        byte tipo = 0, primeiro = 0;
        bool inicio = true;
        while (true)
        {
            byte[] p = LerPacote();
            if (p == null) return (0, 0, null);
            if (inicio) { tipo = p[0]; primeiro = p[1]; inicio = false; }
            corpo.Write(p, 8, p.Length - 8);
            if ((p[1] & 1) != 0) return (tipo, primeiro, corpo.ToArray());
        }
    }

    /// <summary>One TDS packet (header included); under MARS, from the next SMP DATA frame.</summary>
    byte[] LerPacote()
    {
        var cab = new byte[smp ? 16 : 8];
        while (true)
        {
            if (!Ler(cab)) return null;
            int tam = smp ? BitConverter.ToInt32(cab, 4) : cab[2] << 8 | cab[3];
            var p = new byte[tam - cab.Length];
            if (!Ler(p)) return null;
            if (!smp) return cab.Concat(p).ToArray();
            int sid = cab[2] | cab[3] << 8;
            switch (cab[1])
            {
                case 0x01: canais[sid] = new Canal(); break;   // SYN
                case 0x02: break;                               // ACK: the client's receive window is not enforced
                case 0x04: canais.Remove(sid); break;           // FIN
                case 0x08:                                      // DATA: one TDS packet
                    canal = sid;
                    if (!canais.TryGetValue(sid, out var c)) canais[sid] = c = new Canal();
                    c.Recebidos++;
                    if ((p[1] & 1) == 0) { Smp(0x02); rede.Flush(); }   // ACK: widens the client's window
                    return p;
            }
        }
    }

    /// <summary>SMP frame on the current channel; WNDW lets the client send four packets past those received.</summary>
    void Smp(int flags, byte[] tds = null)
    {
        int n = tds?.Length ?? 0;
        var c = canais[canal];
        var h = new byte[16];
        h[0] = 0x53; h[1] = (byte)flags; h[2] = (byte)canal; h[3] = (byte)(canal >> 8);
        BitConverter.GetBytes(16 + n).CopyTo(h, 4);
        BitConverter.GetBytes(flags == 0x08 ? ++c.Enviados : c.Enviados).CopyTo(h, 8);
        BitConverter.GetBytes(c.Recebidos + 4).CopyTo(h, 12);
        rede.Write(h);
        if (n > 0) rede.Write(tds);
    }

    bool Ler(byte[] b)
    {
        for (int n = 0; n < b.Length;)
        {
            int r = rede.Read(b, n, b.Length - n);
            if (r <= 0) return false;
            n += r;
        }
        return true;
    }

    void Enviar()
    {
        byte[] d = saida.ToArray();
        saida.SetLength(0);
        int max = tamPacote - 8, pos = 0;
        byte id = 1;
        do
        {
            int n = Math.Min(max, d.Length - pos);
            var p = new byte[n + 8];
            new byte[] { 4, (byte)(pos + n >= d.Length ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, id++, 0 }.CopyTo(p, 0);
            Array.Copy(d, pos, p, 8, n);
            if (smp) Smp(0x08, p); else rede.Write(p);
            pos += n;
        } while (pos < d.Length);
        rede.Flush();
    }

    // ---------- writing tokens ----------

    void B(int v) => saida.WriteByte((byte)v);
    void U16(int v) { B(v); B(v >> 8); }
    void U32(long v) { U16((int)(v & 0xFFFF)); U16((int)(v >> 16 & 0xFFFF)); }
    void U64(long v) { U32(v & 0xFFFFFFFF); U32(v >> 32 & 0xFFFFFFFF); }
    void Bytes(byte[] b) => saida.Write(b);
    void Texto(string s) => Bytes(Encoding.Unicode.GetBytes(s));
    void BTexto(string s) { B(s.Length); Texto(s); }

    void EnvChange(int tipo, byte[] novo, byte[] velho)
    {
        B(0xE3); U16(3 + novo.Length + velho.Length); B(tipo);
        B(novo.Length / (tipo <= 4 ? 2 : 1)); Bytes(novo);
        B(velho.Length / (tipo <= 4 ? 2 : 1)); Bytes(velho);
    }

    internal void Fim(int token, int status, int cmd, long linhas) { B(token); U16(status); U16(cmd); U64(linhas); }

    void Erro(ErroSql e)
    {
        string srv = "BLOCOX", msg = e.Message.Length > 4000 ? e.Message.Substring(0, 4000) : e.Message;
        B(0xAA); U16(4 + 1 + 1 + 2 + msg.Length * 2 + 1 + srv.Length * 2 + 1 + 4);
        U32(e.Numero); B(1); B(e.Classe);
        U16(msg.Length); Texto(msg);
        BTexto(srv); B(0); U32(1);
    }

    // ---------- login ----------

    void PreLogin(byte[] d)
    {
        // MARS (option 4) on only for a client that asks for it; it then switches to SMP after the login
        for (int i = 0; d[i] != 0xFF; i += 5)
            if (d[i] == 4) marsPedido = d[(d[i + 1] << 8) | d[i + 2]] == 1;
        // VERSION 15.0.2000, ENCRYPTION NOT_SUP, INSTOPT 0, MARS
        byte[][] opcoes = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, null, new byte[] { (byte)(marsPedido ? 1 : 0) } };
        int pos = 4 * 5 + 1;
        for (int i = 0; i < opcoes.Length; i++)
        {
            if (opcoes[i] == null) continue;
            B(i); B(pos >> 8); B(pos); B(0); B(opcoes[i].Length);
            pos += opcoes[i].Length;
        }
        B(0xFF);
        foreach (var o in opcoes) if (o != null) Bytes(o);
        Enviar();
    }

    bool Login(byte[] d)
    {
        string Campo(int o)
        {
            int ib = d[o] | d[o + 1] << 8, cc = d[o + 2] | d[o + 3] << 8;
            return Encoding.Unicode.GetString(d, ib, cc * 2);
        }
        tamPacote = Math.Clamp(BitConverter.ToInt32(d, 8), 512, 32767);
        if (Program.Rastro) Program.Log("LOGIN7 tds=" + BitConverter.ToUInt32(d, 4).ToString("X8") + " flags=" + d[24].ToString("X2") + d[25].ToString("X2") + d[26].ToString("X2") + d[27].ToString("X2"));
        Host = Campo(36);
        string usuario = Campo(40), banco = Campo(68);
        int ibs = d[44] | d[45] << 8, ccs = d[46] | d[47] << 8;
        var senha = new byte[ccs * 2];
        for (int i = 0; i < senha.Length; i++)
        {
            int b = d[ibs + i] ^ 0xA5;
            senha[i] = (byte)((b << 4 | b >> 4) & 0xFF);
        }
        // SQL Server uses the login's default database when the client names none. Here a fixed
        // database name is taken instead.
        if (banco == "") banco = "ERPLOJA";
        try
        {
            if (usuario == "") throw new ErroSql("Login failed for user ''.", 18456, 14);
            var cs = new NpgsqlConnectionStringBuilder
            {
                Host = "127.0.0.1", Port = Program.PortaPg, Username = usuario, Password = Encoding.Unicode.GetString(senha),
                Database = banco.ToUpperInvariant(), SearchPath = "dbo,public", Pooling = false, Timeout = 15,
            };
            Pg = new NpgsqlConnection(cs.ConnectionString);
            try { Pg.Open(); }
            catch (PostgresException e) when (e.SqlState == "3D000")
            {
                throw new ErroSql("Cannot open database \"" + banco + "\" requested by the login. The login failed.", 4060, 11);
            }
            catch (Exception)
            {
                throw new ErroSql("Login failed for user '" + usuario + "'.", 18456, 14);
            }
        }
        catch (ErroSql e)
        {
            Program.Log("login recusado: " + usuario + "@" + banco + ": " + e.Message);
            Erro(e); Fim(0xFD, 2, 0, 0); Enviar();
            return false;
        }
        EnvChange(1, Encoding.Unicode.GetBytes(banco), Encoding.Unicode.GetBytes("master"));
        EnvChange(7, Colacao, Array.Empty<byte>());
        string prog = "SQL Server";
        B(0xAD); U16(1 + 4 + 1 + prog.Length * 2 + 4);
        B(1); Bytes(new byte[] { 0x74, 0, 0, 4 }); BTexto(prog); Bytes(new byte[] { 15, 0, 0x07, 0xD0 });
        EnvChange(4, Encoding.Unicode.GetBytes(tamPacote.ToString()), Encoding.Unicode.GetBytes("4096"));
        Fim(0xFD, 0, 0, 0);
        Enviar();
        return true;
    }

    // ---------- requests ----------

    static int Cabecalhos(byte[] d) => BitConverter.ToInt32(d, 0);

    static string Ucs2(byte[] d, int ini, int fim) => Encoding.Unicode.GetString(d, ini, fim - ini);

    void Pedido(Action acao)
    {
        EmRpc = false;
        try
        {
            acao();
            // After an RPC the return status is always 0 and no OUTPUT parameter values are sent
            // back. SQL Server sends the procedure's return value and its OUTPUT parameters.
            if (EmRpc) { B(0x79); U32(0); Fim(0xFE, 0, 0xE0, 0); }
            else Fim(0xFD, 0, 0, 0);
        }
        catch (Exception e) when (!(e is IOException || e is SocketException))
        {
            var erro = e as ErroSql ?? new ErroSql(e is PostgresException p ? p.MessageText : e.Message);
            Program.Log("erro: " + (e is ErroSql || e is PostgresException ? erro.Message : e.ToString()));
            Erro(erro);
            Fim(EmRpc ? 0xFE : 0xFD, 2, 0, 0);
        }
        Enviar();
    }

    void Reiniciar(bool transacao)
    {
        // On a reset request SQL Server also resets session state, such as temporary tables and
        // SET options. Here only an open transaction is rolled back, and only when the request
        // does not ask to keep it.
        if (transacao && EmTransacao) { Comando("ROLLBACK"); EmTransacao = false; }
        EnvChange(18, Array.Empty<byte>(), Array.Empty<byte>());
    }

    internal void Comando(string sql)
    {
        using var c = new NpgsqlCommand(sql, Pg);
        c.ExecuteNonQuery();
    }

    void Transacao(byte[] d)
    {
        int p = Cabecalhos(d), tipo = d[p] | d[p + 1] << 8;
        var id = BitConverter.GetBytes(idTransacao);
        switch (tipo)
        {
            case 5:   // TM_BEGIN_XACT
                Comando("BEGIN"); EmTransacao = true;
                id = BitConverter.GetBytes(++idTransacao);
                EnvChange(8, id, Array.Empty<byte>());
                break;
            case 7:   // TM_COMMIT_XACT
            case 8:   // TM_ROLLBACK_XACT
                Comando(tipo == 7 ? "COMMIT" : "ROLLBACK"); EmTransacao = false;
                EnvChange(tipo == 7 ? 9 : 10, Array.Empty<byte>(), id);
                int ql = d[p + 2];
                if (d.Length > p + 3 + ql * 2 && (d[p + 3 + ql * 2] & 1) != 0)
                {
                    Comando("BEGIN"); EmTransacao = true;
                    EnvChange(8, BitConverter.GetBytes(++idTransacao), Array.Empty<byte>());
                }
                break;
            // Only begin, commit and rollback are handled. Other transaction manager requests SQL
            // Server accepts, such as saving a transaction, fail the request here.
            default: throw new NotSupportedException("Pedido de transação não suportado: " + tipo);
        }
    }

    void Rpc(byte[] d)
    {
        EmRpc = true;
        var r = new Leitor(d, Cabecalhos(d));
        int tn = r.U16();
        // Of the procedures sent by id, only sp_executesql is known. The others SQL Server runs,
        // such as sp_prepare or sp_execute, become a call to a procedure named ? here.
        string proc = tn == 0xFFFF ? (r.U16() == 10 ? "sp_executesql" : "?") : r.Texto(tn);
        r.U16();
        var pars = new List<(string, Variavel)>();
        while (r.Pos < d.Length)
        {
            int nl = r.B();
            if (nl == 0x80 || nl == 0xFF) break;
            string nome = r.Texto(nl);
            r.B();
            pars.Add((nome, r.Valor()));
        }
        var vars = new Dictionary<string, Variavel>(StringComparer.OrdinalIgnoreCase);
        if (proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
        {
            // The second sp_executesql parameter, the parameter declarations, is never read. Each
            // parameter takes its type from its own TYPE_INFO instead.
            for (int i = 2; i < pars.Count; i++) vars[pars[i].Item1] = pars[i].Item2;
            new Lote(this).Executar((string)pars[0].Item2.Valor, vars);
        }
        else
        {
            var sql = new StringBuilder("EXEC " + proc + " ");
            for (int i = 0; i < pars.Count; i++)
            {
                string n = pars[i].Item1 == "" ? "@p" + i : pars[i].Item1;
                vars[n] = pars[i].Item2;
                sql.Append(i > 0 ? ", " : "").Append(n);
            }
            new Lote(this).Executar(sql.ToString(), vars);
        }
    }

    // ---------- running one statement ----------

    /// <summary>Inside a transaction a failed statement is undone alone, as SQL Server does, not the whole transaction.</summary>
    T Protegido<T>(string sql, Func<T> acao)
    {
        if (Program.Rastro) Program.Log("pg: " + sql);
        long escrito = saida.Length;
        if (EmTransacao) Comando("SAVEPOINT tds");
        try
        {
            T r = acao();
            if (EmTransacao) Comando("RELEASE SAVEPOINT tds");
            return r;
        }
        catch (Exception)
        {
            saida.SetLength(escrito);
            if (EmTransacao && Pg.FullState == System.Data.ConnectionState.Open) Comando("ROLLBACK TO SAVEPOINT tds");
            throw;
        }
    }

    /// <summary>Runs one PostgreSQL statement and writes its result set or its DONE.</summary>
    internal void Rodar(string sql, List<NpgsqlParameter> pars, string verbo) => Protegido(sql, () =>
    {
        using var c = new NpgsqlCommand(sql, Pg);
        c.Parameters.AddRange(pars.ToArray());
        using var rd = c.ExecuteReader();
        int done = EmRpc ? 0xFF : 0xFD;
        if (rd.FieldCount > 0 && rd.GetDataTypeName(0) != "void")
        {
            long n = Resultado(rd);
            Fim(done, 0x11, 0xC1, n);
            return 0;
        }
        while (rd.Read()) { }
        rd.Close();
        int cmd = verbo switch { "INSERT" => 0xC3, "UPDATE" => 0xC5, "DELETE" => 0xC4, _ => 0 };
        Fim(done, cmd != 0 ? 0x11 : 0x01, cmd, cmd != 0 ? Math.Max(rd.RecordsAffected, 0) : 0);
        return 0;
    });

    /// <summary>Value of the first column of the first row.</summary>
    internal object Escalar(string sql, List<NpgsqlParameter> pars) => Protegido(sql, () =>
    {
        using var c = new NpgsqlCommand(sql, Pg);
        c.Parameters.AddRange(pars.ToArray());
        using var rd = c.ExecuteReader();
        return rd.Read() && !rd.IsDBNull(0) ? rd.GetValue(0) : null;
    });

    // ---------- result sets ----------

    enum Tipo { Int, SmallInt, BigInt, Bit, Dec, Float, Data, DataHora, Texto, TextoMax, Bin, BinMax }

    long Resultado(NpgsqlDataReader rd)
    {
        int nc = rd.FieldCount;
        var linhas = new List<object[]>();
        while (rd.Read())
        {
            var v = new object[nc];
            for (int i = 0; i < nc; i++)
            {
                object o = rd.IsDBNull(i) ? null : rd.GetValue(i);
                if (o is DateTime dt && dt.Kind == DateTimeKind.Utc) o = dt.ToLocalTime();
                else if (o is DateOnly dia) o = dia.ToDateTime(TimeOnly.MinValue);
                else if (o != null && !(o is int || o is short || o is long || o is bool || o is decimal || o is double
                         || o is float || o is DateTime || o is string || o is byte[])) o = o.ToString();
                v[i] = o;
            }
            linhas.Add(v);
        }
        var tipos = new Tipo[nc];
        var escalas = new int[nc];
        B(0x81); U16(nc);
        for (int i = 0; i < nc; i++)
        {
            Type ft = rd.GetFieldType(i);
            var vals = linhas.Select(l => l[i]).Where(o => o != null).ToList();
            // Unlike SQL Server, column metadata comes from the values rather than from declared
            // types. A bigint column whose values all fit in int is sent as int, and text over
            // 4000 characters switches the column to max. Decimals get precision 38 and the
            // largest scale found in the column. The same query can therefore describe its columns
            // differently from one call to the next.
            Tipo t = ft == typeof(int) ? Tipo.Int : ft == typeof(short) ? Tipo.SmallInt : ft == typeof(bool) ? Tipo.Bit
                : ft == typeof(long) ? (vals.All(o => (long)o is >= int.MinValue and <= int.MaxValue) ? Tipo.Int : Tipo.BigInt)
                : ft == typeof(decimal) ? Tipo.Dec : ft == typeof(double) || ft == typeof(float) ? Tipo.Float
                : ft == typeof(DateOnly) ? Tipo.Data : ft == typeof(DateTime) ? (rd.GetDataTypeName(i) == "date" ? Tipo.Data : Tipo.DataHora)
                : ft == typeof(byte[]) ? (vals.Any(o => ((byte[])o).Length > 8000) ? Tipo.BinMax : Tipo.Bin)
                : vals.Any(o => ((string)o).Length > 4000) ? Tipo.TextoMax : Tipo.Texto;
            if (ft == typeof(long) && t == Tipo.Int) for (int k = 0; k < linhas.Count; k++) if (linhas[k][i] != null) linhas[k][i] = (int)(long)linhas[k][i];
            if (ft == typeof(float)) for (int k = 0; k < linhas.Count; k++) if (linhas[k][i] != null) linhas[k][i] = (double)(float)linhas[k][i];
            if (t == Tipo.Dec) escalas[i] = vals.Count == 0 ? 0 : vals.Max(o => (decimal.GetBits((decimal)o)[3] >> 16) & 0xFF);
            tipos[i] = t;
            U32(0); U16(1);
            switch (t)
            {
                case Tipo.Int: B(0x26); B(4); break;
                case Tipo.SmallInt: B(0x26); B(2); break;
                case Tipo.BigInt: B(0x26); B(8); break;
                case Tipo.Bit: B(0x68); B(1); break;
                case Tipo.Dec: B(0x6A); B(17); B(38); B(escalas[i]); break;
                case Tipo.Float: B(0x6D); B(8); break;
                case Tipo.Data: B(0x28); break;
                case Tipo.DataHora: B(0x6F); B(8); break;
                case Tipo.Texto: B(0xE7); U16(8000); Bytes(Colacao); break;
                case Tipo.TextoMax: B(0xE7); U16(0xFFFF); Bytes(Colacao); break;
                case Tipo.Bin: B(0xA5); U16(8000); break;
                case Tipo.BinMax: B(0xA5); U16(0xFFFF); break;
            }
            string nome = rd.GetName(i);
            // Column names are sent in upper case, and unnamed columns get an empty name. SQL
            // Server keeps names as written.
            BTexto(nome == "?column?" ? "" : nome.ToUpperInvariant());
        }
        foreach (var l in linhas)
        {
            B(0xD1);
            for (int i = 0; i < nc; i++) Valor(tipos[i], escalas[i], l[i]);
        }
        return linhas.Count;
    }

    void Valor(Tipo t, int escala, object o)
    {
        bool plp = t == Tipo.TextoMax || t == Tipo.BinMax;
        if (o == null)
        {
            if (plp) U64(-1);
            else if (t == Tipo.Texto || t == Tipo.Bin) U16(0xFFFF);
            else B(0);
            return;
        }
        switch (t)
        {
            case Tipo.Int: B(4); U32((int)o); break;
            case Tipo.SmallInt: B(2); U16((short)o); break;
            case Tipo.BigInt: B(8); U64((long)o); break;
            case Tipo.Bit: B(1); B((bool)o ? 1 : 0); break;
            case Tipo.Float: B(8); Bytes(BitConverter.GetBytes((double)o)); break;
            case Tipo.Data:
                int dias = (((DateTime)o).Date - DateTime.MinValue).Days;
                B(3); B(dias); B(dias >> 8); B(dias >> 16);
                break;
            case Tipo.DataHora:
                var dt = (DateTime)o;
                long tiques = Math.Min((long)Math.Round(dt.TimeOfDay.Ticks / 10000.0 * 0.3), 300L * 86400 - 1);
                B(8); U32((dt.Date - new DateTime(1900, 1, 1)).Days); U32(tiques);
                break;
            case Tipo.Dec:
                var bits = decimal.GetBits((decimal)o);
                var m = new BigInteger((uint)bits[0]) | new BigInteger((uint)bits[1]) << 32 | new BigInteger((uint)bits[2]) << 64;
                m *= BigInteger.Pow(10, escala - ((bits[3] >> 16) & 0xFF));
                var mb = new byte[16];
                m.ToByteArray(true).CopyTo(mb, 0);
                B(17); B(bits[3] < 0 ? 0 : 1); Bytes(mb);
                break;
            default:
                byte[] b = o as byte[] ?? Encoding.Unicode.GetBytes((string)o);
                if (!plp) { U16(b.Length); Bytes(b); break; }
                U64(b.Length);
                if (b.Length > 0) { U32(b.Length); Bytes(b); }
                U32(0);
                break;
        }
    }

    // ---------- ## tables ----------

    internal static string NomeGlobal(string nome) => "public.\"" + nome.ToLowerInvariant() + "\"";

    internal void GlobalCriada(string nome) => MinhasGlobais.Add(nome);

    internal void GlobalApagada(string nome) => MinhasGlobais.Remove(nome);

    void Encerrar()
    {
        try
        {
            if (Pg?.State == System.Data.ConnectionState.Open)
            {
                if (EmTransacao) Comando("ROLLBACK");
                foreach (var g in MinhasGlobais.ToList()) { Comando("DROP TABLE IF EXISTS " + g); GlobalApagada(g); }
            }
        }
        catch (Exception e) { Program.Log("ao encerrar: " + e.Message); }
        Pg?.Dispose();
        cliente.Dispose();
    }
}

/// <summary>Reads RPC parameters (TYPE_INFO and value) as SqlClient writes them.</summary>
class Leitor(byte[] d, int pos)
{
    public int Pos = pos;
    public int B() => d[Pos++];
    public int U16() { int v = d[Pos] | d[Pos + 1] << 8; Pos += 2; return v; }
    public int I32() { int v = BitConverter.ToInt32(d, Pos); Pos += 4; return v; }
    public byte[] Bytes(int n) { var b = d.AsSpan(Pos, n).ToArray(); Pos += n; return b; }
    public string Texto(int chars) => Encoding.Unicode.GetString(Bytes(chars * 2));

    long Int(int n) { long v = 0; for (int i = 0; i < n; i++) v |= (long)d[Pos + i] << (8 * i); Pos += n; return v; }

    byte[] Plp()
    {
        if (BitConverter.ToUInt64(d, Pos) == ulong.MaxValue) { Pos += 8; return null; }
        Pos += 8;
        var m = new MemoryStream();
        for (int n; (n = I32()) != 0;) m.Write(Bytes(n));
        return m.ToArray();
    }

    public Variavel Valor()
    {
        int ty = B();
        Variavel V(string tipo, NpgsqlDbType db, object v) => new() { Tipo = tipo, Db = db, Valor = v };
        switch (ty)
        {
            case 0x26:   // INTN
            {
                B(); int n = B();
                long v = Int(n);
                if (n == 2) v = (short)v; else if (n == 4) v = (int)v;
                return n == 8 ? V("bigint", NpgsqlDbType.Bigint, n == 0 ? null : v)
                    : n == 0 ? V("integer", NpgsqlDbType.Integer, null) : V("integer", NpgsqlDbType.Integer, (int)v);
            }
            case 0x68:   // BITN
                B(); return B() == 0 ? V("integer", NpgsqlDbType.Integer, null) : V("integer", NpgsqlDbType.Integer, B() != 0 ? 1 : 0);
            case 0x6A: case 0x6C:   // DECIMALN / NUMERICN
            {
                B(); B(); int escala = B(), n = B();
                if (n == 0) return V("numeric", NpgsqlDbType.Numeric, null);
                bool pos = B() == 1;
                var m = new BigInteger(Bytes(n - 1), true);
                decimal v = (decimal)m;
                for (int k = 0; k < escala; k++) v /= 10;
                return V("numeric", NpgsqlDbType.Numeric, pos ? v : -v);
            }
            case 0x6D:   // FLTN
            {
                B(); int n = B();
                object v = n == 0 ? null : n == 4 ? (double)BitConverter.ToSingle(Bytes(4)) : BitConverter.ToDouble(Bytes(8));
                return V("double precision", NpgsqlDbType.Double, v);
            }
            case 0x6E:   // MONEYN
            {
                B(); int n = B();
                object v = n == 0 ? null : n == 4 ? I32() / 10000m : ((long)I32() << 32 | (uint)I32()) / 10000m;
                return V("numeric", NpgsqlDbType.Numeric, v);
            }
            case 0x6F:   // DATETIMN
            {
                B(); int n = B();
                object v = null;
                if (n == 8) { int dias = I32(); uint t = (uint)I32(); v = new DateTime(1900, 1, 1).AddDays(dias).AddTicks((long)Math.Round(t * 10000000.0 / 300)); }
                else if (n == 4) { int dias = U16(), min = U16(); v = new DateTime(1900, 1, 1).AddDays(dias).AddMinutes(min); }
                return V("timestamp", NpgsqlDbType.Timestamp, v);
            }
            case 0x28:   // DATEN
                return V("date", NpgsqlDbType.Date, B() == 0 ? null : DateTime.MinValue.AddDays(Int(3)));
            case 0x2A:   // DATETIME2N
            {
                int escala = B(), n = B();
                if (n == 0) return V("timestamp", NpgsqlDbType.Timestamp, null);
                long t = Int(n - 3);
                for (int i = escala; i < 7; i++) t *= 10;
                return V("timestamp", NpgsqlDbType.Timestamp, DateTime.MinValue.AddDays(Int(3)).AddTicks(t));
            }
            case 0x24:   // GUID
            {
                B(); int n = B();
                return V("uuid", NpgsqlDbType.Uuid, n == 0 ? null : new Guid(Bytes(16)));
            }
            case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD:
            {
                int max = U16();
                bool texto = ty != 0xA5 && ty != 0xAD;
                if (texto) Pos += 5;
                byte[] b;
                if (max == 0xFFFF) b = Plp();
                else { int n = U16(); b = n == 0xFFFF ? null : Bytes(n); }
                return Bruto(ty, b);
            }
            case 0x63: case 0x23: case 0x22:   // NTEXT / TEXT / IMAGE
            {
                I32();
                if (ty != 0x22) Pos += 5;
                int n = I32();
                return Bruto(ty, n == -1 ? null : Bytes(n));
            }
            default: throw new NotSupportedException("Tipo de parâmetro TDS não suportado: 0x" + ty.ToString("X2"));
        }
    }

    static Variavel Bruto(int ty, byte[] b)
    {
        if (ty == 0xA5 || ty == 0xAD || ty == 0x22) return new Variavel { Tipo = "bytea", Db = NpgsqlDbType.Bytea, Valor = b };
        bool uni = ty == 0xE7 || ty == 0xEF || ty == 0x63;
        return new Variavel { Valor = b == null ? null : uni ? Encoding.Unicode.GetString(b) : Encoding.Latin1.GetString(b) };
    }
}
