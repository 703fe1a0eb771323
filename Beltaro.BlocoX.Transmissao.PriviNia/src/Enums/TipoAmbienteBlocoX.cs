namespace Beltaro.BlocoX.Transmissao.PriviNia.Enums
{
    public enum TipoAmbienteBlocoX
    {
        /// <summary>Ambiente restrito: as respostas da SEFAZ são emuladas a partir dos códigos configurados.</summary>
        Contingencia = 0,
        Producao = 1
    }
}
