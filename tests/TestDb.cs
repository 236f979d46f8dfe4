/*
 * Reset rebuilds the public schema from the SQL scripts beside the test binary. Exec and Table run
 * parameterized SQL, each on a new connection. RunJob queues one job and runs it. Test
 * parallelization is disabled for the whole assembly because all tests share this one database.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using Npgsql;
using Veldabex.DataAccess;
using Veldabex.Jobs;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Veldabex.Jobs.Tests
{
  /// <summary>The test database, made anew from the SQL files of src/ and stubs/ for each test.</summary>
  public static class TestDb
  {
    /// <summary>
    /// The VELDABEX_TEST_DB environment variable overrides the local default.
    /// </summary>
    public static readonly string ConnectionString = Environment.GetEnvironmentVariable("VELDABEX_TEST_DB")
      ?? "Host=127.0.0.1;Port=5432;Database=veldabex_test;Username=veldabex;Password=veldabex";

    public static void Reset()
    {
      // Points the application's Database layer at the same database the tests fill.
      Database.SetSqlConnectionStringForTesting(ConnectionString);
      var sql = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Sql");
      // jobs.sql runs first; the other scripts follow in ordinal file name order.
      var files = new[] { Path.Combine(sql, "jobs.sql") }.Concat(Directory.GetFiles(sql, "*.sql").Where(f => !f.EndsWith("jobs.sql")).OrderBy(f => f, StringComparer.Ordinal));
      Exec("drop schema public cascade; create schema public;");
      foreach (var file in files)
      {
        Exec(File.ReadAllText(file));
      }
    }

    public static int Exec(string sql, params object[] args)
    {
      using (var connection = new NpgsqlConnection(ConnectionString))
      using (var command = Command(connection, sql, args))
      {
        return command.ExecuteNonQuery();
      }
    }

    public static DataTable Table(string sql, params object[] args)
    {
      var table = new DataTable();
      using (var connection = new NpgsqlConnection(ConnectionString))
      using (var adapter = new NpgsqlDataAdapter(Command(connection, sql, args)))
      {
        adapter.Fill(table);
      }
      return table;
    }

    private static NpgsqlCommand Command(NpgsqlConnection connection, string sql, object[] args)
    {
      connection.Open();
      var command = new NpgsqlCommand(sql, connection);
      for (int i = 0; i < args.Length; i++)
      {
        // Arguments bind as @p0, @p1 and so on, in order; null is sent as DBNull.
        command.Parameters.AddWithValue("p" + i, args[i] ?? DBNull.Value);
      }
      return command;
    }

    /// <summary>Queues a job row and runs it as the service's job thread does; returns the row with its result.</summary>
    public static DataRow RunJob(string typeName, string parameters = null, int jobType = 0, ManualResetEvent stopEvent = null, string imageName = null)
    {
      // imageName falls back to a fixed file name, and processId is left unset. The default
      // jobType 0 runs typeName.
      var id = (Guid)Table("insert into jobs (name, imageName, typeName, parameters, jobType) values ('test', @p0, @p1, @p2, @p3) returning id",
        imageName ?? "veldabex-jobs.exe", typeName, parameters, jobType).Rows[0]["id"];
      // Uses process number 1 and an unset stop event unless one is passed. A single ProcessOne
      // call takes the queued job.
      using (var processJobs = new ProcessJobs(1, ConnectionString, stopEvent ?? new ManualResetEvent(false)))
      {
        processJobs.ProcessOne();
      }
      return Table("select * from jobs where id = @p0", id).Rows[0];
    }
  }
}
