// Stand-in for the store's SQL Server: runs one T-SQL batch. Control flow (DECLARE, SET, IF, WHILE,
// BEGIN/END, table variables) is run here; every other statement is rewritten for PostgreSQL, only in the
// forms the program sends, and handed to it with the variables' values bound as parameters.
using System.Text;
using Npgsql;
using NpgsqlTypes;

namespace ServidorSql;

record struct Tk(char K, string T)   // K: w word, v @variable, s string, n number, p symbol, t #temp, q [quoted], x ready
{
    public string U => K == 'w' ? T.ToUpperInvariant() : "\u0001" + T;   // keywords are words only
}

abstract class No { }
class Bloco : No { public List<No> L = new(); }
class Decl : No { public string Nome; public List<Tk> Tipo; public bool Tabela; }
class Atrib : No { public string Nome; public List<Tk> Expr; }
class Se : No { public List<Tk> Cond; public No Entao, Senao; public bool Enquanto; }
class Cmd : No { public List<Tk> T; public bool Proc; }

class Lote(Sessao s)
{
    static readonly HashSet<string> Inicios = new()
    {
        "SELECT", "INSERT", "UPDATE", "DELETE", "DECLARE", "SET", "IF", "WHILE", "BEGIN", "END", "ELSE",
        "EXEC", "EXECUTE", "CREATE", "DROP", "TRUNCATE", "ALTER", "RETURN", "PRINT",
    };
    static readonly HashSet<string> Dml = new() { "SELECT", "INSERT", "UPDATE", "DELETE", "CREATE", "DROP", "TRUNCATE", "ALTER", "WITH" };

    Dictionary<string, Variavel> vars;
    readonly List<string> temporarias = new();
    List<Tk> t;
    int i;

    public void Executar(string sql, Dictionary<string, Variavel> parametros)
    {
        vars = parametros ?? new Dictionary<string, Variavel>(StringComparer.OrdinalIgnoreCase);
        t = Tokens(sql);
        i = 0;
        var raiz = new Bloco();
        while (i < t.Count) { var n = Comando(); if (n != null) raiz.L.Add(n); }
        try { Rodar(raiz); }
        finally
        {
            foreach (var tab in temporarias)
                try { s.Comando("DROP TABLE IF EXISTS " + tab); } catch (PostgresException) { }
        }
    }

    // ---------- tokens ----------

    static List<Tk> Tokens(string s)
    {
        var l = new List<Tk>();
        int i = 0, n = s.Length;
        char At(int k) => k < n ? s[k] : '\0';
        bool Palavra(char c) => char.IsLetterOrDigit(c) || c == '_' || c == '$' || c == '#' || c == '@';
        while (i < n)
        {
            char c = s[i];
            int ini = i;
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '-' && At(i + 1) == '-') { while (i < n && s[i] != '\n') i++; continue; }
            if (c == '/' && At(i + 1) == '*') { int f = s.IndexOf("*/", i + 2); i = f < 0 ? n : f + 2; continue; }
            if ((c == 'N' || c == 'n') && At(i + 1) == '\'') { i++; c = '\''; }
            if (c == '\'')
            {
                var sb = new StringBuilder();
                for (i++; i < n; i++)
                {
                    if (s[i] == '\'') { if (At(i + 1) == '\'') { sb.Append('\''); i++; } else break; }
                    else sb.Append(s[i]);
                }
                i++;
                l.Add(new Tk('s', sb.ToString()));
            }
            else if (c == '[' || c == '"')
            {
                int f = s.IndexOf(c == '[' ? ']' : '"', i + 1);
                if (f < 0) f = n;
                l.Add(new Tk('q', s.Substring(i + 1, f - i - 1)));
                i = f + 1;
            }
            else if (c == '@' || c == '#' || char.IsLetter(c) || c == '_')
            {
                i++;
                while (i < n && Palavra(s[i])) i++;
                l.Add(new Tk(c == '@' ? 'v' : c == '#' ? 't' : 'w', s.Substring(ini, i - ini)));
            }
            else if (char.IsDigit(c))
            {
                while (i < n && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                l.Add(new Tk('n', s.Substring(ini, i - ini)));
            }
            else
            {
                string d = s.Substring(i, Math.Min(2, n - i));
                i += d is "<>" or "<=" or ">=" or "!=" or "||" or "::" ? 2 : 1;
                l.Add(new Tk('p', s.Substring(ini, i - ini)));
            }
        }
        return l;
    }

