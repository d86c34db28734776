namespace RPFView.Meta;

/// <summary>
/// Counts resolved and unresolved hashes during conversion.
/// </summary>
public sealed class MetaHashStatistics
{
    private readonly HashSet<uint> _schemaResolved = new();
    private readonly HashSet<uint> _schemaUnresolved = new();
    private readonly HashSet<uint> _valueResolved = new();
    private readonly HashSet<uint> _valueUnresolved = new();

    /// <summary>Schema-name lookups, resolved or not.</summary>
    public long SchemaLookups { get; private set; }

    /// <summary>Schema-name lookups that resolved.</summary>
    public long SchemaResolvedLookups { get; private set; }

    /// <summary>String-value lookups, resolved or not.</summary>
    public long ValueLookups { get; private set; }

    /// <summary>String-value lookups that resolved.</summary>
    public long ValueResolvedLookups { get; private set; }

    /// <summary>Distinct schema hashes looked up (resolved or not).</summary>
    public int DistinctSchemaHashes => _schemaResolved.Count + _schemaUnresolved.Count;

    /// <summary>Distinct schema hashes that resolved to a name.</summary>
    public int DistinctSchemaResolved => _schemaResolved.Count;

    /// <summary>Distinct string-value hashes looked up (resolved or not).</summary>
    public int DistinctValueHashes => _valueResolved.Count + _valueUnresolved.Count;

    /// <summary>Distinct string-value hashes that resolved.</summary>
    public int DistinctValueResolved => _valueResolved.Count;

    /// <summary>Distinct schema hashes that resolved to a name.</summary>
    public IReadOnlyCollection<uint> ResolvedSchemaHashes => _schemaResolved;

    /// <summary>Distinct string-value hashes that resolved to a name.</summary>
    public IReadOnlyCollection<uint> ResolvedValueHashes => _valueResolved;

    /// <summary>Distinct schema hashes that did not resolve.</summary>
    public IReadOnlyCollection<uint> UnresolvedSchemaHashes => _schemaUnresolved;

    /// <summary>Distinct string-value hashes that did not resolve.</summary>
    public IReadOnlyCollection<uint> UnresolvedValueHashes => _valueUnresolved;

    /// <summary>Share of every lookup - schema and value alike - that resolved.</summary>
    public double ResolvedPercent =>
        Percent(SchemaResolvedLookups + ValueResolvedLookups, SchemaLookups + ValueLookups);

    /// <summary>Share of schema-name lookups that resolved.</summary>
    public double SchemaResolvedPercent => Percent(SchemaResolvedLookups, SchemaLookups);

    /// <summary>Share of string-value lookups that resolved.</summary>
    public double ValueResolvedPercent => Percent(ValueResolvedLookups, ValueLookups);

    /// <summary>Share of every distinct hash - schema and value alike - that resolved.</summary>
    public double DistinctResolvedPercent =>
        Percent(_schemaResolved.Count + _valueResolved.Count, DistinctSchemaHashes + DistinctValueHashes);

    /// <summary>
    /// Each call counts as one lookup; a hash resolved once is moved out of the unresolved set and
    /// never returns to it.
    /// </summary>
    internal void RecordSchema(uint hash, bool resolved)
    {
        SchemaLookups++;
        if (resolved)
        {
            SchemaResolvedLookups++;
            _schemaResolved.Add(hash);
            _schemaUnresolved.Remove(hash);
        }
        else if (!_schemaResolved.Contains(hash))
        {
            _schemaUnresolved.Add(hash);
        }
    }

    /// <summary>
    /// Same rules as RecordSchema, kept separately for string values.
    /// </summary>
    internal void RecordValue(uint hash, bool resolved)
    {
        ValueLookups++;
        if (resolved)
        {
            ValueResolvedLookups++;
            _valueResolved.Add(hash);
            _valueUnresolved.Remove(hash);
        }
        else if (!_valueResolved.Contains(hash))
        {
            _valueUnresolved.Add(hash);
        }
    }

    public override string ToString() =>
        $"resolved {ResolvedPercent:F1}% of lookups (schema {SchemaResolvedPercent:F1}% of {SchemaLookups:N0}, " +
        $"values {ValueResolvedPercent:F1}% of {ValueLookups:N0}); distinct {DistinctResolvedPercent:F1}% " +
        $"(schema {DistinctSchemaResolved}/{DistinctSchemaHashes}, values {DistinctValueResolved}/{DistinctValueHashes})";

    /// <summary>
    /// With no lookups the share is 100, e.g. 3 of 4 gives 75.0 and 0 of 0 gives 100.0.
    /// </summary>
    private static double Percent(long part, long total) => total == 0 ? 100.0 : 100.0 * part / total;
}
