namespace ALVEDOR.Serverdienste.bnNetArchivOcrService
{
    static class TextKonstanten
    {
        /// <summary>
        /// Matches the job group literal used in OcrServiceControl.
        /// </summary>
        public const string ProgramName = "AlvedorOcrErkennung";
    }
}