    static string Texto(Tk k) => k.K switch
    {
        's' => "'" + k.T.Replace("'", "''") + "'",
        'q' => "\"" + k.T.ToLowerInvariant() + "\"",
        _ => k.T,
    };

    string Up(int k) => k < t.Count ? t[k].U : "";
    bool Sim(int k, string p) => k < t.Count && t[k].K == 'p' && t[k].T == p;

    // ---------- statements ----------

    No Comando()
    {
        while (Sim(i, ";")) i++;
        if (i >= t.Count) return null;
        string k = Up(i);
        switch (k)
        {
            case "BEGIN":
            {
                i++;
                // SQL Server accepts BEGIN TRANSACTION inside a batch. Here it raises an error
                // while the batch is still being parsed, so none of the batch runs.
                if (Up(i) is "TRAN" or "TRANSACTION") throw new ErroSql("BEGIN TRANSACTION dentro do lote não é suportado.");
                var b = new Bloco();
                while (i < t.Count && Up(i) != "END") { var n = Comando(); if (n != null) b.L.Add(n); while (Sim(i, ";")) i++; }
                if (i >= t.Count) throw new ErroSql("Incorrect syntax near 'BEGIN'.", 102);
                i++;
                return b;
            }
            case "DECLARE":
            {
                i++;
                var b = new Bloco();
                do
                {
                    var d = new Decl { Nome = t[i++].T, Tipo = new List<Tk>() };
                    if (Up(i) == "AS") i++;
                    if (Up(i) == "TABLE") { d.Tabela = true; i++; }
                    for (int prof = 0; i < t.Count; i++)
                    {
                        if (Sim(i, "(")) prof++;
                        else if (Sim(i, ")")) prof--;
                        else if (prof == 0 && (Sim(i, ",") || Sim(i, ";") || Inicios.Contains(Up(i)))) break;
                        d.Tipo.Add(t[i]);
                        if (d.Tabela && prof == 0) { i++; break; }
                    }
                    b.L.Add(d);
                } while (Sim(i, ",") && ++i > 0);
                return b;
            }
            case "SET":
                if (i + 2 < t.Count && t[i + 1].K == 'v' && Sim(i + 2, "="))
                {
                    string nome = t[i + 1].T;
                    i += 3;
                    return new Atrib { Nome = nome, Expr = Simples(true) };
                }
                // SET options such as NOCOUNT are read and then dropped. Unlike SQL Server, they
                // change nothing here, so row counts are still sent.
                Simples(false);   // SET NOCOUNT ON and the like
                return null;
            case "IF":
            case "WHILE":
            {
                i++;
                var se = new Se { Enquanto = k == "WHILE", Cond = Simples(true) };
                se.Entao = Comando();
                int j = i;
                while (Sim(j, ";")) j++;
                if (!se.Enquanto && Up(j) == "ELSE") { i = j + 1; se.Senao = Comando(); }
                return se;
            }
            case "EXEC":
            case "EXECUTE":
                i++;
                return new Cmd { T = Simples(false), Proc = true };
            case "END":
            case "ELSE":
                throw new ErroSql("Incorrect syntax near '" + t[i].T + "'.", 102);
            case "RETURN":
            case "PRINT":
                // Unlike SQL Server, RETURN does not end the batch here: the statements after it
                // still run. PRINT sends no message to the client.
                Simples(false);
                return null;
            default:
                bool proc = t[i].K == 'w' && !Dml.Contains(k);
                return new Cmd { T = Simples(false), Proc = proc };
        }
    }

