using System;
using YamlDotNet.Core;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace CyvaNia.Sim.Data;

/// <summary>Thrown by the schema-1 loaders for a malformed or stale data
/// file (wrong value type, out-of-range value, …); callers catch it and
/// fall back.</summary>
public sealed class DataException(string sourceId, string message)
    : Exception($"{sourceId}: {message}")
{
    /// Logical id of the file the error refers to (display name or file stem)
    /// — lets callers report which broken file tripped them.
    public string SourceId { get; } = sourceId;
}

/// Shared YAML reading for the schema-1 spec files: naming conventions,
/// diagnostics, and the "malformed file" error shape. The per-file spec
/// classes own their defaults and must-be-present rules.
internal static class DataYaml
{
    /// <summary>
    /// Built once and shared by every loader call.
    /// </summary>
    private static readonly IDeserializer Deserializer = new DeserializerBuilder()
        .WithNamingConvention(UnderscoredNamingConvention.Instance) // warhead_type ↔ WarheadType
        .WithDuplicateKeyChecking() // a doubled key in an authored file is an error, never last-wins
        .Build();

    /// Parses <paramref name="yaml"/> into <typeparamref name="T"/>,
    /// normalising YamlDotNet failures (including duplicate keys) into
    /// <see cref="DataException"/> so callers catch one type.
    public static T Deserialize<T>(string yaml, string id) where T : class
    {
        try
        {
            var dto = Deserializer.Deserialize<T>(yaml);
            // An empty or comment-only document deserializes to null. This reports it as an error
            // instead of returning null.
            return dto
                ?? throw new DataException(id, "file is empty");
        }
        catch (YamlException e)
        {
            // The inner exception, when present, carries the underlying conversion failure.
            // e.Start places it in the file.
            var cause = e.InnerException?.Message ?? e.Message; // e.g. int parse of a symbolic value
            throw new DataException(id, $"invalid YAML at {e.Start}: {cause}");
        }
    }

    public static void Require(string id, bool condition, string message)
    {
        if (!condition)
        {
            throw new DataException(id, message);
        }
    }
}
