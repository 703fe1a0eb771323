namespace Beltaro.BlocoX.Transmissao.PriviNia
{
    /// <summary>
    /// Situação de um arquivo na SEFAZ, nos números que Main grava em COD_RET_SEFAZ.
    /// </summary>
    public enum StatusRetornoBlocoX
    {
        Desconhecido = -1,
        /// <summary>Recebido, aguardando processamento.</summary>
        AUT = 0,
        /// <summary>Processado e aceito.</summary>
        OK = 1,
        Rejeitado = 2,
        ERR = 99
    }
}
