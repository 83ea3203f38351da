/*
 * Extends the shared SqlConnectionService with a lookup of the archive database connection string,
 * read through BasicsWrapper.
 */
using System;
using Alvedor.bnNETServiceBasics.Infrastructure.Contracts;
using Alvedor.bnNETServiceBasics.Wrapper.Basics;
using Alvedor.bnNETServiceBasics.Wrapper.Basics.Enums;
using ALVEDOR.Logging;

namespace ALVEDOR.Serverdienste.bnNetArchivOcrService.Services
{
    internal class SqlConnectionService : Alvedor.bnNETServiceBasics.Service.SqlConnectionService, IDisposable
    {
        private readonly ILogger _logger;
        private BasicsWrapper? _basicsWrapper;

        public SqlConnectionService(ILogger logger, BasicsWrapper basicsWrapper) : base(logger)
        {
            _logger = logger;
            _basicsWrapper = basicsWrapper;
        }

        public string GetConnectionStringArchiv()
        {
            _logger.LogTrace("SqlConnectionService.GetConnectionStringArchiv()");
            var conStr = _basicsWrapper.GetDbConnectionstring(DatebaseFamily.Archiv);
            // Only a stored value starting with "sql" in any letter case, such as "SQL..." or
            // "sql...", is accepted. Anything else throws InvalidOperationException before the
            // base method sees it.
            if (!conStr.StartsWith("sql", StringComparison.CurrentCultureIgnoreCase))
                throw new InvalidOperationException("Archives-Database is no Sql-database!");
            return GetConnnectionstring(conStr);
        }

        public void Dispose()
        {
            _logger.LogTrace("SqlConnectionService.Dispose()");
            // After Dispose the wrapper is null, so GetConnectionStringArchiv must not be called
            // again.
            _basicsWrapper?.Dispose();
            _basicsWrapper = null;
        }
    }
}