    /// <summary>Tokens of one plain statement (or condition/expression), up to where the next one starts.</summary>
    List<Tk> Simples(bool expressao)
    {
        var r = new List<Tk>();
        string primeiro = expressao ? "" : Up(i);
        bool temSet = false, temCorpo = false, inicio = !expressao;
        for (int prof = 0, casos = 0; i < t.Count; i++, inicio = false)
        {
            var k = t[i];
            string u = k.U;
            if (Sim(i, "(")) prof++;
            else if (Sim(i, ")")) prof--;
            else if (prof == 0 && !inicio)
            {
                if (Sim(i, ";")) break;
                if (u == "CASE" && k.K == 'w') casos++;
                else if (u == "END" && casos > 0) casos--;
                else if (k.K == 'w' && casos == 0 && Inicios.Contains(u))
                {
                    bool continua = false;
                    if (u == "SELECT")
                    {
                        continua = r.Count > 0 && r[^1].U is "UNION" or "ALL" or "EXCEPT" or "INTERSECT"
                            || primeiro == "INSERT" && !temCorpo;
                        temCorpo = true;
                    }
                    else if (u == "SET" && primeiro == "UPDATE" && !temSet) continua = temSet = true;
                    if (!continua) break;
                }
                if (u == "VALUES") temCorpo = true;
            }
            r.Add(k);
        }
        return r;
    }

    // ---------- running ----------

    void Rodar(No n)
    {
        switch (n)
        {
            case Bloco b:
                foreach (var x in b.L) Rodar(x);
                break;
            case Decl d when d.Tabela:
            {
                string tab = "pg_temp.tv_" + d.Nome.TrimStart('@').ToLowerInvariant();
                s.Comando("DROP TABLE IF EXISTS " + tab);
                temporarias.Add(tab);
                var c = new List<NpgsqlParameter>();
                s.Comando("CREATE TEMP TABLE " + tab.Substring(8) + " " + Traduzir(d.Tipo, 0, d.Tipo.Count, c));
                vars[d.Nome] = new Variavel { Tabela = tab };
                break;
            }
            case Decl d:
            {
                var (tipo, db) = TipoPg(d.Tipo);
                vars[d.Nome] = new Variavel { Tipo = tipo, Db = db };
                break;
            }
            case Atrib a:
            {
                if (!vars.TryGetValue(a.Nome, out var v) || v.Tabela != null) throw SemVariavel(a.Nome);
                var c = new List<NpgsqlParameter>();
                object r = s.Escalar("SELECT CAST((" + Traduzir(a.Expr, 0, a.Expr.Count, c) + ") AS " + v.Tipo + ")", c);
                v.Valor = r;
                break;
            }
            case Se se:
                for (int voltas = 0; Condicao(se.Cond); voltas++)
                {
                    // SQL Server sets no limit on WHILE. Here a loop that goes past 100000 rounds
                    // stops the batch with an error.
                    if (voltas > 100000) throw new ErroSql("WHILE sem fim.");
                    Rodar(se.Entao);
                    if (!se.Enquanto) return;
                }
                if (!se.Enquanto && se.Senao != null) Rodar(se.Senao);
                break;
            case Cmd c:
                Instrucao(c);
                break;
        }
    }

    bool Condicao(List<Tk> cond)
    {
        var c = new List<NpgsqlParameter>();
        return Equals(s.Escalar("SELECT CASE WHEN (" + Traduzir(cond, 0, cond.Count, c) + ") THEN 1 ELSE 0 END", c), 1);
    }

