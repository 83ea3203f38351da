// Stand-in for the wrappers of the maker's library Alvedor.bnNETServiceBasics around the main
// program's installation, which is not available here. The connection strings of the installation
// are read from the plain file Datenbanken.txt in the installation directory, one "Family=..." line
// each; the base-data fields are written straight into the table GrdFelde.
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using ALVEDOR.Logging;
using Alvedor.bnNETServiceBasics.Logging.Contracts;
using Alvedor.bnNETServiceBasics.Service;
using Alvedor.bnNETServiceBasics.Wrapper.Basics.Enums;

namespace Alvedor.bnNETServiceBasics.Wrapper.Basics.Enums
{
    public enum FeldType
    {
        Zeichenkette
    }

    public enum DatebaseFamily
    {
        Archiv,
        bnGrddaten
    }
}

namespace Alvedor.bnNETServiceBasics.Wrapper.BaseClasses
{
    public abstract class BnWinWrapper : IDisposable
    {
        /// <summary>
        /// Set by RegisterBnWinPathConfig, with a trailing backslash; null when the key is missing.
        /// </summary>
        internal static string InstallationDirectory;

        protected BnWinWrapper(IServiceBasicsLogger serviceBasicsLogger)
        {
        }

        protected string BnwinlocalPath => InstallationDirectory;

        public abstract void Dispose();
    }
}

namespace Alvedor.bnNETServiceBasics.Wrapper.Basics
{
    public class BasicsWrapper : BaseClasses.BnWinWrapper
    {
        public BasicsWrapper(IServiceBasicsLogger serviceBasicsLogger) : base(serviceBasicsLogger)
        {
        }

        public string GetDbConnectionstring(DatebaseFamily family)
        {
            return File.ReadLines(BnwinlocalPath + "Datenbanken.txt")
                .Select(line => line.Split(new[] { '=' }, 2))
                .First(pair => pair[0].Trim() == family.ToString())[1].Trim();
        }

        /// <summary>
        /// The main program's error log is not here, so there is no mode to switch.
        /// </summary>
        public void SetClsBnNETErrorLogGlobalSilentErrorAndExceptionRethrowMode(bool silentAndRethrow)
        {
        }

        public override void Dispose()
        {
        }
    }

    public class clsBnNetGrdSrv : IDisposable
    {
        private readonly ILogger _logger;
        private readonly BasicsWrapper _basicsWrapper;

        public clsBnNetGrdSrv(ILogger logger, BasicsWrapper basicsWrapper)
        {
            _logger = logger;
            _basicsWrapper = basicsWrapper;
        }

        /// <summary>
        /// The connection string is read here, not when the instance is created.
        /// </summary>
        public void SchreibenDirekt(string feld, string wert, FeldType feldType)
        {
            var connectionString = new SqlConnectionService(_logger)
                .GetConnnectionstring(_basicsWrapper.GetDbConnectionstring(DatebaseFamily.bnGrddaten));
            using (var connection = new SqlConnection(connectionString))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "update GrdFelde set GrdInhalt = @inhalt where GrdNummer = @nummer";
                    command.Parameters.AddWithValue("nummer", feld);
                    command.Parameters.AddWithValue("inhalt", wert);
                    if (command.ExecuteNonQuery() == 0)
                    {
                        command.CommandText = "insert into GrdFelde (GrdNummer, GrdInhalt) values (@nummer, @inhalt)";
                        command.ExecuteNonQuery();
                    }
                }
            }
        }

        public void Dispose()
        {
        }
    }
}
