namespace ALVEDOR.Serverdienste.bnNetArchivOcrService
{
    static class TextKonstanten
    {
        /// <summary>
        /// The job group in OcrServiceControl, the name of the basic service internals and the
        /// base-data field of the heartbeat.
        /// </summary>
        public const string ProgramName = "AlvedorOcrErkennung";
    }
}