    void Instrucao(Cmd cmd)
    {
        var tk = cmd.T;
        var c = new List<NpgsqlParameter>();
        string verbo = tk.Count > 0 ? tk[0].U : "";
        string sql;
        if (cmd.Proc)
        {
            // name [args] -> SELECT * FROM name(args); "@p = v" -> "p => v"
            int f = 1;
            while (f + 1 < tk.Count && tk[f].T == ".") f += 2;
            var args = new StringBuilder();
            int prof = 0, ini = f;
            for (int k = f; k <= tk.Count; k++)
            {
                if (k < tk.Count && tk[k].T == "(" && tk[k].K == 'p') prof++;
                if (k < tk.Count && tk[k].T == ")" && tk[k].K == 'p') prof--;
                if (k == tk.Count || prof == 0 && tk[k].K == 'p' && tk[k].T == ",")
                {
                    int a = ini, b = k;
                    if (b > a && tk[b - 1].U is "OUTPUT" or "OUT") b--;
                    if (b - a > 2 && tk[a].K == 'v' && tk[a + 1].T == "=") { args.Append(tk[a].T.TrimStart('@') + " => "); a += 2; }
                    if (b > a) args.Append(Traduzir(tk, a, b, c)).Append(k < tk.Count ? ", " : "");
                    ini = k + 1;
                }
            }
            sql = "SELECT * FROM " + Traduzir(tk, 0, f, c) + "(" + args.ToString().TrimEnd(',', ' ') + ")";
        }
        else sql = Traduzir(tk, 0, tk.Count, c);

        // ## tables: CREATE of an existing one fails (it is a real table); the session that made it drops it on close
        string global = null;
        if (verbo is "CREATE" or "DROP" && tk.Count > 2 && tk[1].U == "TABLE" && tk[2].K == 't' && tk[2].T.StartsWith("##"))
            global = Sessao.NomeGlobal(tk[2].T);
        s.Rodar(sql, c, verbo);
        if (global != null && verbo == "CREATE") s.GlobalCriada(global);
        else if (global != null) s.GlobalApagada(global);
    }

    static ErroSql SemVariavel(string nome) => new("Must declare the scalar variable \"" + nome + "\".", 137, 15);

    static (string, NpgsqlDbType) TipoPg(List<Tk> tipo)
    {
        string u = tipo.Count > 0 ? tipo[0].U : "";
        string args = string.Concat(tipo.Skip(1).Select(Texto));
        bool max = args.ToUpperInvariant().Contains("MAX");
        return u switch
        {
            "INT" or "INTEGER" => ("integer", NpgsqlDbType.Integer),
            "SMALLINT" or "TINYINT" or "BIT" => ("smallint", NpgsqlDbType.Smallint),
            "BIGINT" => ("bigint", NpgsqlDbType.Bigint),
            "DECIMAL" or "NUMERIC" => ("numeric" + args, NpgsqlDbType.Numeric),
            "MONEY" or "SMALLMONEY" => ("numeric(19,4)", NpgsqlDbType.Numeric),
            "FLOAT" or "REAL" => ("double precision", NpgsqlDbType.Double),
            "DATETIME" or "SMALLDATETIME" or "DATETIME2" => ("timestamp", NpgsqlDbType.Timestamp),
            "DATE" => ("date", NpgsqlDbType.Date),
            "CHAR" or "NCHAR" => ("char" + (args == "" ? "(1)" : args), NpgsqlDbType.Unknown),
            "VARCHAR" or "NVARCHAR" => (max ? "text" : "varchar" + (args == "" ? "(1)" : args), NpgsqlDbType.Unknown),
            "TEXT" or "NTEXT" or "SYSNAME" => ("text", NpgsqlDbType.Unknown),
            "UNIQUEIDENTIFIER" => ("uuid", NpgsqlDbType.Uuid),
            "VARBINARY" or "BINARY" or "IMAGE" => ("bytea", NpgsqlDbType.Bytea),
            _ => throw new ErroSql("Column, parameter, or variable: cannot find data type " + u + ".", 2715),
        };
    }

    // ---------- rewriting one statement ----------

