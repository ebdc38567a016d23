/*
 * Checks the component's design-time metadata through a DataFlowHost without contacting any
 * service. The tests cover the defaults the component declares, and how OutputColumnValues and the
 * three OutputTo flags shape the output columns. They also cover the errors reported when
 * validation breaks and the refusal of extra inputs and outputs. host.Component.Validate only
 * reports the component's state, while host.Validate also rebuilds the metadata when the component
 * asks for it, so several tests compare the two.
 */
using System;
using System.Linq;
using Microsoft.SqlServer.Dts.Pipeline.Wrapper;
using Microsoft.SqlServer.Dts.Runtime.Wrapper;
using SsisStandIn;
using Xunit;

namespace obravia.heddaDomainCleansing.Tests
{
    /// <summary>
    /// Design time, as the package designer drives the component.
    /// </summary>
    public class DesignTimeTests
    {
        /// <summary>
        /// Entries are separated by semicolons, each as Domain|ResultKind|OutputColumnName; the
        /// four kinds here produce four different column types, which the rebuild test checks.
        /// </summary>
        private const string ResultColumns = "Country|ValidatedValue|CountryOut;Country|ValidatedValueId|CountryId;Country|Threshold|CountryScore;Address|IsValid|AddressValid";

        /// <summary>
        /// With no upstream columns given, the input gets Name and Country as 255-character Unicode
        /// strings; given columns replace these defaults. The host is not validated, so callers see
        /// the metadata before any rebuild.
        /// </summary>
        internal static DataFlowHost NewHost(string outputColumnValues, params (string, DataType, int)[] upstreamColumns)
        {
            DataFlowHost host = new DataFlowHost(new HeddaDomainCleansing(), "Domain Cleansing");
            host.MetaData.CustomPropertyCollection["OutputColumnValues"].Value = outputColumnValues;
            host.AttachInput(upstreamColumns.Length > 0 ? upstreamColumns : new[] { ("Name", DataType.DT_WSTR, 255), ("Country", DataType.DT_WSTR, 255) });
            return host;
        }

        private static string[] ColumnNames(IDTSOutput100 output) =>
            output.OutputColumnCollection.Cast<IDTSOutputColumn100>().Select(a => a.Name).ToArray();

        [Fact]
        public void AddingTheComponentGivesItsInputOutputAndProperties()
        {
            // No properties are set and no input is attached, so this shows only what the
            // component creates on its own.
            IDTSComponentMetaData100 metaData = new DataFlowHost(new HeddaDomainCleansing(), "Domain Cleansing").MetaData;

            Assert.Equal("Input", Assert.Single(metaData.InputCollection.Cast<IDTSInput100>()).Name);
            Assert.Equal("Standard Output", Assert.Single(metaData.OutputCollection.Cast<IDTSOutput100>()).Name);
            // Assert.Equal on sequences also compares order, so the declared order of the
            // properties is part of the check.
            Assert.Equal(
                new[] { "ServiceUrl", "BatchSize", "NumberParrallelExecutions", "ServiceApiKey", "KnowledgeBase", "OutputToError", "OutputToInvalid", "OutputToNew", "Run", "Threshold", "MappingValues", "OutputColumnValues" },
                metaData.CustomPropertyCollection.Cast<IDTSCustomProperty100>().Select(a => a.Name));
            Assert.Equal(10000, metaData.CustomPropertyCollection["BatchSize"].Value);
            Assert.Equal(5, metaData.CustomPropertyCollection["NumberParrallelExecutions"].Value);
            // All three routing flags default to false, so only Standard Output exists at first.
            Assert.All(new[] { "OutputToError", "OutputToInvalid", "OutputToNew" }, a => Assert.Equal(false, metaData.CustomPropertyCollection[a].Value));
        }

