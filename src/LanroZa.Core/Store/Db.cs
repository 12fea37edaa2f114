using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Microsoft.Data.Sqlite;

namespace LanroZa.Core.Store;

/// <summary>
/// The repositories' shared surface for talking to the connection the store layer already owns. Holds nothing of
/// its own beyond the connection and its (possibly null) transaction, and only centralizes running a
/// parameterized query against that pair and the handful of column conversions the repositories need:
/// millisecond timestamps, nullable columns and optional JSON metadata.
/// </summary>
internal sealed class Db
{
    private readonly SqliteConnection _connection;
    private readonly SqliteTransaction? _transaction;

    public Db(SqliteConnection connection, SqliteTransaction? transaction = null)
    {
        _connection = connection;
        _transaction = transaction;
    }

    /// <summary>Runs the statement and returns its affected-row count.</summary>
    public int Execute(string sql, params (string Name, object? Value)[] args)
    {
        using var command = Command(sql, args);
        return command.ExecuteNonQuery();
    }

    /// <summary>Runs the statement and returns its one scalar result, or default when the result set is empty or the value is DBNull.</summary>
    public T? Scalar<T>(string sql, params (string Name, object? Value)[] args)
    {
        using var command = Command(sql, args);
        // Both an empty result (null) and a NULL value give default. Converting to the underlying
        // type lets T be nullable, e.g. long?. A SQLite integer converted to a narrower type
        // throws OverflowException when it does not fit.
        return command.ExecuteScalar() is { } value and not DBNull
            ? (T)Convert.ChangeType(value, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T), CultureInfo.InvariantCulture)
            : default;
    }

    /// <summary>Runs the statement and maps each row of its result set, in order.</summary>
    public List<T> Query<T>(string sql, Func<SqliteDataReader, T> map, params (string Name, object? Value)[] args)
    {
        using var command = Command(sql, args);
        // The reader is disposed on return, so map must copy what it needs out of the row rather
        // than keep the reader.
        using var reader = command.ExecuteReader();
        var results = new List<T>();
        while (reader.Read())
        {
            results.Add(map(reader));
        }
        return results;
    }

    /// <summary>Runs the statement and maps its first row, or returns null when the result set is empty.</summary>
    public T? QueryOne<T>(string sql, Func<SqliteDataReader, T> map, params (string Name, object? Value)[] args)
        where T : class => Query(sql, map, args).FirstOrDefault();

    private SqliteCommand Command(string sql, (string Name, object? Value)[] args)
    {
        var command = _connection.CreateCommand();
        // Microsoft.Data.Sqlite rejects a command whose Transaction is unset while its connection
        // has a pending transaction, so every command joins the one given here.
        command.Transaction = _transaction;
        command.CommandText = sql;
        foreach (var (name, value) in args)
        {
            // A C# null is bound as SQL NULL. Names must match the placeholders in the SQL text.
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }
        return command;
    }

    /// <summary>A DateTimeOffset as the store's millisecond-epoch integer.</summary>
    public static long Time(DateTimeOffset value) => value.ToUnixTimeMilliseconds();

    /// <summary>A nullable DateTimeOffset as the store's millisecond-epoch integer, or null.</summary>
    public static long? Time(DateTimeOffset? value) => value?.ToUnixTimeMilliseconds();

    /// <summary>Reads the column as the store's millisecond-epoch integer and converts it back to a DateTimeOffset.</summary>
    public static DateTimeOffset ReadTime(SqliteDataReader reader, string column) =>
        DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(reader.GetOrdinal(column)));

    /// <summary>ReadTime, but for a column that may be NULL.</summary>
    public static DateTimeOffset? ReadOptionalTime(SqliteDataReader reader, string column)
    {
        var ordinal = reader.GetOrdinal(column);
        return reader.IsDBNull(ordinal) ? null : DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(ordinal));
    }

    /// <summary>Reads a text column, null when that row's value is SQL NULL.</summary>
    public static string? ReadString(SqliteDataReader reader, string column)
    {
        var ordinal = reader.GetOrdinal(column);
        return reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
    }

    /// <summary>Reads an integer column, null when that row's value is SQL NULL.</summary>
    public static long? ReadOptionalLong(SqliteDataReader reader, string column)
    {
        var ordinal = reader.GetOrdinal(column);
        return reader.IsDBNull(ordinal) ? null : reader.GetInt64(ordinal);
    }

    /// <summary>Serializes an optional metadata bag through the typed context; a null bag stays null.</summary>
    public static string? ToJson<T>(T? value, JsonTypeInfo<T> type) where T : class =>
        value is null ? null : JsonSerializer.Serialize(value, type);

    /// <summary>The inverse: the bag behind a column, or null when the column has none.</summary>
    public static T? FromJson<T>(string? json, JsonTypeInfo<T> type) where T : class =>
        json is null ? null : JsonSerializer.Deserialize(json, type);
}