    static readonly Dictionary<string, string> Tipos = new()
    {
        ["DATETIME"] = "timestamp", ["SMALLDATETIME"] = "timestamp", ["DATETIME2"] = "timestamp", ["NVARCHAR"] = "varchar",
        ["NCHAR"] = "char", ["NTEXT"] = "text", ["TINYINT"] = "smallint", ["MONEY"] = "numeric(19,4)",
        ["UNIQUEIDENTIFIER"] = "uuid", ["IMAGE"] = "bytea", ["VARBINARY"] = "bytea",
    };

    static int Fecha(List<Tk> t, int abre)
    {
        for (int k = abre, prof = 0; k < t.Count; k++)
        {
            if (t[k].K != 'p') continue;
            if (t[k].T == "(") prof++;
            else if (t[k].T == ")" && --prof == 0) return k;
        }
        throw new ErroSql("Incorrect syntax near '('.", 102);
    }

    static List<(int, int)> Argumentos(List<Tk> t, int a, int b)
    {
        var r = new List<(int, int)>();
        int ini = a;
        for (int k = a, prof = 0; k <= b; k++)
        {
            if (k < b && t[k].K == 'p' && t[k].T == "(") prof++;
            else if (k < b && t[k].K == 'p' && t[k].T == ")") prof--;
            else if (k == b || prof == 0 && t[k].K == 'p' && t[k].T == ",") { if (k > ini) r.Add((ini, k)); ini = k + 1; }
        }
        return r;
    }

    string Param(List<NpgsqlParameter> c, object valor, NpgsqlDbType db)
    {
        c.Add(new NpgsqlParameter { Value = valor ?? DBNull.Value, NpgsqlDbType = db });
        return "$" + c.Count;
    }

