using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Autofac;
using SqlServerStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ALVEDOR.Serverdienste.bnNetArchivOcrService.Tests
{
    /// <summary>
    /// The stand-in installation stubs/bnwin, copied into the folder that the tests' App.config names,
    /// with a SQL Server stand-in on a free port and its databases created afresh from the scripts.
    /// </summary>
    public sealed class Installation : IDisposable
    {
        public const string Folder = "/tmp/bnNetArchivOcrService.Tests/";
        public static readonly string Repository = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../"));
        private readonly TdsServer _server;

        public Installation()
        {
            Process.Start(new ProcessStartInfo("rm", "-rf " + Folder) { UseShellExecute = false }).WaitForExit();
            _server = new TdsServer(0, Folder + "data");
            var source = Repository + "stubs/bnwin/";
            foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                var copy = Folder + "bnwin/" + file.Substring(source.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                if (file.EndsWith(".sql") || file.EndsWith(".txt"))
                    File.WriteAllText(copy, File.ReadAllText(file).Replace("127.0.0.1,14330", "127.0.0.1," + _server.Port));
                else
                    File.Copy(file, copy);
            }
            _server.RunScripts(Folder + "bnwin/sql");
            Container = (IContainer)typeof(Program).GetMethod("BuildContainer", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        }

        /// <summary>
        /// The service's own container, as Program builds it.
        /// </summary>
        public IContainer Container { get; }

        public string ConnectionString(string database) =>
            $"Data Source=127.0.0.1,{_server.Port};Initial Catalog={database};User ID=bnwin;Password=bnwin";

        /// <summary>
        /// Runs the SQL with the values as @p0, @p1, ... and gives the first column of the first row.
        /// </summary>
        public object Execute(string database, string sql, params object[] values)
        {
            using (var connection = new SqlConnection(ConnectionString(database)))
            using (var command = new SqlCommand(sql, connection))
            {
                connection.Open();
                for (var i = 0; i < values.Length; i++)
                    command.Parameters.AddWithValue("p" + i, values[i]);
                return command.ExecuteScalar();
            }
        }

        public object OcrText(string database, int blobId) =>
            Execute(database, "select OcrText from ArchivDateiBlob where Id = @p0", blobId);

        public void Dispose()
        {
            Container.Dispose();
            SqlConnection.ClearAllPools();
            _server.Dispose();
        }
    }
}
