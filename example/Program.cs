/*
 * Runs one SQL text given on the command line and prints each row of every result set, with the
 * columns separated by tabs.
 */
using System;
using MySql.Data.MySqlClient;

// Usage: dotnet run --project example -- "<connection string>" "<SQL>"
using var connection = new MySqlConnection(args[0]);
connection.Open();
using var reader = new MySqlCommand(args[1], connection).ExecuteReader();
do
{
  while (reader.Read())
  {
    var values = new object[reader.FieldCount];
    reader.GetValues(values);
    Console.WriteLine(string.Join("\t", values));
  }
} while (reader.NextResult());