    /// <summary>T-SQL tokens t[a..b) as PostgreSQL text; variables become $n parameters added to c.</summary>
    string Traduzir(List<Tk> t, int a, int b, List<NpgsqlParameter> c)
    {
        var o = new List<string>();
        var tops = new Stack<(int prof, string n)>();
        int prof = 0;
        string Sub((int, int) r) => Traduzir(t, r.Item1, r.Item2, c);
        for (int k = a; k < b; k++)
        {
            var tk = t[k];
            string u = tk.U;
            bool ponto = k > a && t[k - 1].T == "." || k + 1 < b && t[k + 1].T == ".";
            if (tk.K == 'p' && tk.T == "(")
            {
                // Only the exact hint WITH (NOLOCK) is removed. Any other table hint is passed on
                // as written.
                if (k + 2 < b && t[k + 1].U == "NOLOCK" && t[k + 2].T == ")")
                {
                    if (o.Count > 0 && o[^1].ToUpperInvariant() == "WITH") o.RemoveAt(o.Count - 1);
                    k += 2;
                    continue;
                }
                prof++;
            }
            else if (tk.K == 'p' && tk.T == ")")
            {
                while (tops.Count > 0 && tops.Peek().prof == prof) o.Add("LIMIT " + tops.Pop().n);
                prof--;
            }
            else if (tk.K == 'w' && u == "SELECT")
            {
                o.Add("SELECT");
                if (k + 1 < b && t[k + 1].U == "DISTINCT") { o.Add("DISTINCT"); k++; }
                if (k + 2 < b && t[k + 1].U == "TOP")
                {
                    bool par = t[k + 2].T == "(";
                    tops.Push((prof, par ? Traduzir(t, k + 3, Fecha(t, k + 2), c) : Traduzir(t, k + 2, k + 3, c)));
                    k = par ? Fecha(t, k + 2) : k + 2;
                }
                continue;
            }
            else if (tk.K == 'w' && !ponto && k + 1 < b && t[k + 1].T == "(" && u is "DATEADD" or "CONVERT" or "HOST_NAME" or "OBJECT_ID")
            {
                int f = Fecha(t, k + 1);
                var args = Argumentos(t, k + 2, f);
                switch (u)
                {
                    case "DATEADD":
                        if (args.Count != 3) throw new ErroSql("The dateadd function requires 3 argument(s).", 174);
                        // Only these units are known. Other units SQL Server takes, such as week,
                        // quarter or millisecond, fail here with error 155.
                        string unidade = t[args[0].Item1].U switch
                        {
                            "DAY" or "DD" or "D" => "day", "MONTH" or "MM" or "M" => "month", "YEAR" or "YY" or "YYYY" => "year",
                            "HOUR" or "HH" => "hour", "MINUTE" or "MI" or "N" => "minute", "SECOND" or "SS" or "S" => "second",
                            var x => throw new ErroSql("'" + x + "' is not a recognized dateadd option.", 155),
                        };
                        o.Add("(CAST((" + Sub(args[2]) + ") AS timestamp) + (" + Sub(args[1]) + ") * interval '1 " + unidade + "')");
                        break;
                    case "CONVERT":
                        string tipo = Sub(args[0]);
                        string estilo = args.Count > 2 ? Sub(args[2]).Trim() : null;
                        // Only styles 112, 103, 23 and 120 are honoured, and they always give text
                        // whatever the target type. With any other style, SQL Server formats by
                        // that style, while here the style is ignored and a plain cast is made.
                        string fmt = estilo switch { "112" => "YYYYMMDD", "103" => "DD/MM/YYYY", "23" => "YYYY-MM-DD", "120" => "YYYY-MM-DD HH24:MI:SS", _ => null };
                        o.Add(fmt != null ? "to_char(CAST((" + Sub(args[1]) + ") AS timestamp), '" + fmt + "')"
                                          : "CAST((" + Sub(args[1]) + ") AS " + tipo + ")");
                        break;
                    case "HOST_NAME":
                        o.Add(Param(c, s.Host, NpgsqlDbType.Unknown));
                        break;
                    case "OBJECT_ID":
                        // SQL Server takes any expression and an optional object type here. This
                        // stub needs a string literal as the first argument and ignores any second
                        // one.
                        if (args.Count < 1 || t[args[0].Item1].K != 's') throw new ErroSql("OBJECT_ID só com nome literal.");
                        string nome = t[args[0].Item1].T;
                        int g = nome.IndexOf('#');
                        nome = g >= 0 ? Sessao.NomeGlobal(nome.Substring(g)) : nome.ToLowerInvariant();
                        o.Add("(to_regclass('" + nome.Replace("'", "''") + "')::oid::int)");
                        break;
                }
                k = f;
                continue;
            }
            else if (tk.K == 'w' && !ponto && u == "IDENTITY")
            {
                // The seed and increment in IDENTITY(seed, increment) are skipped. Every identity
                // column therefore starts at 1 and steps by 1, whatever values SQL Server would
                // have used.
                o.Add("GENERATED BY DEFAULT AS IDENTITY");
                if (k + 1 < b && t[k + 1].T == "(") k = Fecha(t, k + 1);
                continue;
            }
            else if (tk.K == 'w' && !ponto && (Tipos.ContainsKey(u) || u == "VARCHAR"))
            {
                bool parens = k + 1 < b && t[k + 1].T == "(";
                bool max = parens && k + 2 < b && t[k + 2].U == "MAX";
                o.Add(max && u is "VARCHAR" or "NVARCHAR" ? "text" : Tipos.GetValueOrDefault(u, "varchar"));
                if (parens && (max || Tipos.GetValueOrDefault(u) is "bytea" or "uuid" or "timestamp")) k = Fecha(t, k + 1);
                continue;
            }
            else if (tk.K == 'v')
            {
                if (!vars.TryGetValue(tk.T, out var v)) throw SemVariavel(tk.T);
                o.Add(v.Tabela ?? Param(c, v.Valor, v.Db));
                continue;
            }
            else if (tk.K == 't')
            {
                o.Add(tk.T.StartsWith("##") ? Sessao.NomeGlobal(tk.T) : "pg_temp.\"" + tk.T.ToLowerInvariant() + "\"");
                continue;
            }
            o.Add(Texto(tk));
        }
        while (tops.Count > 0) o.Add("LIMIT " + tops.Pop().n);
        return string.Join(" ", o);
    }
}