        [Fact]
        public void RebuildPassesUpstreamColumnsFirstThenTypedResultColumns()
        {
            DataFlowHost host = NewHost(ResultColumns);
            // The component alone reports that its output columns must be rebuilt from the new
            // settings.
            Assert.Equal(DTSValidationStatus.VS_NEEDSNEWMETADATA, host.Component.Validate());

            // The host rebuilds the metadata and validates again, which then succeeds.
            Assert.Equal(DTSValidationStatus.VS_ISVALID, host.Validate());

            IDTSOutput100 output = host.MetaData.OutputCollection["Standard Output"];
            // Upstream columns pass through first in input order, followed by one result column
            // per entry in the order the entries are listed.
            Assert.Equal(new[] { "Name", "Country", "CountryOut", "CountryId", "CountryScore", "AddressValid" }, ColumnNames(output));
            // Skip(2) passes over Name and Country. Each tuple is (type, length, precision,
            // scale): a 255-character string, a 64-bit id, a numeric(18,2) score and a boolean.
            Assert.Equal(
                new[] { (DataType.DT_WSTR, 255, 0, 0), (DataType.DT_I8, 0, 0, 0), (DataType.DT_NUMERIC, 0, 18, 2), (DataType.DT_BOOL, 0, 0, 0) },
                output.OutputColumnCollection.Cast<IDTSOutputColumn100>().Skip(2).Select(a => (a.DataType, a.Length, a.Precision, a.Scale)));

            // A new result entry leaves the columns behind the settings until the next rebuild.
            host.MetaData.CustomPropertyCollection["OutputColumnValues"].Value = ResultColumns + ";Country|StatusText|CountryStatus";
            // Changing the setting after a rebuild makes the component ask for new metadata again,
            // and the appended entry then lands last.
            Assert.Equal(DTSValidationStatus.VS_NEEDSNEWMETADATA, host.Component.Validate());
            Assert.Equal(DTSValidationStatus.VS_ISVALID, host.Validate());
            Assert.Equal("CountryStatus", ColumnNames(output).Last());
        }

        [Fact]
        public void EachOutputToFlagAddsItsOutputAndTurningItOffRemovesIt()
        {
            DataFlowHost host = NewHost(ResultColumns);
            host.Validate();
            string[] standardColumns = ColumnNames(host.MetaData.OutputCollection["Standard Output"]);

            // Each flag is tested alone. Turning it on adds an output with exactly the Standard
            // Output columns, and turning it off removes that output again.
            foreach (var (flag, outputName) in new[] { ("OutputToError", "Error Output"), ("OutputToInvalid", "Invalid Output"), ("OutputToNew", "New Output") })
            {
                host.MetaData.CustomPropertyCollection[flag].Value = true;
                Assert.Equal(DTSValidationStatus.VS_ISVALID, host.Validate());
                Assert.Equal(standardColumns, ColumnNames(host.MetaData.OutputCollection[outputName]));

                host.MetaData.CustomPropertyCollection[flag].Value = false;
                Assert.Equal(DTSValidationStatus.VS_ISVALID, host.Validate());
                // The collection indexer throws ArgumentException for an unknown name, which shows
                // the output is gone.
                Assert.Throws<ArgumentException>(() => host.MetaData.OutputCollection[outputName]);
            }
        }

        [Fact]
        public void DetachingTheInputClearsTheColumnsOfEveryOutput()
        {
            DataFlowHost host = NewHost(ResultColumns);
            host.MetaData.CustomPropertyCollection["OutputToError"].Value = true;
            host.Validate();

            // Removing the input drops the result columns as well as the passed-through ones, in
            // every output including the extra Error Output.
            host.DetachInput();

            Assert.Empty(ColumnNames(host.MetaData.OutputCollection["Standard Output"]));
            Assert.Empty(ColumnNames(host.MetaData.OutputCollection["Error Output"]));
        }

        [Fact]
        public void ValidateIsBrokenWithoutResultColumnsOrForARefusedInputType()
        {
            // A null setting gives no result columns, which breaks validation and raises an error
            // event.
            DataFlowHost noResults = NewHost(null);
            Assert.Equal(DTSValidationStatus.VS_ISBROKEN, noResults.Validate());
            Assert.Contains(noResults.MetaData.Events, a => a.Kind == "Error" && a.Description.Contains("At least one output column"));

            // Passing a column replaces the default input, so the only upstream column is a
            // DT_NTEXT one, which the component rejects.
            DataFlowHost textInput = NewHost(ResultColumns, ("Notes", DataType.DT_NTEXT, 0));
            Assert.Equal(DTSValidationStatus.VS_ISBROKEN, textInput.Validate());
            Assert.Contains(textInput.MetaData.Events, a => a.Kind == "Error" && a.Description.Contains("invalid input column data type"));
        }

        [Fact]
        public void AddingAnInputOrOutputIsRefusedNamingTheComponent()
        {
            DataFlowHost host = NewHost(ResultColumns);

            // Both refusals throw a plain Exception whose message has to contain the name the host
            // gave the component.
            Assert.Contains("Domain Cleansing", Assert.Throws<Exception>(() => host.Component.InsertInput(DTSInsertPlacement.IP_AFTER, host.Input.ID)).Message);
            Assert.Contains("Domain Cleansing", Assert.Throws<Exception>(() => host.Component.InsertOutput(DTSInsertPlacement.IP_AFTER, 0)).Message);
        }
    }
}
