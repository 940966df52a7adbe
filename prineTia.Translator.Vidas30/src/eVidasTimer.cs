namespace prineTia.Translator.Vidas30
{
    /// <summary>
    /// Available Timer enum for Vidas30
    /// </summary>
    public enum eVidasTimer { Wait4Ack, WatchDog }
}
