// Stand-in for the platform's Veldabex.DataAccess: hands each stored-procedure call on to the PostgreSQL
// function of the same name (PostgreSQL stands in for SQL Server).
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Npgsql;

namespace Veldabex.DataAccess
{
  public static class Database
  {
    private static string _connString;

    public static string SqlConnString
    {
      get { return _connString ?? ConfigurationManager.ConnectionStrings["Veldabex"].ConnectionString; }
    }

    public static void SetSqlConnectionStringForTesting(string connString)
    {
      _connString = connString;
    }

    public static DateTime GetDatabaseTime()
    {
      return (DateTime)Sql.Scalar("select localtimestamp::timestamp");
    }
  }

  public class DbAccess
  {
    private NpgsqlConnection _connection;

    private NpgsqlCommand Procedure(string name, List<SqlParameter> parameters)
    {
      if (_connection == null)
      {
        _connection = new NpgsqlConnection(Database.SqlConnString);
        _connection.Open();
      }
      var names = parameters.Select(p => p.ParameterName.TrimStart('@'));
      var command = new NpgsqlCommand(string.Format("select * from {0}({1})", name, string.Join(", ", names.Select(n => n + " => @" + n))), _connection);
      foreach (var p in parameters)
      {
        command.Parameters.AddWithValue(p.ParameterName.TrimStart('@'), p.Value ?? DBNull.Value);
      }
      return command;
    }

    public void Execute(string procedure, List<SqlParameter> parameters)
    {
      using (var command = Procedure(procedure, parameters))
      {
        command.ExecuteNonQuery();
      }
    }

    public object ExecuteNullableResult(string procedure, List<SqlParameter> parameters)
    {
      using (var command = Procedure(procedure, parameters))
      {
        var result = command.ExecuteScalar();
        return result == DBNull.Value ? null : result;
      }
    }

    public DataSet GetDataSetRows(string procedure, List<SqlParameter> parameters)
    {
      var dataSet = new DataSet();
      using (var command = Procedure(procedure, parameters))
      using (var adapter = new NpgsqlDataAdapter(command))
      {
        adapter.Fill(dataSet);
      }
      return dataSet;
    }

    public void CloseConnection()
    {
      if (_connection != null)
      {
        _connection.Dispose();
        _connection = null;
      }
    }
  }

  public static class DbUtil
  {
    public static T GetColumnValue<T>(this DataRow row, string column, T defaultValue = default(T))
    {
      var value = row[column];
      return value == null || value == DBNull.Value ? defaultValue : (T)value;
    }
  }

  /// <summary>The stand-ins' own SQL over the stand-in tables; parameters @p0, @p1, ...</summary>
  internal static class Sql
  {
    private static T With<T>(string sql, object[] args, Func<NpgsqlCommand, T> action)
    {
      using (var connection = new NpgsqlConnection(Database.SqlConnString))
      using (var command = new NpgsqlCommand(sql, connection))
      {
        connection.Open();
        for (int i = 0; i < args.Length; i++)
        {
          command.Parameters.AddWithValue("p" + i, args[i] ?? DBNull.Value);
        }
        return action(command);
      }
    }

    public static DataTable Table(string sql, params object[] args)
    {
      return With(sql, args, command =>
      {
        var table = new DataTable();
        using (var adapter = new NpgsqlDataAdapter(command))
        {
          adapter.Fill(table);
        }
        return table;
      });
    }

    public static DataRow Row(string sql, params object[] args)
    {
      var table = Table(sql, args);
      return table.Rows.Count == 0 ? null : table.Rows[0];
    }

    public static int Run(string sql, params object[] args)
    {
      return With(sql, args, command => command.ExecuteNonQuery());
    }

    public static object Scalar(string sql, params object[] args)
    {
      return With(sql, args, command => command.ExecuteScalar());
    }
  }
}

namespace Veldabex.DataAccess.ModulItems
{
  internal class Placeholder { }
}
