// The control bytes of the Vidas line (eAstmControlChar's), as byte constants.
using prineTia.Framework;

namespace prineTia.Translator.Vidas30
{
    public static class ASTM
    {
        /// <summary>
        /// Each constant is the byte value of the matching eAstmControlChar member. Being const,
        /// the values are fixed into callers at compile time and can serve as case labels in a
        /// switch over received bytes.
        /// </summary>
        public const byte STX = (byte)eAstmControlChar.STX;
        public const byte ETX = (byte)eAstmControlChar.ETX;
        public const byte EOT = (byte)eAstmControlChar.EOT;
        public const byte ENQ = (byte)eAstmControlChar.ENQ;
        public const byte ACK = (byte)eAstmControlChar.ACK;
        public const byte LF = (byte)eAstmControlChar.LF;
        public const byte CR = (byte)eAstmControlChar.CR;
        public const byte GS = (byte)eAstmControlChar.GS;
        public const byte RS = (byte)eAstmControlChar.RS;
    }
}
