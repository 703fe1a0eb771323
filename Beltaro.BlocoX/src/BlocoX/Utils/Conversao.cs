using System;
using System.Text;

namespace BlocoX.Utils
{
    public static class Conversao
    {
        public static string IntToHexaDecimal(this int numero)
        {
            // X2 gives at least two uppercase hex digits, so 10 becomes "0A" and 255 becomes "FF";
            // a negative int comes out as eight digits, for example -1 becomes "FFFFFFFF".
            return numero.ToString("X2");
        }

        //seta o valor de i e r em formato de byte
        public static byte[] ConvertIntToByteArray(Int16 d)
        {
            // Byte order follows the machine, which is little-endian on x86, so 0x1234 gives {
            // 0x34, 0x12 }.
            return BitConverter.GetBytes(d);
        }

        //converte o array de byte q contem o numero inteiro para inteiro novamente
        public static double ConvertByteArrayToInt(byte[] b)
        {
            return BitConverter.ToInt16(b, 0);
        }

        //converte o array de byte q contem o numero inteiro para o byte equivalente
        public static string ConvertByteArrayToString(byte[] b)
        {
            StringBuilder SB = new StringBuilder();
            // Each byte widens to a non-negative int, so every byte adds exactly two hex digits
            // and the result is twice the array length.
            foreach (Int32 w in b)
            {
                string t = w.IntToHexaDecimal();
                SB.Append(t);
            }
            return SB.ToString();
        }
    }
}
