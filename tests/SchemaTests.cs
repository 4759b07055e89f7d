/*
 * Checks Schema.sql without a database. It must parse as T-SQL with no errors, and its string
 * literals must pair up as query key then query text. The keys must be exactly those listed, and
 * each query may use only variables it declares or the parameters listed for its key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Xunit;

/// <summary>
/// The shipped schema can't be run here (no SQL Server), so it is parsed as T-SQL, and each Orleans
/// query is held to the parameters that its provider passes.
/// </summary>
public class SchemaTests
{
    /// <summary>
    /// Gathers, over a whole parse tree, every string literal in order, every variable referenced
    /// and every variable declared; the sets ignore case.
    /// </summary>
    private class Collector : TSqlFragmentVisitor
    {
        public readonly List<string> Literals = new List<string>();
        public readonly HashSet<string> Variables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public readonly HashSet<string> Declared = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public override void Visit(StringLiteral node) { Literals.Add(node.Value); }
        public override void Visit(VariableReference node) { Variables.Add(node.Name); }
        public override void Visit(DeclareVariableElement node) { Declared.Add(node.VariableName.Value); }
    }

    private static Collector Parse(string sql)
    {
        // true turns quoted identifiers on, so double-quoted text parses as a name, not a string.
        var fragment = new TSql160Parser(true).Parse(new StringReader(sql), out IList<ParseError> errors);
        // Failures list each message with its line.
        Assert.Empty(errors.Select(e => e.Message + " at line " + e.Line));
        var collector = new Collector();
        fragment.Accept(collector);
        return collector;
    }

    [Fact]
    public void SchemaParsesAndHoldsEveryOrleansQueryWithTheProvidersParameters()
    {
        var storage = "GrainIdHash GrainIdN0 GrainIdN1 GrainTypeHash GrainTypeString GrainIdExtensionString ServiceId";
        var parameters = new Dictionary<string, string>
        {
            ["GatewaysQueryKey"] = "DeploymentId Status",
            ["MembershipReadRowKey"] = "DeploymentId Address Port Generation",
            ["MembershipReadAllKey"] = "DeploymentId",
            ["InsertMembershipVersionKey"] = "DeploymentId",
            ["UpdateIAmAlivetimeKey"] = "DeploymentId Address Port Generation IAmAliveTime",
            ["InsertMembershipKey"] = "DeploymentId IAmAliveTime SiloName HostName Address Port Generation StartTime Status ProxyPort Version",
            ["UpdateMembershipKey"] = "DeploymentId Address Port Generation IAmAliveTime Status SuspectTimes Version",
            ["DeleteMembershipTableEntriesKey"] = "DeploymentId",
            ["ReadReminderRowsKey"] = "ServiceId GrainId",
            ["ReadRangeRows1Key"] = "ServiceId BeginHash EndHash",
            ["ReadRangeRows2Key"] = "ServiceId BeginHash EndHash",
            ["ReadReminderRowKey"] = "ServiceId GrainId ReminderName",
            ["UpsertReminderRowKey"] = "ServiceId GrainHash GrainId ReminderName StartTime Period",
            ["DeleteReminderRowKey"] = "ServiceId GrainId ReminderName Version",
            ["DeleteReminderRowsKey"] = "ServiceId",
            ["ReadFromStorageKey"] = storage,
            ["WriteToStorageKey"] = storage + " GrainStateVersion PayloadBinary PayloadJson PayloadXml",
            ["ClearStorageKey"] = storage + " GrainStateVersion",
        };
        var literals = Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Silo/CloudService/Schema.sql"))).Literals;
        // Pairs literals in order: [K1, Q1, K2, Q2] gives K1 to Q1 and K2 to Q2. Any other string
        // literal in the schema shifts every pair, and a repeated key throws.
        var queries = Enumerable.Range(0, literals.Count / 2).ToDictionary(i => literals[2 * i], i => literals[2 * i + 1]);
        Assert.Equal(parameters.Keys.OrderBy(k => k), queries.Keys.OrderBy(k => k));
        foreach (var query in queries)
        {
            // Each query text is parsed on its own, so it too must parse cleanly.
            var used = Parse(query.Value);
            // For example, DeploymentId Status gives @DeploymentId and @Status.
            var passed = parameters[query.Key].Split(' ').Select(p => "@" + p);
            // Whatever is left is reported as key and variable, e.g. GatewaysQueryKey @Foo.
            Assert.Empty(used.Variables.Except(used.Declared).Except(passed, StringComparer.OrdinalIgnoreCase).Select(v => query.Key + " " + v));
        }
    }
}
