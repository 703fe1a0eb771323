/*
 * Runs each SQL script embedded in the assembly against a caller-supplied connection, one resource
 * at a time, in the order GetManifestResourceNames returns them.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using Beltaro.BlocoX.Properties;
using Beltaro.BlocoX.Util;

namespace Beltaro.BlocoX.Repositorio
{
    public class ScriptsSQL
    {
        public void ExecutarScripts(SqlConnection sqlCon)
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();

            foreach (var res in assembly.GetManifestResourceNames())
            {
                // Uses Contains rather than EndsWith, so a resource with ".sql" anywhere in its
                // name, such as "a.sql.txt", is also run.
                if (res.Contains(".sql") == true)
                {
                    //==================================================================
                    // Carregamento do arquivo sql especificado
                    //==================================================================
                    using (var stream = assembly.GetManifestResourceStream(res))
                    {
                        // The whole file goes to SqlUtil.ExecuteScripts as one string, and that
                        // helper decides how it is split into batches.
                        string script = new StreamReader(stream).ReadToEnd();

                        SqlUtil.ExecuteScripts(sqlCon, script);
                    }
                }
            }
        }
    }
}
