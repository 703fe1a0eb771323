namespace Beltaro.BlocoX.Transmissao
{
    /// <summary>
    /// Valores aceitos por Main.ETipo.
    /// </summary>
    public static class TipoAmbiente
    {
        public const int eTAProducao = 0;
        public const int eTAHomologacao = 3;
    }
}
