/*
 * Writes a liveness entry through clsBnNetGrdSrv and disposes that injected instance when the
 * adapter itself is disposed.
 */
using System;
using System.Globalization;
using Alvedor.bnNETServiceBasics.Wrapper.Basics;
using Alvedor.bnNETServiceBasics.Wrapper.Basics.Enums;
using ALVEDOR.Logging;

namespace ALVEDOR.Serverdienste.bnNetArchivOcrService.Services
{
    internal class GrunddatAdapter : IDisposable
    {
        private readonly ILogger _logger;
        private readonly clsBnNetGrdSrv _clsBnNetGrdSrv;

        public GrunddatAdapter(ILogger logger, clsBnNetGrdSrv clsBnNetGrdSrv)
        {
            _logger = logger;
            _clsBnNetGrdSrv = clsBnNetGrdSrv;
        }

        public void LogIsAlive()
        {
            _logger.LogTrace("GrunddatAdapter.LogIsAlive()");
            // The value has the form "<current date and time in the current culture>@<machine
            // name>" and is written as a string field under TextKonstanten.ProgramName.
            var info = DateTime.Now.ToString(CultureInfo.CurrentCulture) + "@" + Environment.MachineName;
            _clsBnNetGrdSrv.SchreibenDirekt(TextKonstanten.ProgramName, info, FeldType.Zeichenkette);
        }

        public void Dispose()
        {
            _logger.LogTrace("GrunddatAdapter.Dispose()");
            _clsBnNetGrdSrv?.Dispose();
        }
    }
}
