/*
 * Loads bnNetArchivSrv.dll from the BnWin bin folder, finds its clsLucene type by name, and calls
 * the static ocrExtractDokument method through reflection to get OCR text for a file. The text and
 * any error message come back through ref parameters.
 */
using System;
using System.Reflection;
using Alvedor.bnNETServiceBasics.Logging.Contracts;
using Alvedor.bnNETServiceBasics.Wrapper.BaseClasses;
using ALVEDOR.Logging;

namespace ALVEDOR.Serverdienste.bnNetArchivOcrService.Wrapper.Archiv
{
   internal class ArchivLuceneAdapterWrapper : BnWinWrapper
   {
      private readonly ILogger _logger;
      private readonly System.Type _typeLucene;

      public ArchivLuceneAdapterWrapper(ILogger logger, IServiceBasicsLogger serviceBasicsLogger)
       : base(serviceBasicsLogger)
      {
         _logger = logger;
         _logger.LogTrace($"{nameof(ArchivLuceneAdapterWrapper)}.Ctor({logger}, {serviceBasicsLogger})");

         // The relative path is appended directly, so BnwinlocalPath has to end with a separator.
         Assembly archivSrvAssembly = Assembly.LoadFrom(this.BnwinlocalPath + @"bin\bnNetArchivSrv.dll");
         _typeLucene = archivSrvAssembly.GetType("ALVEDOR.Archiv.bnNETArchivSrv.clsLucene");
         _logger.LogDebug("bnNetArchivSrv.dll (ALVEDOR.Archiv.bnNETArchivSrv.clsLucene) geladen und initialisiert.");
      }

      public bool GetOcrTextForFile(string filename, string extension, ref string ocrText, ref string exceptionText)
      {
         _logger.LogTrace("ArchivLuceneAdapterWrapper.GetOcrTextForFile(" + filename + ", " + extension + ", " + ocrText + ", " + exceptionText + ")");
         // The signature has to match exactly: (string, string, ref string, ref string). If no
         // such method exists, GetMethod returns null, Invoke is skipped, and the null result
         // leads to the exception below.
         var parameterTypes = new[] { typeof(string), typeof(string), typeof(string).MakeByRefType(), typeof(string).MakeByRefType() };
         MethodInfo ocrExtractDokument = _typeLucene.GetMethod("ocrExtractDokument", parameterTypes);
         var parameters = new object[] { filename, extension, ocrText, exceptionText };
         // The null target means a static method is invoked.
         object result = ocrExtractDokument?.Invoke(null, parameters);
         if (result == null)
            throw new Exception("Aufruf der Methode \"ocrExtractDokument\" schlug fehl.");
         // Reflection writes ref arguments back into the parameters array, so the updated values
         // are read from indexes 2 and 3.
         ocrText = (string)parameters[2];
         exceptionText = (string)parameters[3];
         return (bool)result;
      }

      public override void Dispose()
      {
         _logger.LogTrace("ArchivLuceneAdapterWrapper.Dispose()");
      }
   }
}
