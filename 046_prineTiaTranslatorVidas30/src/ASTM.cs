// The control bytes of the Vidas line (the ASCII values of eAstmControlChar), as byte constants.
namespace prineTia.Translator.Vidas30
{
    public static class ASTM
    {
        public const byte STX = 0x02;
        public const byte ETX = 0x03;
        public const byte EOT = 0x04;
        public const byte ENQ = 0x05;
        public const byte ACK = 0x06;
        public const byte LF = 0x0A;
        public const byte CR = 0x0D;
        public const byte GS = 0x1D;
        public const byte RS = 0x1E;
    }
}
