/*
 * Holds a branch code's certificate text, validity start and end, and inactive flag, which the
 * repository writes to the database.
 */
using System;

namespace Beltaro.BlocoX.Models
{
    public class CertificadoDigitalModel
    {
        public string Codigo_filial { get; set; }

        public string CertificadoCripto { get; set; }

        public DateTime Data_ini_validade { get; set; }

        public DateTime Data_fim_validade { get; set; }

        public bool Inativo { get; set; }

    }
}
