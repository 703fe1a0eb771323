namespace Beltaro.BlocoX.Transmissao.PriviNia
{
    using Interfaces;

    /// <summary>
    /// O arquivo a transmitir ou consultar e a filial que o envia.
    /// </summary>
    public class ParametrosConfigBlocoX
    {
        public IBlocoX BlocoX { get; set; }
        public string CodigoFilial { get; set; }
        public string CertSubject { get; set; }
    }
}
