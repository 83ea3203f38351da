using System;
using System.Reflection;
using ALVEDOR.Logging.Contracts;
using Alvedor.bnNETServiceBasics.Wrapper.BaseClasses;

namespace ALVEDOR.Serverdienste.bnNetArchivOcrService.Wrapper.Archiv
{
    /// <summary>
    /// Calls the static ocrExtractDokument method of clsLucene, loaded by reflection from
    /// bnNetArchivSrv.dll in the bin folder under BnwinlocalPath.
    /// </summary>
    class ArchivLuceneAdapterWrapper : BnWinWrapper
    {
        private readonly Type _typeLucene;

        public ArchivLuceneAdapterWrapper(ALVEDOR.Logging.ILogger logger) : base(logger)
        {
            Logger.LogTrace($"{nameof(ArchivLuceneAdapterWrapper)}.Ctor({logger})");

            var typeArchivSrv = Assembly.LoadFrom(BnwinlocalPath + "bin\\bnNetArchivSrv.dll");
            _typeLucene = typeArchivSrv.GetType("ALVEDOR.Archiv.bnNETArchivSrv.clsLucene");
            Logger.LogDebug($"bnNetArchivSrv.dll (ALVEDOR.Archiv.bnNETArchivSrv.clsLucene) geladen und initialisiert.");
        }

        /// <summary>
        /// Returns the extractor's own result. The text and any error message are written back
        /// through the two ref parameters.
        /// </summary>
        public bool GetOcrTextForFile(string filename, string extension, ref string ocrText, ref string exceptionText)
        {
            Logger.LogTrace($"ArchivLuceneAdapterWrapper.GetOcrTextForFile({filename}, {extension}, {ocrText}, {exceptionText})");

            var method = _typeLucene.GetMethod("ocrExtractDokument", new[] { typeof(string), typeof(string), typeof(string).MakeByRefType(), typeof(string).MakeByRefType() });
            var parameters = new object[] { filename, extension, ocrText, exceptionText };
            // A missing method and a null return both end in the exception below.
            var result = method?.Invoke(null, parameters);
            if (result == null)
                throw new Exception("Aufruf der Methode \"ocrExtractDokument\" schlug fehl.");

            // Reflection writes by-ref results back into the parameters array, so they are read
            // from there after the call.
            ocrText = (string)parameters[2];
            exceptionText = (string)parameters[3];
            return (bool)result;
        }

        public override void Dispose()
        {
            Logger.LogTrace($"ArchivLuceneAdapterWrapper.Dispose()");
        }
    }
}
