/*
 * Implements an asynchronous data-flow transform that sends mapped input columns to a remote
 * validation service and writes the service's answers into extra output columns. At design time,
 * Validate compares the output metadata with the custom properties and the mapping strings, and on
 * any mismatch ReinitializeMetaData rebuilds a standard output plus optional error, invalid and
 * new outputs that carry identical column lists. At run time, PreExecute parses the mapping
 * strings, resolves service ids and works out buffer positions, while ProcessInput copies every
 * incoming row into one in-memory DataTable. At end of rowset all rows are validated in throttled
 * parallel batches, simple domains first and composite domains second, with the results written
 * back into the table. FillOutputBuffer then routes each row by its status columns to the outputs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.SqlServer.Dts.Pipeline;
using Microsoft.SqlServer.Dts.Pipeline.Wrapper;
using Microsoft.SqlServer.Dts.Runtime.Wrapper;
using System.Net.Http;
using Newtonsoft.Json;
using System.Threading;
using System.Threading.Tasks;
using obravia.heddaDomainCleansing.Models;
using System.Linq;

namespace obravia.heddaDomainCleansing
{
    /// <summary>
    /// Registers the class with the data-flow designer as a transform. The designer looks up
    /// UITypeName and IconResource by these exact strings, so they must change together with any
    /// rename of the editor class or of the embedded icon resource.
    /// </summary>
    [DtsPipelineComponent(
        DisplayName = "Domain Cleansing",
        Description = "HEDDA.IO - Domain Cleansing",
        UITypeName = "obravia.heddaDomainCleansing.HeddaDomainCleansingUI" + ", " +
                     "obravia.Dts.Pipeline.HeddaDomainCleansingUI" + ", " +
                     "Version=14.0.0.0, " +
                     "Culture=neutral, " +
                     "PublicKeyToken=4a3a22c2f048342f",
        IconResource = "obravia.heddaDomainCleansing.hedda_io_orange.ico",
        CurrentVersion = 0,
        ComponentType = ComponentType.Transform)]
    public class HeddaDomainCleansing : PipelineComponent
    {
        /// <summary>
        /// Handles to the custom properties, assigned only in AddUserProperties. Every other method
        /// reads the properties by name through CustomPropertyCollection, so these handles are used
        /// only while the properties are being created.
        /// </summary>
        IDTSCustomProperty100 _idtsServiceUrl;
        IDTSCustomProperty100 _idtsBatchSize;
        IDTSCustomProperty100 _idtsParallelExecs;
        IDTSCustomProperty100 _idtsServiceApiKey;
        IDTSCustomProperty100 _idtsKnowledgeBase;
        IDTSCustomProperty100 _idtsOutputToError;
        IDTSCustomProperty100 _idtsOutputToInvalid;
        IDTSCustomProperty100 _idtsOutputToNew;
        IDTSCustomProperty100 _idtsRun;
        IDTSCustomProperty100 _idtsThreshold;
        IDTSCustomProperty100 _idtsMappingValues;
        IDTSCustomProperty100 _idtsOutputColumnValues;

        /// <summary>
        /// Presence flags for the three optional outputs, set from the output collection by
        /// ReinitializeMetaData and Validate. PreExecute, ProcessInput, OnInputPathDetached and
        /// FillOutputBuffer check them to decide which outputs to look up, index or write.
        /// </summary>
        bool  _isErrorOutputPresent = false;
        bool _isInvalidOutputPresent = false;
        bool _isNewOutputPresent = false;
        bool _hasNotAttachedOutputs = false;

        /// <summary>
        /// Output buffers captured in PrimeOutput and filled only at end of rowset by
        /// FillOutputBuffer. A buffer that stays null is skipped by the ?. calls and by the null
        /// check in AddValueToBuffer.
        /// </summary>
        PipelineBuffer _standardOutputBuffer;
        PipelineBuffer _errorOutputBuffer;
        PipelineBuffer _invalidOutputBuffer;
        PipelineBuffer _newOutputBuffer;
        int _standardOutputBufferIndex = 0;
        int _errorOutputBufferIndex = 0;
        int _invalidOutputBufferIndex = 0;
        int _newOutputBufferIndex = 0;
        /// <summary>
        /// Run settings copied from the custom properties in PreExecute. The batch and request
        /// methods read these copies rather than the component metadata.
        /// </summary>
        private string _serviceUrl;
        private string _serviceApiKey;
        private string _knowledgeBase;
        private bool _isOutputToError;
        private bool _isOutputToInvalid;
        private bool _isOutputToNew;
        private string _runName;
        /// <summary>
        /// Sent as the threshold query parameter of every simple-domain request; it stays 0 when
        /// the Threshold property has no value.
        /// </summary>
        private int _threshold;
        /// <summary>
        /// Raw mapping entries produced by CalculateMappedData by splitting the two mapping
        /// properties on ';'. Each _mappedValues entry has the form
        /// Input|Domain|CompositeDomain|UseCD and each _mappedOutputColumns entry has the form
        /// Domain|Output|OutputAlias. Both are null when their property is unset, empty or
        /// whitespace.
        /// </summary>
        private string[] _mappedValues;
        private string[] _mappedOutputColumns;
        /// <summary>
        /// Holds every input row until end of rowset. Its columns are the standard output's columns
        /// in order, added in PreExecute, so the leading columns receive the copied input values
        /// and the later ones receive service results by alias name.
        /// </summary>
        private DataTable tmpBufferTable = new DataTable("tmpBufferTable");
        /// <summary>
        /// Rows per service request; PreExecute replaces this default with the BatchSize property
        /// when that has a value. Example: 25,000 rows at 10,000 per batch give three requests per
        /// domain, carrying 10,000, 10,000 and 5,000 values.
        /// </summary>
        private int batchValidationMaxRows = 10_000;
        /// <summary>
        /// Upper bound on concurrent service requests. Each validation method builds a
        /// SemaphoreSlim with this count.
        /// </summary>
        private int _numberParallelExecutions = 5;
        
        /// <summary>
        /// Number of distinct output aliases, recomputed by Validate and PreExecute through
        /// GetAdditionalOutputColumnCount. Validate expects the standard output to carry exactly
        /// this many columns beyond the input columns.
        /// </summary>
        int _additionalColumnCount = 0;
        /// <summary>
        /// Buffer column positions looked up by lineage ID in PreExecute. Entry i of an output's
        /// array is where output column i sits in that output's buffer, and FillOutputBuffer pairs
        /// it with table column i.
        /// </summary>
        int[] inputColumnBufferIndexes;
        int[] standardOutputColumnBufferIndexes;
        int[] errorOutputColumnBufferIndexes;
        int[] invalidOutputColumnBufferIndexes;
        int[] newOutputColumnBufferIndexes;
        /// <summary>
        /// Service id of the knowledge base, resolved once in PreExecute and placed in every domain
        /// lookup URL. It holds -1 or -2 when GetServiceKnowledgebaseId got no id.
        /// </summary>
        int knowledgebaseId = 0;
        /// <summary>
        /// Service ids keyed by domain name and by composite-domain name. A name that occurs in
        /// several mapping entries keeps the id from its first lookup.
        /// </summary>
        private Dictionary<string, int> InputMappedColumnDomainIds = new Dictionary<string, int>();
        private Dictionary<string, int> InputMappedColumnCDIds = new Dictionary<string, int>();
        /// <summary>
        /// Parsed forms of the mapping entries. InputMappedColumns drives FillValueDictionaries and
        /// BuildValuesForDomain, and OutputColumns ties each alias to its domain and result kind
        /// for the two FillTmpBufferTable overloads.
        /// </summary>
        private List<MappingDataModel> InputMappedColumns = new List<MappingDataModel>();
        private List<OutputColumnModel> OutputColumns = new List<OutputColumnModel>();
        /// <summary>
        /// Every alias name. FillOutputBuffer uses it to tell whether a row received any result at
        /// all.
        /// </summary>
        private List<string> OutputColumnNames = new List<string>();

        /// <summary>
        /// Aliases grouped by result kind and deduplicated in PreExecute. FillOutputBuffer reads
        /// these columns to route rows: StatusText for the new output, ValidationStatusText for the
        /// error and invalid outputs, and IsValid for the invalid output.
        /// </summary>
        private List<string> StatusTextColumns = new List<string>();
        private List<string> ValidationStatusTextColumns = new List<string>();
        private List<string> IsValidColumns = new List<string>();

        /// <summary>
        /// Shared out or ref argument for the event-firing calls in the helpers and in Validate.
        /// </summary>
        private bool _cancelEvent = true;

        /// <summary>
        /// Called by the designer when the component is first added. It wipes existing inputs,
        /// outputs, properties and connections, then creates one input, the custom properties and
        /// the standard output. The optional outputs are not created here; ReinitializeMetaData
        /// adds each one once its OutputTo property is set.
        /// </summary>
        public override void ProvideComponentProperties()
        {
            base.RemoveAllInputsOutputsAndCustomProperties();
            this.ComponentMetaData.RuntimeConnectionCollection.RemoveAll();
            IDTSInput100 input = ComponentMetaData.InputCollection.New();
            input.Name = "Input";
            // With side effects set, the engine does not drop the component from the data flow
            // when nothing downstream uses its output columns.
            input.HasSideEffects = true;

            AddUserProperties();
            IDTSOutput100 output = ComponentMetaData.OutputCollection.New();
            output.Name = "Standard Output";
            output.Description = "Standard output.";
            // SynchronousInputID 0 makes the output asynchronous: rows leave only through buffers
            // the component fills itself, which lets it hold every row until end of rowset before
            // writing anything.
            output.SynchronousInputID = 0;
        }

        /// <summary>
        /// Creates the twelve custom properties that the rest of the class reads by name. The three
        /// OutputTo flags and Threshold are marked CPET_NOTIFY and so accept property expressions;
        /// the other eight are marked CPET_NONE.
        /// </summary>
        private void AddUserProperties()
        {
            _idtsServiceUrl = base.ComponentMetaData.CustomPropertyCollection.New();
            _idtsServiceUrl.Name = "ServiceUrl";
            _idtsServiceUrl.Description = "ServiceUrl";
            _idtsServiceUrl.ExpressionType = DTSCustomPropertyExpressionType.CPET_NONE;

            // The default matches the initial value of batchValidationMaxRows, so a package that
            // never sets this property batches the same way whether or not the value is copied.
            _idtsBatchSize = base.ComponentMetaData.CustomPropertyCollection.New();
            _idtsBatchSize.Name = "BatchSize";
            _idtsBatchSize.Description = "BatchSize";
            _idtsBatchSize.ExpressionType = DTSCustomPropertyExpressionType.CPET_NONE;
            _idtsBatchSize.Value = 10_000;

            _idtsParallelExecs = base.ComponentMetaData.CustomPropertyCollection.New();
            // PreExecute reads this property by the same string, so the two strings must change
            // together.
            _idtsParallelExecs.Name = "NumberParrallelExecutions";
            _idtsParallelExecs.Description = "NumberParrallelExecutions";
            _idtsParallelExecs.ExpressionType = DTSCustomPropertyExpressionType.CPET_NONE;
            _idtsParallelExecs.Value = 5;

            // Sent as the api-key header on every service request, including the knowledge base
            // and domain lookups.
            _idtsServiceApiKey = base.ComponentMetaData.CustomPropertyCollection.New();
            _idtsServiceApiKey.Name = "ServiceApiKey";
            _idtsServiceApiKey.Description = "ServiceApiKey";
            _idtsServiceApiKey.ExpressionType = DTSCustomPropertyExpressionType.CPET_NONE;

            _idtsKnowledgeBase = base.ComponentMetaData.CustomPropertyCollection.New();
            _idtsKnowledgeBase.Name = "KnowledgeBase";
            _idtsKnowledgeBase.Description = "KnowledgeBase";
            _idtsKnowledgeBase.ExpressionType = DTSCustomPropertyExpressionType.CPET_NONE;

            _idtsOutputToError = base.ComponentMetaData.CustomPropertyCollection.New();
            _idtsOutputToError.Name = "OutputToError";
            _idtsOutputToError.Description = "OutputToError";
            _idtsOutputToError.ExpressionType = DTSCustomPropertyExpressionType.CPET_NOTIFY;
            // The bool type converter makes the property grid offer true and false for this flag;
            // Convert.ToBoolean reads it back in ReinitializeMetaData, Validate and PreExecute.
            _idtsOutputToError.TypeConverter = typeof(bool).AssemblyQualifiedName;
            _idtsOutputToError.Value = false;

            _idtsOutputToInvalid = base.ComponentMetaData.CustomPropertyCollection.New();
            _idtsOutputToInvalid.Name = "OutputToInvalid";
            _idtsOutputToInvalid.Description = "OutputToInvalid";
            _idtsOutputToInvalid.ExpressionType = DTSCustomPropertyExpressionType.CPET_NOTIFY;
            _idtsOutputToInvalid.TypeConverter = typeof(bool).AssemblyQualifiedName;
            _idtsOutputToInvalid.Value = false;

            _idtsOutputToNew = base.ComponentMetaData.CustomPropertyCollection.New();
            _idtsOutputToNew.Name = "OutputToNew";
            _idtsOutputToNew.Description = "OutputToNew";
            _idtsOutputToNew.ExpressionType = DTSCustomPropertyExpressionType.CPET_NOTIFY;
            _idtsOutputToNew.TypeConverter = typeof(bool).AssemblyQualifiedName;
            _idtsOutputToNew.Value = false;

            // Run name that GetServiceBatchValidationResultAsync URL-encodes into the run query
            // parameter of each simple-domain request.
            _idtsRun = base.ComponentMetaData.CustomPropertyCollection.New();
            _idtsRun.Name = "Run";
            _idtsRun.Description = "Run";
            _idtsRun.ExpressionType = DTSCustomPropertyExpressionType.CPET_NONE;

            _idtsThreshold = base.ComponentMetaData.CustomPropertyCollection.New();
            _idtsThreshold.Name = "Threshold";
            _idtsThreshold.Description = "Threshold";
            _idtsThreshold.ExpressionType = DTSCustomPropertyExpressionType.CPET_NOTIFY;

            // Parsed by CalculateMappedData; _mappedValues describes the entry layout. Every entry
            // needs all four '|' parts, because PreExecute indexes up to the fourth one.
            _idtsMappingValues = base.ComponentMetaData.CustomPropertyCollection.New();
            _idtsMappingValues.Name = "MappingValues";
            _idtsMappingValues.Description = "MappingValues";
            _idtsMappingValues.ExpressionType = DTSCustomPropertyExpressionType.CPET_NONE;

            // Every ';'-separated entry needs at least three '|' parts, since
            // ReinitializeMetaData, PreExecute and Validate all read the third part as the alias.
            _idtsOutputColumnValues = base.ComponentMetaData.CustomPropertyCollection.New();
            _idtsOutputColumnValues.Name = "OutputColumnValues";
            _idtsOutputColumnValues.Description = "OutputColumnValues";
            _idtsOutputColumnValues.ExpressionType = DTSCustomPropertyExpressionType.CPET_NONE;
        }

        /// <summary>
        /// Rebuilds the output metadata after Validate asks for it or an input is attached. First
        /// each optional output is created or removed to match its OutputTo property; then every
        /// present output is emptied and refilled with one column per upstream column followed by
        /// one column per distinct alias. The alias list comes from _mappedOutputColumns as last
        /// parsed by Validate or PreExecute, so while that field is still null no alias columns are
        /// added.
        /// </summary>
        public override void ReinitializeMetaData()
        {
            // Add Error Output
            try
            {
                // After this try and catch the flag is true only if the output exists and
                // OutputToError is set: it is raised first and lowered when the output gets
                // removed.
                _isErrorOutputPresent = true;
                // Looking up an absent name throws, so the catch block below is the path taken
                // when the output does not exist yet.
                IDTSOutput100 output = ComponentMetaData.OutputCollection["Error Output"];
                if (!Convert.ToBoolean(ComponentMetaData.CustomPropertyCollection["OutputToError"].Value))
                {
                    ComponentMetaData.OutputCollection.RemoveObjectByID(output.ID);
                    _isErrorOutputPresent = false;
                }
            }
            catch (Exception ex)
            {
                // Reached when the output is absent. It is created only if OutputToError is set;
                // otherwise the flag stays false. The exception itself is discarded.
                _isErrorOutputPresent = false;
                if (Convert.ToBoolean(ComponentMetaData.CustomPropertyCollection["OutputToError"].Value))
                {
                    IDTSOutput100 output = ComponentMetaData.OutputCollection.New();
                    output.Name = "Error Output";
                    output.Description = "Error.";
                    // SynchronousInputID 0 keeps this output asynchronous like the standard
                    // output, because FillOutputBuffer adds its rows independently of the other
                    // outputs.
                    output.SynchronousInputID = 0;
                    _isErrorOutputPresent = true;
                }
            }

            // Add Invalid Output
            try
            {
                // Same create-or-remove logic as for the error output, driven by OutputToInvalid.
                _isInvalidOutputPresent = true;
                IDTSOutput100 output = ComponentMetaData.OutputCollection["Invalid Output"];
                if (!Convert.ToBoolean(ComponentMetaData.CustomPropertyCollection["OutputToInvalid"].Value))
                {
                    ComponentMetaData.OutputCollection.RemoveObjectByID(output.ID);
                    _isInvalidOutputPresent = false;
                }
            }
            catch (Exception ex)
            {
                _isInvalidOutputPresent = false;
                if (Convert.ToBoolean(ComponentMetaData.CustomPropertyCollection["OutputToInvalid"].Value))
                {
                    IDTSOutput100 output = ComponentMetaData.OutputCollection.New();
                    output.Name = "Invalid Output";
                    output.Description = "Invalid.";
                    output.SynchronousInputID = 0;
                    _isInvalidOutputPresent = true;
                }
            }

            // Add New Output
            try
            {
                // Same create-or-remove logic again, driven by OutputToNew.
                _isNewOutputPresent = true;
                IDTSOutput100 output = ComponentMetaData.OutputCollection["New Output"];
                if (!Convert.ToBoolean(ComponentMetaData.CustomPropertyCollection["OutputToNew"].Value))
                {
                    ComponentMetaData.OutputCollection.RemoveObjectByID(output.ID);
                    _isNewOutputPresent = false;
                }
            }
            catch (Exception ex)
            {
                _isNewOutputPresent = false;
                if (Convert.ToBoolean(ComponentMetaData.CustomPropertyCollection["OutputToNew"].Value))
                {
                    IDTSOutput100 output = ComponentMetaData.OutputCollection.New();
                    output.Name = "New Output";
                    output.Description = "New.";
                    output.SynchronousInputID = 0;
                    _isNewOutputPresent = true;
                }
            }

            // Must have at least 1 input
            if (ComponentMetaData.InputCollection.Count > 0)
            {
                // Only the first input is used; ProvideComponentProperties creates exactly one and
                // InsertInput refuses to add more.
                IDTSInput100 input = ComponentMetaData.InputCollection[0];
                IDTSVirtualInput100 vInput = input.GetVirtualInput();

                // Clean up the output columns and external metadata columns
                IDTSOutput100 output = ComponentMetaData.OutputCollection[0];
                // Index 0 is taken to be the standard output, since it is created first and the
                // optional outputs are only added after it. Clearing both column collections lets
                // the loop below rebuild them from scratch, so no column from an earlier upstream
                // layout survives.
                output.OutputColumnCollection.RemoveAll();
                output.ExternalMetadataColumnCollection.RemoveAll();
                output.IsSorted = false;
                // The optional outputs are emptied the same way so that all outputs are refilled
                // in step and end up with identical column order.
                if (_isErrorOutputPresent)
                {
                    IDTSOutput100 errorOutput = ComponentMetaData.OutputCollection["Error Output"];
                    errorOutput.OutputColumnCollection.RemoveAll();
                    errorOutput.ExternalMetadataColumnCollection.RemoveAll();
                    errorOutput.IsSorted = false;
                }
                if (_isInvalidOutputPresent)
                {
                    IDTSOutput100 invalidOutput = ComponentMetaData.OutputCollection["Invalid Output"];
                    invalidOutput.OutputColumnCollection.RemoveAll();
                    invalidOutput.ExternalMetadataColumnCollection.RemoveAll();
                    invalidOutput.IsSorted = false;
                }
                if (_isNewOutputPresent)
                {
                    IDTSOutput100 newOutput = ComponentMetaData.OutputCollection["New Output"];
                    newOutput.OutputColumnCollection.RemoveAll();
                    newOutput.ExternalMetadataColumnCollection.RemoveAll();
                    newOutput.IsSorted = false;
                }

                // Add an output column with the same data type and attributes for each input column
                try
                {
                    // Each upstream column gets a copy on every present output, in the same
                    // sequence. Example: upstream columns Id and Name with the error output
                    // present yield Id and Name on both the standard and the error output, each
                    // linked to a matching external metadata column.
                    foreach (IDTSVirtualInputColumn100 vInputColumn in vInput.VirtualInputColumnCollection)
                    {
                        // Create the output column based on the virtual input column
                        IDTSOutputColumn100 outputColumn = BuildColumn(output, vInputColumn);
                        // The external metadata column mirrors the output column's type, length,
                        // precision and scale; Validate compares the two to detect drift.
                        CreateExternalMetaDataColumn(output.ExternalMetadataColumnCollection, outputColumn);

                        // If the error output is configured, add columns to it
                        if (_isErrorOutputPresent)
                        {
                            IDTSOutput100 eOutput = ComponentMetaData.OutputCollection["Error Output"];
                            IDTSOutputColumn100 eOutputColumn = BuildColumn(eOutput, vInputColumn);
                            CreateExternalMetaDataColumn(eOutput.ExternalMetadataColumnCollection, eOutputColumn);
                        }

                        // If the invalid output is configured, add columns to it
                        if (_isInvalidOutputPresent)
                        {
                            IDTSOutput100 iOutput = ComponentMetaData.OutputCollection["Invalid Output"];
                            IDTSOutputColumn100 iOutputColumn = BuildColumn(iOutput, vInputColumn);
                            CreateExternalMetaDataColumn(iOutput.ExternalMetadataColumnCollection, iOutputColumn);
                        }

                        // If the new output is configured, add columns to it
                        if (_isNewOutputPresent)
                        {
                            IDTSOutput100 nOutput = ComponentMetaData.OutputCollection["New Output"];
                            IDTSOutputColumn100 nOutputColumn = BuildColumn(nOutput, vInputColumn);
                            CreateExternalMetaDataColumn(nOutput.ExternalMetadataColumnCollection, nOutputColumn);
                        }

                        // Mark every input column as read-only
                        vInput.SetUsageType(vInputColumn.LineageID, DTSUsageType.UT_READONLY);
                    }

                    // Add custom output columns
                    if (null != _mappedOutputColumns)
                    {
                        // Alias columns are appended after the copied input columns, so on every
                        // output the input columns come first and the aliases follow in entry
                        // order.
                        IDTSOutput100 outputMain = ComponentMetaData.OutputCollection[0];
                        foreach (var item in _mappedOutputColumns)
                        {
                            // Entries are Domain|Output|OutputAlias. Only the result kind and the
                            // alias matter here; PreExecute uses the domain part later.
                            var columnOutput = item.Split('|')[1];
                            var currentOutputAlias = item.Split('|')[2];
                            // Counts the standard output's external metadata columns that already
                            // carry this alias. Both the copied input columns and columns made for
                            // earlier entries are in that collection.
                            var ColumnAlreadyExists = outputMain.ExternalMetadataColumnCollection.Cast<IDTSExternalMetadataColumn100>()
                                                        .Where(a => a.Name == currentOutputAlias)
                                                        .Select(a => a.Name).Count();
                            // An alias that already exists is skipped, so several entries sharing
                            // one alias produce a single column typed by the first entry. Example:
                            // A|StatusText|S followed by B|IsValid|S gives one string column S. An
                            // alias equal to an input column name is skipped for the same reason.
                            if (ColumnAlreadyExists > 0)
                            {
                                continue;
                            }

                            // The result kind picks the column type: ValidatedValue, StatusText,
                            // ValidationStatusText, OutputValue and Description become
                            // 255-character Unicode strings, the three id kinds become 8-byte
                            // integers, Threshold becomes numeric, and IsValid becomes boolean.
                            // Each case adds the same column to every present optional output as
                            // well.
                            switch (columnOutput)
                            {
                                case "ValidatedValue":
                                    IDTSOutputColumn100 outputColumnValidatedValue = BuildColumn(outputMain, currentOutputAlias, DataType.DT_WSTR, 255, 0, 0, 0, "");
                                    CreateExternalMetaDataColumn(outputMain.ExternalMetadataColumnCollection, outputColumnValidatedValue);
                                    if (_isErrorOutputPresent)
                                    {
                                        IDTSOutput100 errorOutput = ComponentMetaData.OutputCollection["Error Output"];
                                        IDTSOutputColumn100 errorOutputColumn = BuildColumn(errorOutput, currentOutputAlias, DataType.DT_WSTR, 255, 0, 0, 0, "");
                                        CreateExternalMetaDataColumn(errorOutput.ExternalMetadataColumnCollection, errorOutputColumn);
                                    }
                                    if (_isInvalidOutputPresent)
                                    {
                                        IDTSOutput100 invalidOutput = ComponentMetaData.OutputCollection["Invalid Output"];
                                        IDTSOutputColumn100 errorOutputColumn = BuildColumn(invalidOutput, currentOutputAlias, DataType.DT_WSTR, 255, 0, 0, 0, "");
                                        CreateExternalMetaDataColumn(invalidOutput.ExternalMetadataColumnCollection, errorOutputColumn);
                                    }
                                    if (_isNewOutputPresent)
                                    {
                                        IDTSOutput100 newOutput = ComponentMetaData.OutputCollection["New Output"];
                                        IDTSOutputColumn100 errorOutputColumn = BuildColumn(newOutput, currentOutputAlias, DataType.DT_WSTR, 255, 0, 0, 0, "");
                                        CreateExternalMetaDataColumn(newOutput.ExternalMetadataColumnCollection, errorOutputColumn);
                                    }
                                    break;
                                case "ValidatedValueId":
                                    IDTSOutputColumn100 outputColumnValidatedValueId = BuildColumn(outputMain, currentOutputAlias, DataType.DT_I8, 0, 0, 0, 0, "");
                                    CreateExternalMetaDataColumn(outputMain.ExternalMetadataColumnCollection, outputColumnValidatedValueId);
                                    if (_isErrorOutputPresent)
                                    {
                                        IDTSOutput100 errorOutput = ComponentMetaData.OutputCollection["Error Output"];
                                        IDTSOutputColumn100 errorOutputColumn = BuildColumn(errorOutput, currentOutputAlias, DataType.DT_I8, 0, 0, 0, 0, "");
                                        CreateExternalMetaDataColumn(errorOutput.ExternalMetadataColumnCollection, errorOutputColumn);
                                    }
                                    if (_isInvalidOutputPresent)
                                    {
                                        IDTSOutput100 invalidOutput = ComponentMetaData.OutputCollection["Invalid Output"];
                                        IDTSOutputColumn100 errorOutputColumn = BuildColumn(invalidOutput, currentOutputAlias, DataType.DT_I8, 0, 0, 0, 0, "");
                                        CreateExternalMetaDataColumn(invalidOutput.ExternalMetadataColumnCollection, errorOutputColumn);
                                    }
                                    if (_isNewOutputPresent)
                                    {
                                        IDTSOutput100 newOutput = ComponentMetaData.OutputCollection["New Output"];
                                        IDTSOutputColumn100 errorOutputColumn = BuildColumn(newOutput, currentOutputAlias, DataType.DT_I8, 0, 0, 0, 0, "");
                                        CreateExternalMetaDataColumn(newOutput.ExternalMetadataColumnCollection, errorOutputColumn);
                                    }
                                    break;
                                case "Threshold":
                                    // BuildColumn takes length, precision, scale and code page in
                                    // that order, so 0, 18, 2, 0 means no length, precision 18 and
                                    // scale 2.
                                    IDTSOutputColumn100 outputColumnThreshold = BuildColumn(outputMain, currentOutputAlias, DataType.DT_NUMERIC, 0, 18, 2, 0, "");
                                    CreateExternalMetaDataColumn(outputMain.ExternalMetadataColumnCollection, outputColumnThreshold);
                                    if (_isErrorOutputPresent)
                                    {
                                        IDTSOutput100 errorOutput = ComponentMetaData.OutputCollection["Error Output"];
                                        IDTSOutputColumn100 errorOutputColumn = BuildColumn(errorOutput, currentOutputAlias, DataType.DT_NUMERIC, 0, 18, 2, 0, "");
                                        CreateExternalMetaDataColumn(errorOutput.ExternalMetadataColumnCollection, errorOutputColumn);
                                    }
                                    if (_isInvalidOutputPresent)
                                    {
                                        IDTSOutput100 invalidOutput = ComponentMetaData.OutputCollection["Invalid Output"];
                                        IDTSOutputColumn100 errorOutputColumn = BuildColumn(invalidOutput, currentOutputAlias, DataType.DT_NUMERIC, 0, 18, 2, 0, "");
                                        CreateExternalMetaDataColumn(invalidOutput.ExternalMetadataColumnCollection, errorOutputColumn);
                                    }
                                    if (_isNewOutputPresent)
                                    {
                                        IDTSOutput100 newOutput = ComponentMetaData.OutputCollection["New Output"];
                                        IDTSOutputColumn100 errorOutputColumn = BuildColumn(newOutput, currentOutputAlias, DataType.DT_NUMERIC, 0, 18, 2, 0, "");
                                        CreateExternalMetaDataColumn(newOutput.ExternalMetadataColumnCollection, errorOutputColumn);
                                    }
                                    break;
                                case "StatusId":
                                    IDTSOutputColumn100 outputColumnStatusId = BuildColumn(outputMain, currentOutputAlias, DataType.DT_I8, 0, 0, 0, 0, "");
                                    CreateExternalMetaDataColumn(outputMain.ExternalMetadataColumnCollection, outputColumnStatusId);
                                    if (_isErrorOutputPresent)
                                    {
                                        IDTSOutput100 errorOutput = ComponentMetaData.OutputCollection["Error Output"];
                                        IDTSOutputColumn100 errorOutputColumn = BuildColumn(errorOutput, currentOutputAlias, DataType.DT_I8, 0, 0, 0, 0, "");
                                        CreateExternalMetaDataColumn(errorOutput.ExternalMetadataColumnCollection, errorOutputColumn);
                                    }
                                    if (_isInvalidOutputPresent)
                                    {
                                        IDTSOutput100 invalidOutput = ComponentMetaData.OutputCollection["Invalid Output"];
                                        IDTSOutputColumn100 errorOutputColumn = BuildColumn(invalidOutput, currentOutputAlias, DataType.DT_I8, 0, 0, 0, 0, "");
                                        CreateExternalMetaDataColumn(invalidOutput.ExternalMetadataColumnCollection, errorOutputColumn);
                                    }
                                    if (_isNewOutputPresent)
                                    {
                                        IDTSOutput100 newOutput = ComponentMetaData.OutputCollection["New Output"];
                                        IDTSOutputColumn100 errorOutputColumn = BuildColumn(newOutput, currentOutputAlias, DataType.DT_I8, 0, 0, 0, 0, "");
                                        CreateExternalMetaDataColumn(newOutput.ExternalMetadataColumnCollection, errorOutputColumn);
                                    }
                                    break;
                                case "StatusText":
                                    IDTSOutputColumn100 outputColumnStatusText = BuildColumn(outputMain, currentOutputAlias, DataType.DT_WSTR, 255, 0, 0, 0, "");
                                    CreateExternalMetaDataColumn(outputMain.ExternalMetadataColumnCollection, outputColumnStatusText);
                                    if (_isErrorOutputPresent)
                                    {
                                        IDTSOutput100 errorOutput = ComponentMetaData.OutputCollection["Error Output"];
                                        IDTSOutputColumn100 errorOutputColumn = BuildColumn(errorOutput, currentOutputAlias, DataType.DT_WSTR, 255, 0, 0, 0, "");
                                        CreateExternalMetaDataColumn(errorOutput.ExternalMetadataColumnCollection, errorOutputColumn);
                                    }
                                    if (_isInvalidOutputPresent)
                                    {
                                        IDTSOutput100 invalidOutput = ComponentMetaData.OutputCollection["Invalid Output"];
                                        IDTSOutputColumn100 errorOutputColumn = BuildColumn(invalidOutput, currentOutputAlias, DataType.DT_WSTR, 255, 0, 0, 0, "");
                                        CreateExternalMetaDataColumn(invalidOutput.ExternalMetadataColumnCollection, errorOutputColumn);
                                    }
                                    if (_isNewOutputPresent)
                                    {
                                        IDTSOutput100 newOutput = ComponentMetaData.OutputCollection["New Output"];
                                        IDTSOutputColumn100 errorOutputColumn = BuildColumn(newOutput, currentOutputAlias, DataType.DT_WSTR, 255, 0, 0, 0, "");
                                        CreateExternalMetaDataColumn(newOutput.ExternalMetadataColumnCollection, errorOutputColumn);
                                    }
                                    break;
                                case "ValidationStatusId":
                                    IDTSOutputColumn100 outputColumnValidationStatusId = BuildColumn(outputMain, currentOutputAlias, DataType.DT_I8, 0, 0, 0, 0, "");
                                    CreateExternalMetaDataColumn(outputMain.ExternalMetadataColumnCollection, outputColumnValidationStatusId);
                                    if (_isErrorOutputPresent)
                                    {
                                        IDTSOutput100 errorOutput = ComponentMetaData.OutputCollection["Error Output"];
                                        IDTSOutputColumn100 errorOutputColumn = BuildColumn(errorOutput, currentOutputAlias, DataType.DT_I8, 0, 0, 0, 0, "");
                                        CreateExternalMetaDataColumn(errorOutput.ExternalMetadataColumnCollection, errorOutputColumn);
                                    }
                                    if (_isInvalidOutputPresent)
                                    {
                                        IDTSOutput100 invalidOutput = ComponentMetaData.OutputCollection["Invalid Output"];
                                        IDTSOutputColumn100 errorOutputColumn = BuildColumn(invalidOutput, currentOutputAlias, DataType.DT_I8, 0, 0, 0, 0, "");
                                        CreateExternalMetaDataColumn(invalidOutput.ExternalMetadataColumnCollection, errorOutputColumn);
                                    }
                                    if (_isNewOutputPresent)
                                    {
                                        IDTSOutput100 newOutput = ComponentMetaData.OutputCollection["New Output"];
                                        IDTSOutputColumn100 errorOutputColumn = BuildColumn(newOutput, currentOutputAlias, DataType.DT_I8, 0, 0, 0, 0, "");
                                        CreateExternalMetaDataColumn(newOutput.ExternalMetadataColumnCollection, errorOutputColumn);
                                    }
                                    break;
                                case "ValidationStatusText":
                                    IDTSOutputColumn100 outputColumnValidationStatusText = BuildColumn(outputMain, currentOutputAlias, DataType.DT_WSTR, 255, 0, 0, 0, "");
                                    CreateExternalMetaDataColumn(outputMain.ExternalMetadataColumnCollection, outputColumnValidationStatusText);
                                    if (_isErrorOutputPresent)
                                    {
                                        IDTSOutput100 errorOutput = ComponentMetaData.OutputCollection["Error Output"];
                                        IDTSOutputColumn100 errorOutputColumn = BuildColumn(errorOutput, currentOutputAlias, DataType.DT_WSTR, 255, 0, 0, 0, "");
                                        CreateExternalMetaDataColumn(errorOutput.ExternalMetadataColumnCollection, errorOutputColumn);
                                    }
                                    if (_isInvalidOutputPresent)
                                    {
                                        IDTSOutput100 invalidOutput = ComponentMetaData.OutputCollection["Invalid Output"];
                                        IDTSOutputColumn100 errorOutputColumn = BuildColumn(invalidOutput, currentOutputAlias, DataType.DT_WSTR, 255, 0, 0, 0, "");
                                        CreateExternalMetaDataColumn(invalidOutput.ExternalMetadataColumnCollection, errorOutputColumn);
                                    }
                                    if (_isNewOutputPresent)
                                    {
                                        IDTSOutput100 newOutput = ComponentMetaData.OutputCollection["New Output"];
                                        IDTSOutputColumn100 errorOutputColumn = BuildColumn(newOutput, currentOutputAlias, DataType.DT_WSTR, 255, 0, 0, 0, "");
                                        CreateExternalMetaDataColumn(newOutput.ExternalMetadataColumnCollection, errorOutputColumn);
                                    }
                                    break;
                                case "OutputValue":
                                    IDTSOutputColumn100 outputColumnOutputValue = BuildColumn(outputMain, currentOutputAlias, DataType.DT_WSTR, 255, 0, 0, 0, "");
                                    CreateExternalMetaDataColumn(outputMain.ExternalMetadataColumnCollection, outputColumnOutputValue);
                                    if (_isErrorOutputPresent)
                                    {
                                        IDTSOutput100 errorOutput = ComponentMetaData.OutputCollection["Error Output"];
                                        IDTSOutputColumn100 errorOutputColumn = BuildColumn(errorOutput, currentOutputAlias, DataType.DT_WSTR, 255, 0, 0, 0, "");
                                        CreateExternalMetaDataColumn(errorOutput.ExternalMetadataColumnCollection, errorOutputColumn);
                                    }
                                    if (_isInvalidOutputPresent)
                                    {
                                        IDTSOutput100 invalidOutput = ComponentMetaData.OutputCollection["Invalid Output"];
                                        IDTSOutputColumn100 errorOutputColumn = BuildColumn(invalidOutput, currentOutputAlias, DataType.DT_WSTR, 255, 0, 0, 0, "");
                                        CreateExternalMetaDataColumn(invalidOutput.ExternalMetadataColumnCollection, errorOutputColumn);
                                    }
                                    if (_isNewOutputPresent)
                                    {
                                        IDTSOutput100 newOutput = ComponentMetaData.OutputCollection["New Output"];
                                        IDTSOutputColumn100 errorOutputColumn = BuildColumn(newOutput, currentOutputAlias, DataType.DT_WSTR, 255, 0, 0, 0, "");
                                        CreateExternalMetaDataColumn(newOutput.ExternalMetadataColumnCollection, errorOutputColumn);
                                    }
                                    break;
                                case "Description":
                                    IDTSOutputColumn100 outputColumnDescription = BuildColumn(outputMain, currentOutputAlias, DataType.DT_WSTR, 255, 0, 0, 0, "");
                                    CreateExternalMetaDataColumn(outputMain.ExternalMetadataColumnCollection, outputColumnDescription);
                                    if (_isErrorOutputPresent)
                                    {
                                        IDTSOutput100 errorOutput = ComponentMetaData.OutputCollection["Error Output"];
                                        IDTSOutputColumn100 errorOutputColumn = BuildColumn(errorOutput, currentOutputAlias, DataType.DT_WSTR, 255, 0, 0, 0, "");
                                        CreateExternalMetaDataColumn(errorOutput.ExternalMetadataColumnCollection, errorOutputColumn);
                                    }
                                    if (_isInvalidOutputPresent)
                                    {
                                        IDTSOutput100 invalidOutput = ComponentMetaData.OutputCollection["Invalid Output"];
                                        IDTSOutputColumn100 errorOutputColumn = BuildColumn(invalidOutput, currentOutputAlias, DataType.DT_WSTR, 255, 0, 0, 0, "");
                                        CreateExternalMetaDataColumn(invalidOutput.ExternalMetadataColumnCollection, errorOutputColumn);
                                    }
                                    if (_isNewOutputPresent)
                                    {
                                        IDTSOutput100 newOutput = ComponentMetaData.OutputCollection["New Output"];
                                        IDTSOutputColumn100 errorOutputColumn = BuildColumn(newOutput, currentOutputAlias, DataType.DT_WSTR, 255, 0, 0, 0, "");
                                        CreateExternalMetaDataColumn(newOutput.ExternalMetadataColumnCollection, errorOutputColumn);
                                    }
                                    break;
                                case "IsValid":
                                    IDTSOutputColumn100 outputColumnIsValid = BuildColumn(outputMain, currentOutputAlias, DataType.DT_BOOL, 0, 0, 0, 0, "");
                                    CreateExternalMetaDataColumn(outputMain.ExternalMetadataColumnCollection, outputColumnIsValid);
                                    if (_isErrorOutputPresent)
                                    {
                                        IDTSOutput100 errorOutput = ComponentMetaData.OutputCollection["Error Output"];
                                        IDTSOutputColumn100 errorOutputColumn = BuildColumn(errorOutput, currentOutputAlias, DataType.DT_BOOL, 0, 0, 0, 0, "");
                                        CreateExternalMetaDataColumn(errorOutput.ExternalMetadataColumnCollection, errorOutputColumn);
                                    }
                                    if (_isInvalidOutputPresent)
                                    {
                                        IDTSOutput100 invalidOutput = ComponentMetaData.OutputCollection["Invalid Output"];
                                        IDTSOutputColumn100 errorOutputColumn = BuildColumn(invalidOutput, currentOutputAlias, DataType.DT_BOOL, 0, 0, 0, 0, "");
                                        CreateExternalMetaDataColumn(invalidOutput.ExternalMetadataColumnCollection, errorOutputColumn);
                                    }
                                    if (_isNewOutputPresent)
                                    {
                                        IDTSOutput100 newOutput = ComponentMetaData.OutputCollection["New Output"];
                                        IDTSOutputColumn100 errorOutputColumn = BuildColumn(newOutput, currentOutputAlias, DataType.DT_BOOL, 0, 0, 0, 0, "");
                                        CreateExternalMetaDataColumn(newOutput.ExternalMetadataColumnCollection, errorOutputColumn);
                                    }
                                    break;
                                // A kind not listed above adds no column for its alias.
                                default:
                                    break;
                            }

                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure while building columns is reported as a component error, and the
                    // method still goes on to the base call, keeping whatever columns were added
                    // up to that point.
                    this.InternalFireError(ex.Message);
                }
            }

            base.ReinitializeMetaData();
        }

        /// <summary>
        /// Runs once before rows arrive. It copies the custom properties into fields, maps every
        /// input and output column to its buffer position, gives tmpBufferTable the standard
        /// output's columns, resolves the knowledge base and domain ids with blocking service
        /// calls, and turns the mapping strings into models and routing lists. Everything
        /// ProcessInput and the validation methods rely on is prepared here.
        /// </summary>
        public override void PreExecute()
        {
            // Each property is copied only when it has a value, so an unset one leaves the field's
            // initial value in place, for example 10,000 rows per batch and five parallel
            // requests.
            if (this.ComponentMetaData.CustomPropertyCollection["ServiceUrl"].Value != null)
            {
                _serviceUrl = this.ComponentMetaData.CustomPropertyCollection["ServiceUrl"].Value.ToString();
            }
            if (this.ComponentMetaData.CustomPropertyCollection["BatchSize"].Value != null)
            {
                batchValidationMaxRows = Convert.ToInt32(this.ComponentMetaData.CustomPropertyCollection["BatchSize"].Value);
            }
            if (this.ComponentMetaData.CustomPropertyCollection["NumberParrallelExecutions"].Value != null)
            {
                _numberParallelExecutions = Convert.ToInt32(this.ComponentMetaData.CustomPropertyCollection["NumberParrallelExecutions"].Value);
            }
            if (this.ComponentMetaData.CustomPropertyCollection["ServiceApiKey"].Value != null)
            {
                _serviceApiKey = this.ComponentMetaData.CustomPropertyCollection["ServiceApiKey"].Value.ToString();
            }
            if (this.ComponentMetaData.CustomPropertyCollection["KnowledgeBase"].Value != null)
            {
                _knowledgeBase = this.ComponentMetaData.CustomPropertyCollection["KnowledgeBase"].Value.ToString();
            }
            // Convert.ToBoolean turns a null value into false, so an unset flag disables routing
            // to that output.
            _isOutputToError = Convert.ToBoolean(this.ComponentMetaData.CustomPropertyCollection["OutputToError"].Value);
            _isOutputToInvalid = Convert.ToBoolean(this.ComponentMetaData.CustomPropertyCollection["OutputToInvalid"].Value);
            _isOutputToNew = Convert.ToBoolean(this.ComponentMetaData.CustomPropertyCollection["OutputToNew"].Value);
            if (this.ComponentMetaData.CustomPropertyCollection["Run"].Value != null)
            {
                _runName = this.ComponentMetaData.CustomPropertyCollection["Run"].Value.ToString();
            }
            if (this.ComponentMetaData.CustomPropertyCollection["Threshold"].Value != null)
            {
                // The value passes through ToString before Convert.ToInt32, so a non-numeric text
                // makes PreExecute throw here.
                _threshold = Convert.ToInt32(this.ComponentMetaData.CustomPropertyCollection["Threshold"].Value.ToString());
            }

            // Besides the count, this call runs CalculateMappedData, which fills _mappedValues and
            // _mappedOutputColumns; the parsing blocks further down depend on it running first.
            _additionalColumnCount = GetAdditionalOutputColumnCount();

            // inputColumnBufferIndexes[x] is where input column x lives in the incoming buffer;
            // AddBufferRowsToTable copies that cell into table column x.
            IDTSInput100 input = ComponentMetaData.InputCollection[0];
            inputColumnBufferIndexes = new int[input.InputColumnCollection.Count];
            for (int x = 0; x < input.InputColumnCollection.Count; x++)
            {
                inputColumnBufferIndexes[x] = this.BufferManager.FindColumnByLineageID(input.Buffer, input.InputColumnCollection[x].LineageID);
            }

            // The table gets one column per standard output column, named after it and typed
            // through GetColumnType. Table column x therefore lines up with standard output column
            // x and, because every output was built in the same order, with column x of each
            // optional output too.
            IDTSOutput100 sOutput = ComponentMetaData.OutputCollection[0];
            standardOutputColumnBufferIndexes = new int[sOutput.OutputColumnCollection.Count];
            for (int x = 0; x < sOutput.OutputColumnCollection.Count; x++)
            {
                standardOutputColumnBufferIndexes[x] = this.BufferManager.FindColumnByLineageID(sOutput.Buffer, sOutput.OutputColumnCollection[x].LineageID);
                this.tmpBufferTable.Columns.Add(sOutput.OutputColumnCollection[x].Name, GetColumnType(sOutput.OutputColumnCollection[x].DataType));
            }

            // Only present outputs get an index array; FillOutputBuffer reads an array only when
            // the same presence flag is set.
            if (_isErrorOutputPresent)
            {
                IDTSOutput100 errorOutput = ComponentMetaData.OutputCollection["Error Output"];
                errorOutputColumnBufferIndexes = new int[errorOutput.OutputColumnCollection.Count];
                for (int x = 0; x < errorOutput.OutputColumnCollection.Count; x++)
                {
                    errorOutputColumnBufferIndexes[x] = this.BufferManager.FindColumnByLineageID(errorOutput.Buffer, errorOutput.OutputColumnCollection[x].LineageID);
                }
            }
            if (_isInvalidOutputPresent)
            {
                IDTSOutput100 invalidOutput = ComponentMetaData.OutputCollection["Invalid Output"];
                invalidOutputColumnBufferIndexes = new int[invalidOutput.OutputColumnCollection.Count];
                for (int x = 0; x < invalidOutput.OutputColumnCollection.Count; x++)
                {
                    invalidOutputColumnBufferIndexes[x] = this.BufferManager.FindColumnByLineageID(invalidOutput.Buffer, invalidOutput.OutputColumnCollection[x].LineageID);
                }
            }
            if (_isNewOutputPresent)
            {
                IDTSOutput100 newOutput = ComponentMetaData.OutputCollection["New Output"];
                newOutputColumnBufferIndexes = new int[newOutput.OutputColumnCollection.Count];
                for (int x = 0; x < newOutput.OutputColumnCollection.Count; x++)
                {
                    newOutputColumnBufferIndexes[x] = this.BufferManager.FindColumnByLineageID(newOutput.Buffer, newOutput.OutputColumnCollection[x].LineageID);
                }
            }

            // Get Service Information
            // 1) Get Knowledgebase Id
            knowledgebaseId = GetServiceKnowledgebaseId(_serviceUrl, _serviceApiKey, _knowledgeBase).Result;

            // 2) process mapped inputs
            // Handling Multiple Column Mappings
            if (null != _mappedValues)
            {
                // Each entry is Input|Domain|CompositeDomain|UseCD, for example
                // City|CityDomain|Address|true mapping input City to CityDomain inside composite
                // Address. Before this loop the knowledge base id was fetched synchronously
                // through .Result, and every domain lookup below places it in the URL.
                foreach (var item in _mappedValues)
                {
                    // UseCD is parsed with Convert.ToBoolean, so the fourth part must read true or
                    // false, in any letter case, or the parse throws.
                    InputMappedColumns.Add(
                        new MappingDataModel
                        {
                            Input = item.Split('|')[0],
                            Domain = item.Split('|')[1],
                            CompositeDomain = item.Split('|')[2],
                            UseCD = Convert.ToBoolean(item.Split('|')[3])
                        }
                    );

                    // Both lookups block through .Result and run for every entry, repeated names
                    // included; the dictionaries keep the first id per name. The composite-domain
                    // lookup runs even when UseCD is false.
                    var inputDomainId = GetServiceDomainId(_serviceUrl, _serviceApiKey, knowledgebaseId, item.Split('|')[1]).Result;
                    if (!InputMappedColumnDomainIds.ContainsKey(item.Split('|')[1]))
                    {
                        InputMappedColumnDomainIds.Add(item.Split('|')[1], inputDomainId);
                    }
                    var inputDomainCompositeId = GetServiceDomainId(_serviceUrl, _serviceApiKey, knowledgebaseId, item.Split('|')[2]).Result;
                    if (!InputMappedColumnCDIds.ContainsKey(item.Split('|')[2]))
                    {
                        InputMappedColumnCDIds.Add(item.Split('|')[2], inputDomainCompositeId);
                    }
                }
            }

            if (null != _mappedOutputColumns)
            {
                // Each Domain|Output|OutputAlias entry becomes an OutputColumnModel, and aliases
                // whose kind is StatusText, ValidationStatusText or IsValid are also collected for
                // routing.
                foreach (var item in _mappedOutputColumns)
                {
                    OutputColumns.Add(new OutputColumnModel
                    {
                        Domain = item.Split('|')[0],
                        Output = item.Split('|')[1],
                        OutputAlias = item.Split('|')[2]
                    });

                    // The kind must match exactly, letter case included, for the alias to be
                    // collected.
                    if(!string.IsNullOrWhiteSpace(item.Split('|')[1]) && item.Split('|')[1] == "StatusText")
                    {
                        StatusTextColumns.Add(item.Split('|')[2]);
                    }
                    if (!string.IsNullOrWhiteSpace(item.Split('|')[1]) && item.Split('|')[1] == "ValidationStatusText")
                    {
                        ValidationStatusTextColumns.Add(item.Split('|')[2]);
                    }
                    if (!string.IsNullOrWhiteSpace(item.Split('|')[1]) && item.Split('|')[1] == "IsValid")
                    {
                        IsValidColumns.Add(item.Split('|')[2]);
                    }
                }

                // OutputColumnNames keeps duplicate aliases while the three routing lists are made
                // distinct; Contains gives the same answer either way.
                OutputColumnNames = OutputColumns.Select(a => a.OutputAlias).ToList();
                StatusTextColumns = StatusTextColumns.Distinct().ToList();
                ValidationStatusTextColumns = ValidationStatusTextColumns.Distinct().ToList();
                IsValidColumns = IsValidColumns.Distinct().ToList();
            }

            base.PreExecute();
        }

        /// <summary>
        /// Called once before processing with the buffers of the component's outputs. The buffers
        /// are kept in fields because rows are written only when ProcessInput reaches end of
        /// rowset.
        /// </summary>
        public override void PrimeOutput(
            int outputs,
            int[] outputIDs,
            PipelineBuffer[] buffers)
        {
            if (buffers == null)
            {
                throw new ArgumentNullException("buffers");
            }

            // outputIDs[x] identifies the output that buffers[x] belongs to; the output's name
            // decides which field receives the buffer, and any other name is ignored.
            for (int x = 0; x < outputIDs.Length; x++)
            {
                switch (this.ComponentMetaData.OutputCollection.GetObjectByID(outputIDs[x]).Name)
                {
                    case "Standard Output":
                        _standardOutputBufferIndex = x;
                        _standardOutputBuffer = buffers[_standardOutputBufferIndex];
                        break;
                    case "Error Output":
                        _errorOutputBufferIndex = x;
                        _errorOutputBuffer = buffers[_errorOutputBufferIndex];
                        break;
                    case "Invalid Output":
                        _invalidOutputBufferIndex = x;
                        _invalidOutputBuffer = buffers[_invalidOutputBufferIndex];
                        break;
                    case "New Output":
                        _newOutputBufferIndex = x;
                        _newOutputBuffer = buffers[_newOutputBufferIndex];
                        break;
                }
            }

            base.PrimeOutput(outputs, outputIDs, buffers);
        }

        /// <summary>
        /// Receives input buffers one at a time. An ordinary buffer only appends its rows to
        /// tmpBufferTable; the end-of-rowset buffer triggers validation of all collected rows, the
        /// writing of every output and the end-of-rowset signal on each output buffer.
        /// </summary>
        public override void ProcessInput(
        int inputID,
            PipelineBuffer buffer)
        {
            try
            {
                // Nothing reaches an output before the last buffer arrives, so memory use grows
                // with the total number of rows.
                if (!buffer.EndOfRowset)
                {
                    ProcessInput_newBufferTable(inputID, buffer);
                }
                else
                {

                    // End of Rowset
                    ProcessInput_startValidationAsync(); // Process remaining table rows before ending execution

                    // Tell the execution engine we are done processing
                    _standardOutputBuffer?.SetEndOfRowset();
                    // Only outputs that exist in the metadata and are attached downstream got a
                    // buffer in PrimeOutput, so end of rowset is signalled only for those.
                    if (_isErrorOutputPresent)
                    {
                        _errorOutputBuffer?.SetEndOfRowset();
                    }
                    if (_isInvalidOutputPresent)
                    {
                        _invalidOutputBuffer?.SetEndOfRowset();
                    }
                    if (_isNewOutputPresent)
                    {
                        _newOutputBuffer?.SetEndOfRowset();
                    }
                }

                base.ProcessInput(inputID, buffer);
            }
            catch (Exception ex)
            {
                // The failure is reported and handed on, so the engine fails the data flow instead
                // of waiting for an end of rowset.
                this.InternalFireError((ex.InnerException ?? ex).Message);
                throw;
            }
        }

        /// <summary>
        /// Appends the buffer's rows to tmpBufferTable through AddBufferRowsToTable.
        /// </summary>
        private void ProcessInput_newBufferTable(int inputID, PipelineBuffer buffer)
        {
            this.AddBufferRowsToTable(buffer, this.tmpBufferTable);
        }

        /// <summary>
        /// Runs the whole validation synchronously at end of rowset. FillValueDictionaries creates
        /// one value array per simple domain and one row array per composite domain,
        /// BuildValuesForDomain copies each row's mapped values into them, the two validation
        /// passes send batches and write results into tmpBufferTable, and FillOutputBuffer writes
        /// the table out. The Wait calls keep these steps strictly in order.
        /// </summary>
        private void ProcessInput_startValidationAsync()
        {
            // Maps a service domain id to its domain or composite-domain name.
            // FillValueDictionaries fills it, and the validation passes read it back to find the
            // id for a request.
            var MappedDomains = new Dictionary<int, string>();
            var rowCount = tmpBufferTable.Rows.Count;
            var usualDomainValues = new Dictionary<string, string[]>();
            var compositeDomainValues = new List<CompositeDomainMapping>();

            FillValueDictionaries(MappedDomains, rowCount, ref compositeDomainValues, ref usualDomainValues);
            BuildValuesForDomain(compositeDomainValues, MappedDomains, usualDomainValues);


            // -------
            string errorText = string.Empty;
            int startIdx = 0;
            // The batch size is capped at the row count. Example: 25,000 rows and a batch of
            // 10,000 give stopIdx 10,000 and loopCount 3; 4,000 rows give stopIdx 4,000 and
            // loopCount 1.
            int stopIdx = batchValidationMaxRows > rowCount ? rowCount : batchValidationMaxRows;
            int loopCount = (int)Math.Ceiling((double)rowCount / stopIdx);
            // take ends up equal to stopIdx and is the batch size handed to the composite pass.
            int take = batchValidationMaxRows > rowCount ? rowCount : batchValidationMaxRows; // Take stopIdx - startIdx + 1 values from array

            // startIdx and stopIdx only seed the simple-domain pass, which recomputes both for
            // every batch.
            var t1 = ValidateDomainAsync(usualDomainValues, loopCount, startIdx, stopIdx, rowCount, MappedDomains, errorText);
            // Blocks until every simple-domain batch has been sent and written, so the composite
            // pass starts only afterwards and its writes come after these.
            t1.Wait();



            // Recomputes the same two values as above; batchValidationMaxRows and rowCount have
            // not changed in between.
            stopIdx = batchValidationMaxRows > rowCount ? rowCount : batchValidationMaxRows;
            loopCount = (int)Math.Ceiling((double)rowCount / stopIdx);
            var t2 = ValidateCompositeDomainAsync(compositeDomainValues, loopCount, MappedDomains, errorText, rowCount, take);
            t2.Wait();

            // All results are in the table by now, so every output is written in one pass.
            FillOutputBuffer();
        }

        /// <summary>
        /// Builds the per-domain containers that BuildValuesForDomain fills. A mapping without a
        /// composite domain, or with UseCD false, gets a string array with one slot per row under
        /// its domain name; a composite mapping registers both ids and gets one
        /// CompositeDomainMapping per composite name with one row slot per table row. The ref
        /// parameters are only added to, never replaced.
        /// </summary>
        private void FillValueDictionaries(Dictionary<int, string> mappedDomains, int rowCount, ref List<CompositeDomainMapping> compositeDomainValues, ref Dictionary<string, string[]> usualDomainValues)
        {
            foreach(MappingDataModel item in InputMappedColumns)
            {
                // A domain name missing from the dictionary yields 0 through FirstOrDefault.
                int domainId = InputMappedColumnDomainIds.Where(a => a.Key == item.Domain).Select(a => a.Value).FirstOrDefault();

                // If CD is not used OR not type 'composite domain'
                if (string.IsNullOrEmpty(item.CompositeDomain) || !item.UseCD)
                {
                    // mappedDomains is keyed by id, so two names with the same id keep only the
                    // first; that includes two domains whose lookups both returned -1 or both
                    // returned -2.
                    if (!mappedDomains.ContainsKey(domainId))
                    {
                        mappedDomains.Add(domainId, item.Domain);
                    }

                    if (!usualDomainValues.ContainsKey(item.Domain))
                    {
                        // Several inputs mapped to the same simple domain share one array, so in
                        // BuildValuesForDomain the column visited last writes each row's slot.
                        usualDomainValues.Add(item.Domain, new string[rowCount]);
                    }
                }

                // The two conditions are exact opposites, so each mapping takes exactly one of the
                // two branches.
                if (!string.IsNullOrEmpty(item.CompositeDomain) && item.UseCD)
                {
                    var compositeDomainId = InputMappedColumnCDIds
                        .Where(a => a.Key == item.CompositeDomain)
                        .Select(a => a.Value)
                        .FirstOrDefault();

                    if (!mappedDomains.ContainsKey(compositeDomainId))
                    {
                        mappedDomains.Add(compositeDomainId, item.CompositeDomain);
                    }

                    if (!mappedDomains.ContainsKey(domainId))
                    {
                        mappedDomains.Add(domainId, item.Domain);
                    }

                    // Keyed by composite name: the first mapping of a composite creates its entry
                    // and later mappings of the same composite reuse it.
                    if (compositeDomainValues.FirstOrDefault(cdV => cdV.CDName == item.CompositeDomain) == null)
                    {
                        var tempCDM = new CompositeDomainMapping();
                        tempCDM.CDName = item.CompositeDomain;
                        tempCDM.CdValidatedValues = new CompositeDomainValidateValues();
                        // The row slots start null; BuildValuesForDomain creates a row object the
                        // first time one of that row's mapped columns is visited.
                        tempCDM.CdValidatedValues.CompositeDomainDataRows = new CompositeDomainDataRow[rowCount];

                        compositeDomainValues.Add(tempCDM);
                    }
                }
            }
        }

        /// <summary>
        /// Writes one batch of simple-domain results into tmpBufferTable. Result j belongs to table
        /// row startIdx + j, so the service must return at least stopIdx - startIdx + 1 results in
        /// the order the values were sent. Only columns whose alias belongs to this domain are
        /// touched, and each gets the result field named by its kind. Callers hold the table lock.
        /// </summary>
        private void FillTmpBufferTable(
            List<ServiceValidationModel> serviceBatchValidationResult,
            string errorText,
            int startIdx,
            int stopIdx,
            List<OutputColumnModel> domainOutputColumns
        )
        {
            var curIdx = startIdx;
            // A message left by an earlier failed batch is reported before this batch's results
            // are written.
            if (!string.IsNullOrEmpty(errorText))
            {
                this.InternalFireError(errorText);
                errorText = string.Empty;
            }
            // A null or empty answer writes nothing, so the batch's rows keep DBNull in these
            // columns and FillOutputBuffer may drop them.
            if (serviceBatchValidationResult != null && serviceBatchValidationResult.Count > 0)
            {
                var startTime = DateTime.Now;

                // set col name to validation result and current specific row to buffer
                int validationResult = 0;
                // Example: startIdx 10,000 and stopIdx 19,999 write results 0 to 9,999 into table
                // rows 10,000 to 19,999.
                for (int k = startIdx; k <= stopIdx; k++)
                {
                    DataRow tableRow = this.tmpBufferTable.Rows[curIdx];
                    foreach (DataColumn dtCol in tmpBufferTable.Columns)
                    {
                        // The same alias may appear in several entries, in which case the first
                        // entry's kind decides which result field is written.
                        if (domainOutputColumns.Select(a => a.OutputAlias).Contains(dtCol.ColumnName))
                        {
                            var columnOutput = domainOutputColumns.Where(a => a.OutputAlias == dtCol.ColumnName).Select(a => a.Output).FirstOrDefault();
                            object setValue = new object();

                            switch (columnOutput)
                            {
                                case "ValidatedValue":
                                    setValue = serviceBatchValidationResult[validationResult].ValidatedValue;
                                    break;
                                case "ValidatedValueId":
                                    setValue = serviceBatchValidationResult[validationResult].ValidatedValueId;
                                    break;
                                case "Threshold":
                                    setValue = serviceBatchValidationResult[validationResult].Threshold;
                                    break;
                                case "StatusId":
                                    setValue = serviceBatchValidationResult[validationResult].StatusId;
                                    break;
                                case "StatusText":
                                    setValue = serviceBatchValidationResult[validationResult].StatusText;
                                    break;
                                case "ValidationStatusId":
                                    setValue = serviceBatchValidationResult[validationResult].ValidationStatusId;
                                    break;
                                case "ValidationStatusText":
                                    setValue = serviceBatchValidationResult[validationResult].ValidationStatusText;
                                    break;
                            }

                            // A null result field becomes DBNull, which FillOutputBuffer treats as
                            // no value.
                            tableRow[dtCol] = setValue != null ? setValue : DBNull.Value;
                        }
                    }

                    // Result index and row index advance together, one result per row.
                    validationResult++;
                    curIdx++;
                }

                // The informational message carries the time spent writing this batch, formatted
                // by GetElapsedTime.
                var elapsedTime = GetElapsedTime(startTime);
                InternalFireInformation("Write the validation results for simple domains to the temporary datatable. Elapsed time: " + elapsedTime);
            }
        }

        /// <summary>
        /// Writes one batch of composite-domain results, one result per row from startIdx. Columns
        /// aliased to the composite itself take the composite result; columns aliased to one of its
        /// member domains take that member's entry in InputColumnValidationResults, located by the
        /// member's position among the first row's domain-value pairs. Callers hold the table lock.
        /// </summary>
        private void FillTmpBufferTable(
            List<ServiceValidationCompleteCDModel> serviceBatchValidationResult,
            string errorText,
            int startIdx,
            int stopIdx,
            List<OutputColumnModel> compositeDomainOutputColumns,
            List<OutputColumnModel> compositeDomainInnerDomainsOutputColumns,
            List<KeyValuePair<int, string>> innerDomains,
            List<DomainValuePair> cdRowInnerValuePairs
        )
        {
            var curIdx = startIdx;

            if (!string.IsNullOrEmpty(errorText))
            {
                this.InternalFireError(errorText);
                errorText = string.Empty;
            }

            if (serviceBatchValidationResult != null && serviceBatchValidationResult.Count > 0)
            {
                var startTime = DateTime.Now;

                // set col name to validation result and current specific row to buffer
                int compositeDomainValidationResult = 0;
                for (int k = startIdx; k <= stopIdx; k++)
                {
                    // Here the row index is k itself, while the simple overload keeps a separate
                    // counter starting at startIdx; both address the same rows.
                    DataRow tableRow = this.tmpBufferTable.Rows[k]; // Table is filled for composite domains only with filled columns
                    foreach (DataColumn dtCol in tmpBufferTable.Columns)
                    {
                        if (compositeDomainOutputColumns.Select(a => a.OutputAlias).Contains(dtCol.ColumnName))
                        {
                            // Insert result of composite domains
                            var columnOutput = compositeDomainOutputColumns.Where(a => a.OutputAlias == dtCol.ColumnName).Select(a => a.Output).FirstOrDefault();
                            object setValue = new object();
                            switch (columnOutput)
                            {
                                case "OutputValue":
                                    setValue = serviceBatchValidationResult[compositeDomainValidationResult].OutputValue;
                                    break;
                                case "Description":
                                    setValue = serviceBatchValidationResult[compositeDomainValidationResult].Description;
                                    break;
                                case "IsValid":
                                    setValue = serviceBatchValidationResult[compositeDomainValidationResult].IsValid;
                                    break;
                                case "Threshold":
                                    setValue = serviceBatchValidationResult[compositeDomainValidationResult].Threshold;
                                    break;
                            }

                            tableRow[dtCol] = setValue != null ? setValue : DBNull.Value;
                        }

                        // The composite's own columns take the row's result above, and the member
                        // domains' columns take each member's result here.
                        if (compositeDomainInnerDomainsOutputColumns.Select(a => a.OutputAlias).Contains(dtCol.ColumnName))
                        {
                            // Insert result of single domains and MERGE composite input
                            var currentDomain = compositeDomainInnerDomainsOutputColumns.Where(a => a.OutputAlias == dtCol.ColumnName).Select(a => a.Domain).FirstOrDefault();
                            // Example: with first-row pairs Street (id 7) then City (id 9), a
                            // column aliased to a City output finds id 9, then index 1, and takes
                            // InputColumnValidationResults[1] from the row's result.
                            var currentDomainId = innerDomains.Where(a => a.Value == currentDomain).Select(a => a.Key).FirstOrDefault();
                            var currentDomainValueIdx = cdRowInnerValuePairs.FindIndex(a => a.DomainId == currentDomainId);
                            // A member domain whose id is not among the pairs gives index -1, and
                            // indexing with it throws; the caller's catch reports the message and
                            // the rest of the batch is not written.
                            var currentCDMResult = serviceBatchValidationResult[compositeDomainValidationResult].InputColumnValidationResults[currentDomainValueIdx];
                            var columnOutput = compositeDomainInnerDomainsOutputColumns.Where(a => a.OutputAlias == dtCol.ColumnName).Select(a => a.Output).FirstOrDefault();
                            object setValue = new object();
                            switch (columnOutput)
                            {
                                case "OutputValue":
                                    setValue = currentCDMResult.OutputValue;
                                    break;
                                case "Description":
                                    setValue = currentCDMResult.Description;
                                    break;
                                case "IsValid":
                                    setValue = currentCDMResult.IsValid;
                                    break;
                                case "Threshold":
                                    setValue = currentCDMResult.Threshold;
                                    break;
                            }

                            tableRow[dtCol] = setValue != null ? setValue : DBNull.Value;
                        }
                    }

                    // One composite result per row.
                    compositeDomainValidationResult++;
                }

                var elapsedTime = GetElapsedTime(startTime);
                InternalFireInformation("Write the validation results for composite domains to the temporary datatable. Elapsed time: " + elapsedTime);
            }
        }

        /// <summary>
        /// Writes every row of tmpBufferTable to the outputs, first to last.
        /// </summary>
        private void FillOutputBuffer()
        {
            int startIndex = 0;
            // An empty table gives endIndex -1, so the loop in the overload does not run.
            int endIndex = tmpBufferTable.Rows.Count - 1;
            FillOutputBuffer(tmpBufferTable, startIndex, endIndex);
        }

        /// <summary>
        /// For each row, a first pass over the columns decides whether the row holds any result and
        /// which routing flags it raises; a second pass copies the values into the chosen buffers.
        /// Error and invalid exclude each other with error taking priority, new is independent, and
        /// the standard output gets the row only when it is routed nowhere else. Example: an
        /// invalid row with the invalid output present and OutputToInvalid set goes to the invalid
        /// output only.
        /// </summary>
        private void FillOutputBuffer(DataTable data, int startIndex, int endIndex)
        {
            var startTime = DateTime.Now;
            for (int rowIdx = startIndex; rowIdx <= endIndex; rowIdx++)
            {
                DataRow tableRow = data.Rows[rowIdx];
                // sameValue starts true and turns false at the first alias column that holds a
                // value; after that it no longer changes.
                var sameValue = true;
                var errorRow = false;
                var invalidRow = false;
                var outputNewRow = false;
                var outputRow = true;

                // Check for error, new or invalid results
                foreach (DataColumn dtCol in data.Columns)
                {
                    // DBNull marks a cell no result filled, and also a null input value copied by
                    // AddBufferRowsToTable.
                    var curNull = tableRow[dtCol] == DBNull.Value;
                    if (sameValue && OutputColumnNames.Contains(dtCol.ColumnName))
                    {
                        // The row is only written if at least one output column holds a value
                        sameValue = curNull;
                    }

                    // Check if it is new
                    if (StatusTextColumns.Contains(dtCol.ColumnName))
                    {
                        // Once any StatusText column of the row says new, the flag stays raised.
                        // The comparison ignores case.
                        outputNewRow = !curNull
                            ? tableRow[dtCol].ToString().ToLower() == "new"
                                ? true
                                : outputNewRow
                            : outputNewRow;
                    }

                    // Check if validation status is error or invalid
                    if (ValidationStatusTextColumns.Contains(dtCol.ColumnName))
                    {
                        // Error and invalid are matched without regard to case. A flag once raised
                        // by any column of the row stays raised; a null status keeps both.
                        errorRow = !curNull
                            ? tableRow[dtCol].ToString().ToLower() == "error"
                                ? true
                                : errorRow
                            : errorRow;
                        // Example: two ValidationStatusText columns holding Valid and INVALID
                        // raise invalidRow, because the second lowercases to invalid.
                        invalidRow = !curNull
                            ? tableRow[dtCol].ToString().ToLower() == "invalid"
                                ? true
                                : invalidRow
                            : invalidRow;
                    }

                    // Convert.ToBoolean reads the stored value, so an IsValid column holding false
                    // raises invalidRow even when no ValidationStatusText column says invalid.
                    if (IsValidColumns.Contains(dtCol.ColumnName))
                    {
                        // Any IsValid column that is false marks the row invalid, and a later true
                        // or null one keeps that mark. Only an explicit false marks the row invalid.
                        invalidRow = !curNull
                            ? Convert.ToBoolean(tableRow[dtCol]) == false
                                ? true
                                : invalidRow
                            : invalidRow;
                    }

                    // Rows routed to another output are not written to the standard output
                    if (_isErrorOutputPresent && _isOutputToError && errorRow ||
                        _isInvalidOutputPresent && _isOutputToInvalid && invalidRow ||
                        _isNewOutputPresent && _isOutputToNew && outputNewRow)
                    {
                        // The flags only ever go from false to true, so testing inside the loop
                        // gives the same answer as testing once after it.
                        outputRow = false;
                    }
                }

                // A row whose alias columns are all empty is left out of every output.
                if (!sameValue)
                {
                    // Add new row to buffers
                    if (outputRow)
                    {
                        // AddRow on each chosen buffer comes before any value is set, so the
                        // values below land in the new row.
                        _standardOutputBuffer?.AddRow();
                    }
                    // A routed row needs the output present and its OutputTo property set. The
                    // presence flag follows the metadata and the OutputTo flag follows the
                    // property value read in PreExecute. A row that is both error and invalid goes
                    // to the error output only, as its values do below.
                    if (_isErrorOutputPresent && _isOutputToError && errorRow)
                    {
                        _errorOutputBuffer?.AddRow();
                    }
                    else if (_isInvalidOutputPresent && _isOutputToInvalid && invalidRow)
                    {
                        _invalidOutputBuffer?.AddRow();
                    }
                    if (_isNewOutputPresent && _isOutputToNew && outputNewRow)
                    {
                        _newOutputBuffer?.AddRow();
                    }

                    // Column colIdx of every output matches the table column of that index, so the
                    // standard, error, invalid and new outputs must all keep the table's column
                    // order. Its place in each output's buffer comes from the lineage lookup in
                    // PreExecute.
                    for (int colIdx = 0; colIdx < data.Columns.Count; colIdx++)
                    {
                        // colIdx indexes the table and, through the index arrays built in
                        // PreExecute, the matching column of each output buffer.
                        DataColumn dtCol = data.Columns[colIdx];

                        if (outputRow)
                        {
                            // Add the value to the standard output columns
                            AddValueToBuffer(_standardOutputBuffer, standardOutputColumnBufferIndexes[colIdx], tableRow[dtCol]);
                        }

                        // Check if the same invalid error row should be written to the error/invalid/new buffer
                        if (_isErrorOutputPresent && _isOutputToError && errorRow)
                        {
                            AddValueToBuffer(_errorOutputBuffer, errorOutputColumnBufferIndexes[colIdx], tableRow[dtCol]);
                        }
                        else if (_isInvalidOutputPresent && _isOutputToInvalid && invalidRow)
                        {
                            AddValueToBuffer(_invalidOutputBuffer, invalidOutputColumnBufferIndexes[colIdx], tableRow[dtCol]);
                        }

                        if (_isNewOutputPresent && _isOutputToNew && outputNewRow)
                        {
                            AddValueToBuffer(_newOutputBuffer, newOutputColumnBufferIndexes[colIdx], tableRow[dtCol]);
                        }
                    }

                }
            }

            var elapsedTime = GetElapsedTime(startTime);
            InternalFireInformation("Write the validation results to the output buffer. Elapsed time: " + elapsedTime);
        }

        /// <summary>
        /// Sends each composite domain's rows in batches of batchSize, with at most
        /// _numberParallelExecutions requests in flight, and writes the results into tmpBufferTable
        /// as they arrive. Composite domains are handled one after another: all batches of one are
        /// awaited before the next begins. A failing batch is reported and does not stop the
        /// others.
        /// </summary>
        private async Task ValidateCompositeDomainAsync(List<CompositeDomainMapping> compositeDomainValues, int loopCount, Dictionary<int, string> MappedDomains, string errorText, int rowCount, int batchSize)
        {
            // The semaphore is taken before each request and released by a continuation when the
            // request task ends, whether it succeeds or fails.
            SemaphoreSlim throttler = new SemaphoreSlim(_numberParallelExecutions);
            var outputTasks = new List<Task>();
            // A CompositeDomainMapping exists for each composite name referenced by a mapping with
            // UseCD set.
            foreach (CompositeDomainMapping cdMapping in compositeDomainValues)
            {
                // Columns aliased to the composite itself receive the composite-level result.
                var CompositeDomainOutputColumns = OutputColumns.Where(a => a.Domain == cdMapping.CDName).ToList();
                // The inner domain order is taken from the first row's pairs. Each result's
                // InputColumnValidationResults are indexed by this order, so every row must add
                // its pairs in the same column order. With no rows there are no pairs and no batch.
                var cdRowInnerValuePairs = cdMapping.CdValidatedValues.CompositeDomainDataRows.FirstOrDefault()?.DomainValuePairs ?? new List<DomainValuePair>();
                // innerDomains keeps the mapped domains whose ids appear among the first row's
                // pairs; the next line collects the output columns of those member domains.
                var innerDomains = MappedDomains.Where(a => cdRowInnerValuePairs.Select(b => b.DomainId).Contains(a.Key)).ToList();
                var CompositeDomainInnerDomainsOutputColumns = OutputColumns.Where(a => innerDomains.Select(b => b.Value).Contains(a.Domain)).ToList();
                // Batches are numbered from 1, so batch i starts at row (i - 1) * batchSize.
                int i = 1;
                while (i <= loopCount)
                {
                    // Calculate index and work package
                    var startIndex = ((i - 1) * batchSize);
                    // Example: 25,000 rows with batchSize 10,000 give ranges 0 to 10,000, 10,000
                    // to 20,000 and 20,000 to 25,000, the last taking 5,000 rows. stopIndex is
                    // exclusive, hence stopIndex - 1 is handed to FillTmpBufferTable.
                    var stopIndex = (((i - 1) * batchSize) + batchSize) > cdMapping.CdValidatedValues.CompositeDomainDataRows.Length
                        ? cdMapping.CdValidatedValues.CompositeDomainDataRows.Length
                        : (startIndex + batchSize);
                    var take = stopIndex - startIndex;

                    // Start a task on the foreach loop
                    await throttler.WaitAsync();
                    // Timing starts after the semaphore is acquired, so the logged time covers the
                    // request and not the wait for a free slot.
                    var cdStartTime = DateTime.Now;
                    List<ServiceValidationCompleteCDModel> ServiceBatchValidationResult = new List<ServiceValidationCompleteCDModel>();
                    // The composite's id is found by name in MappedDomains; a name missing there
                    // yields 0.
                    var cdId = MappedDomains.Where(a => a.Value == cdMapping.CDName).Select(a => a.Key).FirstOrDefault();
                    try
                    {
                        // Create Cd copy
                        var cdTmpMapping = new CompositeDomainValidateValues();
                        // The batch is sent as a new object holding only this slice of rows, so
                        // the full row array is never sent; GetServiceBatchValidationCDResultAsync
                        // then overwrites the copied id with cdId.
                        cdTmpMapping.CompositeDomainId = cdMapping.CdValidatedValues.CompositeDomainId;
                        cdTmpMapping.CompositeDomainDataRows = cdMapping.CdValidatedValues.CompositeDomainDataRows.Skip(startIndex).Take(take).ToArray();

                        var task = GetServiceBatchValidationCDResultAsync(
                            _serviceUrl,
                            _serviceApiKey,
                            cdId,
                            cdTmpMapping
                        );
                        task.ContinueWith(result => throttler.Release());
                        // The continuation reads the body, checks the status, deserializes the
                        // list and writes it into the table under the lock; the task added to
                        // outputTasks ends only when all of that is done.
                        outputTasks.Add(task.ContinueWith(async response =>
                        {
                            try
                            {
                                // A faulted request makes Result throw here; the catch below
                                // reports the inner message and this batch writes nothing.
                                HttpResponseMessage message = response.Result;
                                string responseJSON = await message.Content.ReadAsStringAsync();
                                // Status 200 and status 402 both count as answers carrying
                                // results; any other status throws with the body appended, and the
                                // catch below reports it.
                                if (message.StatusCode == System.Net.HttpStatusCode.OK || message.StatusCode == System.Net.HttpStatusCode.PaymentRequired)
                                {
                                    //Deserialize object
                                    ServiceBatchValidationResult = JsonConvert.DeserializeObject<List<ServiceValidationCompleteCDModel>>(responseJSON);

                                    // Check how long the service takes
                                    var timeElapsed = GetElapsedTime(cdStartTime);
                                    // receivedRows is 0 both for an empty list and for a body that
                                    // deserializes to null.
                                    var receivedRows = ServiceBatchValidationResult != null && ServiceBatchValidationResult.Count > 0 ? ServiceBatchValidationResult.Count : 0;
                                    InternalFireInformation($"{take} rows have been sent for processing composite domains, {receivedRows} rows have been received from API service. Processing time: " + timeElapsed);
                                }
                                else
                                {
                                    // An empty body adds nothing to the message; otherwise the
                                    // body follows after the word Message.
                                    string addendum = string.IsNullOrEmpty(responseJSON) ? string.Empty : $" Message: {responseJSON}";
                                    throw new Exception($"App Service returned \"{message.StatusCode}\".{addendum}");
                                }

                                // Several continuations can run at once on pool threads and
                                // DataTable does not support concurrent writes, so each batch
                                // writes while holding the table's lock.
                                lock (this.tmpBufferTable)
                                {
                                    this.FillTmpBufferTable(
                                            ServiceBatchValidationResult,
                                            errorText,
                                            startIndex,
                                            stopIndex - 1,
                                            CompositeDomainOutputColumns,
                                            CompositeDomainInnerDomainsOutputColumns,
                                            innerDomains,
                                            cdRowInnerValuePairs
                                        );
                                }
                            }
                            catch (Exception ex)
                            {
                                // errorText is captured by every continuation of this call, so a
                                // message stored here is also passed to FillTmpBufferTable by
                                // batches finishing later in the same call, which reports it
                                // again.
                                errorText = (ex.InnerException ?? ex).Message;
                                this.InternalFireError((ex.InnerException ?? ex).Message);
                            }
                        }).Unwrap());
                    }
                    catch (Exception ex)
                    {
                        // This catch covers failures while starting a request, such as building
                        // the slice or the headers; failures of the request itself surface in the
                        // continuation instead.
                        errorText = (ex.InnerException ?? ex).Message;
                        this.InternalFireError((ex.InnerException ?? ex).Message);
                    }

                    i++;
                }

                // Waits for this composite domain's HTTP calls, through their continuations, before
                // the next composite domain starts. A failed call is reported by its continuation,
                // which the wait does not cut short.
                await Task.WhenAll(outputTasks.ToArray());
            }

            // The continuation passed here is an async lambda, so its task is unwrapped and
            // outputTasks holds tasks that end once the results are written.
            await Task.WhenAll(outputTasks.ToArray());
        }

        /// <summary>
        /// Sends each simple domain's values in batches of batchValidationMaxRows, with at most
        /// _numberParallelExecutions requests in flight, and writes each answer into the table rows
        /// it belongs to. Domains are processed one after another, each awaited before the next.
        /// The incoming startIdx and stopIdx are overwritten for every batch.
        /// </summary>
        private async Task ValidateDomainAsync(Dictionary<string, string[]> usualDomainValues, int loopCount, int startIdx, int stopIdx, int rowCount, Dictionary<int, string> MappedDomains, string errorText)
        {
            // Same throttling scheme as the composite pass: acquire before each request, release
            // when the request task ends.
            SemaphoreSlim throttler = new SemaphoreSlim(_numberParallelExecutions);
            var outputTasks = new List<Task>();

            foreach (var usualDomain in usualDomainValues)
            {
                // Only aliases declared for this domain are written by its batches.
                var domainOutputColumns = OutputColumns.Where(a => a.Domain == usualDomain.Key).ToList();
                // rowIndex is the table row where the current batch starts; it advances by the
                // number of values actually sent.
                int rowIndex = 0;
                int i = 1;
                while (i <= loopCount)
                {
                    // Calculate index and work package
                    startIdx = (batchValidationMaxRows * (i - 1)) > rowCount ? rowCount - 1 : (batchValidationMaxRows * (i - 1));
                    // Both indexes are inclusive. Example: 25,000 rows at 10,000 per batch give 0
                    // to 9,999, 10,000 to 19,999 and 20,000 to 24,999, the last stop clamped to
                    // rowCount - 1.
                    stopIdx = ((batchValidationMaxRows * i) - 1) > rowCount ? rowCount - 1 : ((batchValidationMaxRows * i) - 1);
                    // Take stops at the end of the array, so the last batch holds only the
                    // remaining values.
                    string[] workValues = usualDomain.Value.Skip(startIdx).Take((stopIdx - startIdx) + 1).ToArray();

                    // Prepare tableRow fill
                    int startIndex = rowIndex;
                    // endIndex is inclusive; a batch of 5,000 values starting at row 20,000 ends
                    // at row 24,999.
                    int endIndex = (startIndex) + (workValues.Length - 1);

                    // Start a task on the foreach loop
                    await throttler.WaitAsync();
                    // Timing again starts once a slot is free, so it measures the request and
                    // response handling only.
                    var dStartTime = DateTime.Now;
                    List<ServiceValidationModel> ServiceBatchValidationResult = new List<ServiceValidationModel>();
                    try
                    {
                        // The domain's id is found by name in MappedDomains; a name missing there
                        // yields 0.
                        var domainId = MappedDomains.Where(a => a.Value == usualDomain.Key).Select(a => a.Key).FirstOrDefault();
                        var task = GetServiceBatchValidationResultAsync(
                            _serviceUrl,
                            _serviceApiKey,
                            domainId,
                            workValues,
                            _runName,
                            _threshold
                        );
                        // Releasing in its own continuation frees the slot as soon as the HTTP
                        // call ends, before the body is read and written to the table.
                        task.ContinueWith(result => throttler.Release());
                        // This continuation is a plain lambda that blocks on
                        // HandleAsyncResponseAsync through .Result, so its task ends only after
                        // the table is written and no unwrapping is needed.
                        outputTasks.Add(task.ContinueWith(response =>
                        {
                            try
                            {
                                // startIndex, endIndex and workValues are declared inside the
                                // loop, so each continuation sees its own batch's values even
                                // though it runs later.
                                ServiceBatchValidationResult = HandleAsyncResponseAsync(response, workValues.Length, dStartTime).Result;
                                lock (this.tmpBufferTable)
                                {
                                    this.FillTmpBufferTable(ServiceBatchValidationResult, errorText, startIndex, endIndex, domainOutputColumns);
                                }
                            }
                            catch (Exception ex)
                            {
                                // The stored message reaches later batches of this call through
                                // the captured errorText and is reported again there.
                                errorText = (ex.InnerException ?? ex).Message;
                                this.InternalFireError((ex.InnerException ?? ex).Message);
                            }
                        }));
                    }
                    catch (Exception ex)
                    {
                        // Reached only when starting the request fails; the batch is skipped and
                        // its rows keep no result for this domain.
                        errorText = (ex.InnerException ?? ex).Message;
                        this.InternalFireError((ex.InnerException ?? ex).Message);
                    }

                    // Increase row counter
                    rowIndex = endIndex + 1;
                    i++;
                }
                // The HTTP tasks are awaited per domain through the continuations that fill the
                // table, so a failed call is reported by its continuation before the wait ends.
                await Task.WhenAll(outputTasks.ToArray());
            }

            // Waits once more for all batches of all domains; each domain's batches were already
            // awaited inside the loop.
            await Task.WhenAll(outputTasks.ToArray());
        }

        /// <summary>
        /// Turns one simple-domain response into result models. The request task has already
        /// finished when this runs from the continuation, so reading Result does not wait. A 200 or
        /// 402 answer is deserialized and logged with the counts sent and received; any other
        /// status throws with its name and body, for example a 500 with body x gives App Service
        /// returned "InternalServerError". Message: x.
        /// </summary>
        async Task<List<ServiceValidationModel>> HandleAsyncResponseAsync(Task<HttpResponseMessage> response, int rowCount, DateTime dStartTime)
        {
            var retVal = new List<ServiceValidationModel>();
            // A faulted request makes Result throw an AggregateException; the caller's catch
            // reports its inner message.
            HttpResponseMessage message = response.Result;
            string responseJSON = await message.Content.ReadAsStringAsync();
            if (message.StatusCode == System.Net.HttpStatusCode.OK || message.StatusCode == System.Net.HttpStatusCode.PaymentRequired)
            {
                //Deserialize object
                retVal = JsonConvert.DeserializeObject<List<ServiceValidationModel>>(responseJSON);

                // Check how long the service takes
                var timeElapsed = GetElapsedTime(dStartTime);
                var receivedRows = retVal != null && retVal.Count > 0 ? retVal.Count : 0;
                InternalFireInformation($"{rowCount} rows have been sent for processing simple domains, {receivedRows} rows have been received from API service. Processing time: " + timeElapsed);
            }
            else
            {
                string addendum = string.IsNullOrEmpty(responseJSON) ? string.Empty : $" Message: {responseJSON}";
                throw new Exception($"App Service returned \"{message.StatusCode}\".{addendum}");
            }

            // Null when the body is the JSON literal null; FillTmpBufferTable skips a null or
            // empty list.
            return retVal;
        }

        /// <summary>
        /// Appends every row of one input buffer to the table. Input column i is written to table
        /// column i, which lines up because ReinitializeMetaData gave the standard output one
        /// column per upstream column in upstream order and marked all of them as inputs. A null
        /// input value leaves its cell at DBNull.
        /// </summary>
        private void AddBufferRowsToTable(PipelineBuffer buffer, DataTable dataTable)
        {
            int rowCount = buffer.RowCount;
            int rowIndex = 0;

            // rowCount bounds the loop together with NextRow, so no more than the buffer's
            // reported row count is read.
            while (rowIndex < rowCount && buffer.NextRow())
            {
                DataRow tableRow = dataTable.NewRow();

                // write buffer to datatable
                for (int i = 0; i < inputColumnBufferIndexes.Length; i++)
                {
                    int c = inputColumnBufferIndexes[i];
                    object setValue = buffer[c];

                    // The cell is assigned only when the buffer column holds a value.
                    if (!buffer.IsNull(c)) tableRow[i] = setValue;
                }

                // increase row counter
                rowIndex++;

                // add datarow to datatable
                dataTable.Rows.Add(tableRow);
            }
        }

        /// <summary>
        /// Copies each row's mapped input values into the containers from FillValueDictionaries.
        /// Values are turned into strings, and a DBNull cell becomes an empty string. Inputs
        /// belonging to a composite domain add a domain-value pair to the row's composite entry in
        /// table column order; all other inputs fill the row's slot in their domain's array.
        /// </summary>
        private void BuildValuesForDomain(List<CompositeDomainMapping> compositeDomainValues, Dictionary<int, string> mappedDomains, Dictionary<string, string[]> usualDomainValues)
        {
            // The row index comes from IndexOf and matches the slots sized to the row count in
            // FillValueDictionaries.
            foreach (DataRow tableRow in tmpBufferTable.Rows)
            {
                // set col name to string array [domain name] and current iteration value to buffer
                var tableRowIdx = tmpBufferTable.Rows.IndexOf(tableRow);

                foreach (DataColumn dtCol in tmpBufferTable.Columns)
                {
                    var curString = tableRow[dtCol].ToString();

                    // Only the first mapping of an input column is used, so a column mapped twice
                    // feeds only its first domain.
                    if (InputMappedColumns.Any(a => a.Input == dtCol.ColumnName))
                    {
                        var inputMappedColumn = InputMappedColumns.Where(a => a.Input == dtCol.ColumnName).FirstOrDefault();
                        if (inputMappedColumn == null)
                        {
                            continue;
                        }

                        // ColumnOutput contains CompositeDomain name. Check the values for active domain
                        if (!string.IsNullOrEmpty(inputMappedColumn.CompositeDomain) && inputMappedColumn.UseCD)
                        {
                            // Add data to cdMapping
                            var cdMapping = compositeDomainValues.FirstOrDefault(cdV => cdV.CDName == inputMappedColumn.CompositeDomain);
                            if (cdMapping == null)
                            {
                                continue; // input field is not in cdMapping (should not happen)
                            }
                            else
                            {
                                // The row entry is created on first use, so a row visited by
                                // several inputs of the same composite collects all their pairs in
                                // one list.
                                if (cdMapping.CdValidatedValues.CompositeDomainDataRows[tableRowIdx] == null)
                                {
                                    cdMapping.CdValidatedValues.CompositeDomainDataRows[tableRowIdx] = new CompositeDomainDataRow() { DomainValuePairs = new List<DomainValuePair>() };
                                }

                                // Data for fields related to a composite domain 
                                var inputColModel = new DomainValuePair()
                                {
                                    DomainId = mappedDomains.Where(a => a.Value == inputMappedColumn.Domain).Select(a => a.Key).FirstOrDefault(),
                                    Value = curString
                                };

                                // Pair order follows the table's column order; the composite pass
                                // locates member results by this order.
                                cdMapping.CdValidatedValues.CompositeDomainDataRows[tableRowIdx].DomainValuePairs.Add(inputColModel);
                            }
                        }
                        else
                        {
                            // The array was sized to the row count, so tableRowIdx always fits.
                            usualDomainValues[inputMappedColumn.Domain][tableRowIdx] = curString;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// When the input is detached, all output columns are dropped so no column refers to the
        /// former upstream; OnInputPathAttached rebuilds them through ReinitializeMetaData.
        /// </summary>
        public override void OnInputPathDetached(int inputId)
        {
            // Call the base class
            base.OnInputPathDetached(inputId);

            // Remove all output columns for the detaching input to support "Black Box Design"
            ComponentMetaData.OutputCollection[0].OutputColumnCollection.RemoveAll();
            // External metadata columns are left in place here; ReinitializeMetaData clears them
            // when it rebuilds.
            if (_isErrorOutputPresent)
            {
                ComponentMetaData.OutputCollection["Error Output"].OutputColumnCollection.RemoveAll();
            }
            if (_isInvalidOutputPresent)
            {
                ComponentMetaData.OutputCollection["Invalid Output"].OutputColumnCollection.RemoveAll();
            }
            if (_isNewOutputPresent)
            {
                ComponentMetaData.OutputCollection["New Output"].OutputColumnCollection.RemoveAll();
            }
        }

        public override void OnInputPathAttached(int inputId)
        {
            // Refresh the meta data whenever an input is connected.This is required to support
            // the "Black Box Design".The method here will configure the output columns to match
            // any new set of columns attached to the input.
            ReinitializeMetaData();
        }

        #region Cannot be used for this component

        /// <summary>
        /// Throwing keeps the component at the single input that PreExecute and ProcessInput
        /// assume.
        /// </summary>
        public override IDTSInput100 InsertInput(DTSInsertPlacement insertPlacement, int inputId)
        {
            // Cannot be used for this component
            throw new Exception("Component " + ComponentMetaData.Name + " does not allow adding inputs.");
        }

        /// <summary>
        /// The set of outputs is managed only through the OutputTo properties and
        /// ReinitializeMetaData.
        /// </summary>
        public override IDTSOutput100 InsertOutput(DTSInsertPlacement insertPlacement, int outputId)
        {
            // Cannot be used for this component
            throw new Exception("Component " + ComponentMetaData.Name + " does not allow adding outputs.");
        }

        #endregion Cannot be used for this component

        #region Helpers

        /// <summary>
        /// Formats the time since startTime as hours, minutes, seconds and milliseconds. Example: 1
        /// minute 2.5 seconds gives 00:01:02.500. The hh part is the hours component, so whole days
        /// are not shown.
        /// </summary>
        private string GetElapsedTime(DateTime startTime)
        {
            var endTime = DateTime.Now;
            var ts = endTime.Subtract(startTime);
            var elapsedTime = ts.ToString(@"hh\:mm\:ss\.fff");

            return elapsedTime;
        }

        /// <summary>
        /// Reports a component error with code 0 and no help file.
        /// </summary>
        private void InternalFireError(string message)
        {
            ComponentMetaData.FireError(0, ComponentMetaData.Name, message, String.Empty, 0, out _cancelEvent);
        }

        /// <summary>
        /// Used for the timing messages of each batch and of the output pass.
        /// </summary>
        private void InternalFireInformation(string message)
        {
            ComponentMetaData.FireInformation(0, ComponentMetaData.Name, message, String.Empty, 0, ref _cancelEvent);
        }

        private void InternalFireWarning(string message)
        {
            ComponentMetaData.FireWarning(0, ComponentMetaData.Name, message, String.Empty, 0);
        }

        /// <summary>
        /// Reports progress on a 0 to 100 scale with percentComplete as the current value.
        /// </summary>
        private void InternalFireProgress(string message, int percentComplete)
        {
            ComponentMetaData.FireProgress(message, percentComplete, 0, 100, ComponentMetaData.Name, ref _cancelEvent);
        }

        /// <summary>
        /// Re-reads the two mapping properties and splits them on ';'. An unset, empty or
        /// whitespace value yields null instead of an array, which ReinitializeMetaData, PreExecute
        /// and Validate each check before iterating.
        /// </summary>
        private void CalculateMappedData()
        {
            string mappingValues = this.ComponentMetaData.CustomPropertyCollection["MappingValues"].Value != null
                ? this.ComponentMetaData.CustomPropertyCollection["MappingValues"].Value.ToString()
                : string.Empty;

            string outputColumnValues = this.ComponentMetaData.CustomPropertyCollection["OutputColumnValues"].Value != null
                ? this.ComponentMetaData.CustomPropertyCollection["OutputColumnValues"].Value.ToString()
                : string.Empty;

            _mappedValues = !string.IsNullOrWhiteSpace(mappingValues)
                ? mappingValues.Split(';')
                : null;

            _mappedOutputColumns = !string.IsNullOrWhiteSpace(outputColumnValues)
                ? outputColumnValues.Split(';')
                : null;
        }

        /// <summary>
        /// Returns how many alias columns the standard output should carry beyond the input copies.
        /// Example: entries A|StatusText|S1, B|IsValid|S2 and C|StatusText|S1 give 2.
        /// </summary>
        private int GetAdditionalOutputColumnCount()
        {
            // The caller assigns the return value to the field.
            int additionalColumnCount = 0;
            CalculateMappedData();

            if (_mappedOutputColumns == null)
            {
                return 0;
            }
            else
            {
                // ReinitializeMetaData adds one column per alias, so entries sharing one count once.
                additionalColumnCount = _mappedOutputColumns.Select(a => a.Split('|')[2]).Distinct().Count();
                return additionalColumnCount;
            }
        }

        /// <summary>
        /// Reads System::ClusterNodeCount for the request headers. Any failure returns 0, and a
        /// locked variable set is unlocked in finally, also when the value is returned from inside
        /// the loop.
        /// </summary>
        private int GetNodeCount()
        {
            IDTSVariables100 vars = null;
            try
            {
                // LockForRead adds the variable to the dispenser's list and GetVariables hands it
                // back locked, which is why finally unlocks it.
                VariableDispenser.LockForRead("System::ClusterNodeCount");
                VariableDispenser.GetVariables(out vars);
                foreach (IDTSVariable100 item in vars)
                {
                    return Int32.Parse(item.Value.ToString());
                }
            }
            catch { }
            finally { if (vars != null) vars.Unlock(); }
            return 0;
        }

        /// <summary>
        /// Same pattern for System::ClusterID, returning an empty string when anything fails.
        /// </summary>
        private string GetClusterId()
        {
            IDTSVariables100 vars = null;
            try
            {
                VariableDispenser.LockForRead("System::ClusterID");
                VariableDispenser.GetVariables(out vars);
                foreach (IDTSVariable100 item in vars)
                {
                    return item.Value.ToString();

                }
            }
            catch { }
            finally { if (vars != null) vars.Unlock(); }
            return string.Empty;
        }

        /// <summary>
        /// Creates a matching external metadata column and links the output column to it by ID;
        /// DoesExternalMetaDataMatchOutputMetaData follows that link during Validate.
        /// </summary>
        private static void CreateExternalMetaDataColumn(IDTSExternalMetadataColumnCollection100 externalCollection,
                                                         IDTSOutputColumn100 column)
        {
            IDTSExternalMetadataColumn100 emc = externalCollection.New();
            emc.Name = column.Name;
            emc.DataType = column.DataType;
            emc.Precision = column.Precision;
            emc.Length = column.Length;
            emc.Scale = column.Scale;
            column.ExternalMetadataColumnID = emc.ID;
        }

        /// <summary>
        /// Copies an upstream column's name, type, length, precision, scale, code page and
        /// description onto a new column of the given output.
        /// </summary>
        private IDTSOutputColumn100 BuildColumn(IDTSOutput100 output, IDTSVirtualInputColumn100 virtualInputColumn)
        {
            return BuildColumn(output,
                virtualInputColumn.Name,
                virtualInputColumn.DataType,
                virtualInputColumn.Length,
                virtualInputColumn.Precision,
                virtualInputColumn.Scale,
                virtualInputColumn.CodePage,
                virtualInputColumn.Description);
        }

        /// <summary>
        /// SetDataTypeProperties applies type, length, precision, scale and code page in one call.
        /// </summary>
        private IDTSOutputColumn100 BuildColumn(IDTSOutput100 output, string name, DataType dataType,
          int length, int precision, int scale, int codePage, string description)
        {
            IDTSOutputColumn100 outputColumn = output.OutputColumnCollection.New();
            outputColumn.Name = name;
            outputColumn.SetDataTypeProperties(dataType, length, precision, scale, codePage);
            outputColumn.Description = description;
            return outputColumn;
        }

        /// <summary>
        /// Returns the index of the first virtual input column with this name, or 0 when none
        /// matches, so a miss cannot be told apart from the first column.
        /// </summary>
        private int GetInputColumn(string columnName)
        {
            int tmpColumn = 0;
            IDTSVirtualInput100 vInput = ComponentMetaData.InputCollection[0].GetVirtualInput();
            for (int i = 0; i < vInput.VirtualInputColumnCollection.Count; i++)
            {
                if (vInput.VirtualInputColumnCollection[i].Name == columnName)
                {
                    tmpColumn = i;
                    break;
                }
            }

            return tmpColumn;
        }

        /// <summary>
        /// columnId is an index into the virtual input columns, as returned by GetInputColumn.
        /// </summary>
        private DataType GetInputColumnDataType(int columnId)
        {
            IDTSVirtualInput100 vInput = ComponentMetaData.InputCollection[0].GetVirtualInput();

            return vInput.VirtualInputColumnCollection[columnId].DataType;
        }

        /// <summary>
        /// Returns the index of the first external metadata column with this name on the output at
        /// bufferIndex, or 0 when none matches.
        /// </summary>
        private int GetOutputColumn(int bufferIndex, string columnName)
        {
            int tmpColumn = 0;
            IDTSExternalMetadataColumnCollection100 vOutput = ComponentMetaData.OutputCollection[bufferIndex].ExternalMetadataColumnCollection;
            for (int i = 0; i < vOutput.Count; i++)
            {
                if (vOutput[i].Name == columnName)
                {
                    tmpColumn = i;
                    break;
                }
            }

            return tmpColumn;
        }

        private DataType GetOutputDataType(int bufferIndex, int index)
        {
            return ComponentMetaData.OutputCollection[bufferIndex].ExternalMetadataColumnCollection[index].DataType;
        }

        /// <summary>
        /// Maps a data-flow column type to the CLR type of the matching tmpBufferTable column. For
        /// the alias columns this gives String for the 255-character strings, Int64 for the 8-byte
        /// ids, Decimal for numeric thresholds and Boolean for IsValid.
        /// </summary>
        private Type GetColumnType(DataType dataType)
        {
            switch (dataType)
            {
                case DataType.DT_BOOL:
                    return typeof(Boolean);
                case DataType.DT_BYTES:
                    return typeof(Byte[]);
                case DataType.DT_CY:
                    return typeof(Decimal);
                case DataType.DT_DATE:
                    return typeof(DateTime);
                case DataType.DT_DBDATE:
                    return typeof(DateTime);
                case DataType.DT_DBTIME:
                    return typeof(TimeSpan);
                case DataType.DT_DBTIME2:
                    return typeof(TimeSpan);
                case DataType.DT_DBTIMESTAMP:
                    return typeof(DateTime);
                case DataType.DT_DBTIMESTAMP2:
                    return typeof(DateTime);
                case DataType.DT_DBTIMESTAMPOFFSET:
                    return typeof(DateTimeOffset);
                case DataType.DT_DECIMAL:
                    return typeof(Decimal);
                case DataType.DT_FILETIME:
                    return typeof(DateTime);
                case DataType.DT_GUID:
                    return typeof(Guid);
                case DataType.DT_I1:
                    return typeof(SByte);
                case DataType.DT_I2:
                    return typeof(Int16);
                case DataType.DT_I4:
                    return typeof(Int32);
                case DataType.DT_I8:
                    return typeof(Int64);
                case DataType.DT_IMAGE:
                    return typeof(Byte[]);
                case DataType.DT_NTEXT:
                    return typeof(String);
                case DataType.DT_NUMERIC:
                    return typeof(Decimal);
                case DataType.DT_R4:
                    return typeof(Single);
                case DataType.DT_R8:
                    return typeof(Double);
                case DataType.DT_STR:
                    return typeof(String);
                case DataType.DT_TEXT:
                    return typeof(String);
                case DataType.DT_UI1:
                    return typeof(Byte);
                case DataType.DT_UI2:
                    return typeof(UInt16);
                case DataType.DT_UI4:
                    return typeof(UInt32);
                case DataType.DT_UI8:
                    return typeof(UInt64);
                case DataType.DT_WSTR:
                    return typeof(String);
                default:
                    return typeof(Nullable);
            }
        }

        private static void AddValueToBuffer(PipelineBuffer outputBuffer, int outputBufferIndex, object value)
        {
            // An empty string is written as NULL, just like a null value, so the buffer never
            // receives "". An output with no path downstream has no buffer and takes nothing.
            if (null == outputBuffer)
            {
                return;
            }
            if (null == value || string.IsNullOrEmpty(value.ToString()))
            {
                outputBuffer.SetNull(outputBufferIndex);
            }
            else
            {
                outputBuffer[outputBufferIndex] = value;
            }
        }

        #endregion

        #region Validation

        /// <summary>
        /// Checks the metadata against the properties and the mapping strings. A mismatch returns
        /// VS_NEEDSNEWMETADATA, which makes the designer call ReinitializeMetaData; no alias
        /// entries or an unsupported input type return VS_ISBROKEN. The checks run in order:
        /// optional output presence, column counts and alias names, external metadata and
        /// error-output flags of each output, then input types.
        /// </summary>
        public override DTSValidationStatus Validate()
        {
            // Attempt to make sure the column data types are valid before going any further
            if (!base.ComponentMetaData.AreInputColumnsValid)
            {
                // Returned before any output is looked up, so the remaining checks wait until the
                // input columns are valid again.
                return DTSValidationStatus.VS_NEEDSNEWMETADATA;
            }

            // Detect if the output has configured an error output or invalid output
            try
            {
                // Presence is taken from the collection itself; the name lookup throws when the
                // output is absent.
                IDTSOutput100 output = base.ComponentMetaData.OutputCollection["Error Output"];
                _isErrorOutputPresent = true;
            }
            catch
            {
                _isErrorOutputPresent = false;
            }

            try
            {
                IDTSOutput100 output = base.ComponentMetaData.OutputCollection["Invalid Output"];
                _isInvalidOutputPresent = true;
            }
            catch
            {
                _isInvalidOutputPresent = false;
            }

            try
            {
                IDTSOutput100 output = base.ComponentMetaData.OutputCollection["New Output"];
                _isNewOutputPresent = true;
            }
            catch
            {
                _isNewOutputPresent = false;
            }

            // Make sure the counts add up
            int inputColumnCount = base.ComponentMetaData.InputCollection[0].InputColumnCollection.Count;
            // Example: four input columns and aliases S1 and S2 require six standard output
            // columns, and each present optional output must match the standard output's count.
            int outputColumnCount = base.ComponentMetaData.OutputCollection[0].OutputColumnCollection.Count;
            int errorColumnCount = _isErrorOutputPresent ? base.ComponentMetaData.OutputCollection["Error Output"].OutputColumnCollection.Count : 0;
            int invalidColumnCount = _isInvalidOutputPresent ? base.ComponentMetaData.OutputCollection["Invalid Output"].OutputColumnCollection.Count : 0;
            int newColumnCount = _isNewOutputPresent ? base.ComponentMetaData.OutputCollection["New Output"].OutputColumnCollection.Count : 0;

            // This call also refreshes the parsed mapping fields that the checks below read.
            _additionalColumnCount = GetAdditionalOutputColumnCount();

            // With no alias entries there is nothing to validate against, so the component is
            // marked broken rather than rebuilt.
            if (_mappedOutputColumns == null)
            {
                base.ComponentMetaData.FireError(0, ComponentMetaData.Name, "At least one output column must be added to the output.", "", 0, out _cancelEvent);
                return DTSValidationStatus.VS_ISBROKEN;
            }
            else
            {
                List<string> inputColumnNames = new List<string>();
                for (int x = 0; x < base.ComponentMetaData.InputCollection[0].InputColumnCollection.Count; x++)
                {
                    inputColumnNames.Add(base.ComponentMetaData.InputCollection[0].InputColumnCollection[x].Name);
                }
                // Names of standard output columns that are not input columns, which leaves the
                // alias columns.
                List<string> outputColumnNames = new List<string>();
                for (int x = 0; x < base.ComponentMetaData.OutputCollection[0].OutputColumnCollection.Count; x++)
                {
                    if (!inputColumnNames.Contains(base.ComponentMetaData.OutputCollection[0].OutputColumnCollection[x].Name))
                    {
                        outputColumnNames.Add(base.ComponentMetaData.OutputCollection[0].OutputColumnCollection[x].Name);
                    }
                }

                List<string> mappedOutputColumns = new List<string>();
                if (null != _mappedOutputColumns && _mappedOutputColumns.Length != 0)
                {
                    foreach (var item in _mappedOutputColumns)
                    {
                        // The third part of each entry is the alias; every alias must appear among
                        // the alias columns or the metadata is rebuilt.
                        mappedOutputColumns.Add(item.Split('|')[2]);
                    }
                }

                // If we are failing the lineage check, or an output lags its OutputTo setting, fix it
                if (!(
                        _isErrorOutputPresent == Convert.ToBoolean(base.ComponentMetaData.CustomPropertyCollection["OutputToError"].Value) &&
                        _isInvalidOutputPresent == Convert.ToBoolean(base.ComponentMetaData.CustomPropertyCollection["OutputToInvalid"].Value) &&
                        _isNewOutputPresent == Convert.ToBoolean(base.ComponentMetaData.CustomPropertyCollection["OutputToNew"].Value) &&
                        (!_isErrorOutputPresent || errorColumnCount == outputColumnCount) &&
                        (!_isInvalidOutputPresent || invalidColumnCount == outputColumnCount) &&
                        (!_isNewOutputPresent || newColumnCount == outputColumnCount) &&
                        inputColumnCount + _additionalColumnCount == outputColumnCount &&
                        mappedOutputColumns.All(a => outputColumnNames.Contains(a))
                    ))
                {
                    // fix column lineage later in the Validate process
                    return DTSValidationStatus.VS_NEEDSNEWMETADATA;
                }
                else
                {
                    // If the external metadata columns no longer match the output columns, the
                    // metadata needs to be refreshed
                    if (!DoesExternalMetaDataMatchOutputMetaData(base.ComponentMetaData.OutputCollection[0]))
                    {
                        return DTSValidationStatus.VS_NEEDSNEWMETADATA;
                    }
                    else
                    {
                        // Check whether output is an error output
                        if (base.ComponentMetaData.OutputCollection[0].IsErrorOut)
                        {
                            // The standard output must not be flagged as an error output; if it
                            // is, the metadata is rebuilt.
                            return DTSValidationStatus.VS_NEEDSNEWMETADATA;
                        }

                        if (_isErrorOutputPresent)
                        {
                            if (!DoesExternalMetaDataMatchOutputMetaData(base.ComponentMetaData.OutputCollection["Error Output"]))
                            {
                                return DTSValidationStatus.VS_NEEDSNEWMETADATA;
                            }
                            // Check whether output is an error output
                            if (base.ComponentMetaData.OutputCollection["Error Output"].IsErrorOut)
                            {
                                return DTSValidationStatus.VS_NEEDSNEWMETADATA;
                            }
                        }

                        if (_isInvalidOutputPresent)
                        {
                            if (!DoesExternalMetaDataMatchOutputMetaData(base.ComponentMetaData.OutputCollection["Invalid Output"]))
                            {
                                return DTSValidationStatus.VS_NEEDSNEWMETADATA;
                            }
                            // Check whether output is an error output
                            if (base.ComponentMetaData.OutputCollection["Invalid Output"].IsErrorOut)
                            {
                                return DTSValidationStatus.VS_NEEDSNEWMETADATA;
                            }
                        }

                        if (_isNewOutputPresent)
                        {
                            if (!DoesExternalMetaDataMatchOutputMetaData(base.ComponentMetaData.OutputCollection["New Output"]))
                            {
                                return DTSValidationStatus.VS_NEEDSNEWMETADATA;
                            }
                            // Check whether output is an error output
                            if (base.ComponentMetaData.OutputCollection["New Output"].IsErrorOut)
                            {
                                return DTSValidationStatus.VS_NEEDSNEWMETADATA;
                            }
                        }

                        // If the input columns are no longer valid, make them valid. Return if
                        // invalid data types were fixed.
                        if (!DoesInputColumDataTypesAreValid(base.ComponentMetaData.InputCollection[0].GetVirtualInput()))
                        {
                            // Image, bytes, ntext, text and filetime input columns make the
                            // component broken rather than rebuilt.
                            base.ComponentMetaData.FireError(0, ComponentMetaData.Name, "An invalid input column data type was specified.", "", 0, out _cancelEvent);
                            return DTSValidationStatus.VS_ISBROKEN;
                        }
                        else
                        {
                            // Input columns whose metadata drifted get their usage type set again
                            // before the base result is returned.
                            FixInvalidInputColumnMetaData(base.ComponentMetaData.InputCollection[0]);
                            return base.Validate();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True only when no upstream column has one of the five listed types; an input without
        /// columns passes.
        /// </summary>
        public static bool DoesInputColumDataTypesAreValid(IDTSVirtualInput100 virtualInput)
        {
            return virtualInput.VirtualInputColumnCollection.Cast<IDTSVirtualInputColumn100>().All(vCol =>
                vCol.DataType != DataType.DT_IMAGE &&
                vCol.DataType != DataType.DT_BYTES &&
                vCol.DataType != DataType.DT_NTEXT &&
                vCol.DataType != DataType.DT_FILETIME &&
                vCol.DataType != DataType.DT_TEXT);
        }

        /// <summary>
        /// For each selected input column whose type, precision, length or scale differs from the
        /// upstream column with the same lineage ID, the usage type is set again through the
        /// virtual input.
        /// </summary>
        public static void FixInvalidInputColumnMetaData(IDTSInput100 input)
        {
            if (null == input)
            {
                throw new ArgumentNullException("input");
            }

            IDTSVirtualInput100 virtualInput = input.GetVirtualInput();
            foreach (IDTSInputColumn100 column in input.InputColumnCollection)
            {
                IDTSVirtualInputColumn100 vColumn = virtualInput.VirtualInputColumnCollection.GetVirtualInputColumnByLineageID(column.LineageID);
                if (!DoesColumnMetaDataMatch(column, vColumn))
                {
                    virtualInput.SetUsageType(vColumn.LineageID, column.UsageType);
                }
            }
        }

        /// <summary>
        /// True when every output column matches its linked external metadata column in type,
        /// precision, length and scale; names and code pages are not compared. An output with no
        /// columns passes.
        /// </summary>
        public static bool DoesExternalMetaDataMatchOutputMetaData(IDTSOutput100 output)
        {
            if (null == output)
            {
                throw new ArgumentNullException("output");
            }

            IDTSExternalMetadataColumnCollection100 externalMetaData = output.ExternalMetadataColumnCollection;
            return output.OutputColumnCollection.Cast<IDTSOutputColumn100>()
               .All(column => DoesColumnMetaDataMatch(column, externalMetaData.GetObjectByID(column.ExternalMetadataColumnID)));
        }

        /// <summary>
        /// Both overloads compare the same four attributes and nothing else.
        /// </summary>
        private static bool DoesColumnMetaDataMatch(IDTSInputColumn100 column, IDTSVirtualInputColumn100 vColumn)
        {
            if (vColumn.DataType == column.DataType &&
                vColumn.Precision == column.Precision &&
                vColumn.Length == column.Length &&
                vColumn.Scale == column.Scale)
            {
                return true;
            }

            return false;
        }

        private static bool DoesColumnMetaDataMatch(IDTSOutputColumn100 column, IDTSExternalMetadataColumn100 exCol)
        {
            if (column.DataType == exCol.DataType &&
                column.Precision == exCol.Precision &&
                column.Length == exCol.Length &&
                column.Scale == exCol.Scale)
            {
                return true;
            }

            return false;
        }

        #endregion Validation

        #region Service Integration

        /// <summary>
        /// GETs the knowledge base by name and returns its id. A non-200 answer returns -1 and any
        /// exception returns -2, so the two outcomes give different values. The name goes into the
        /// path as given, without URL encoding.
        /// </summary>
        private static async Task<int> GetServiceKnowledgebaseId(string ServiceURL, string APIKey, string KnowledgebaseName)
        {
            var knowledgebaseId = -1;
            var Link = $"{ServiceURL}/Knowledgebase/{KnowledgebaseName}";
            Dictionary<string, string> headers = new Dictionary<string, string>
        {
            { "api-key", APIKey}
        };

            KnowledgebaseModel knowledgebase = new KnowledgebaseModel();
            try
            {
                // The send completes before the method goes on; only reading the body is awaited.
                HttpResponseMessage responseKnowledgebases = RESTService.SendRequestToREST(HttpMethod.Get, Link, null, null, headers);
                string responseKnowledgebasesJSON = await responseKnowledgebases.Content.ReadAsStringAsync();
                // Only status 200 counts here, while the validation calls also accept 402.
                if (responseKnowledgebases.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    //Deserialize object
                    knowledgebase = JsonConvert.DeserializeObject<KnowledgebaseModel>(responseKnowledgebasesJSON);
                    knowledgebaseId = knowledgebase.KnowledgebaseId;
                }
            }
            catch (Exception ex)
            {
                return -2;
            }

            return knowledgebaseId;
        }

        /// <summary>
        /// GETs a domain's id within the knowledge base, deserializing the body as a bare integer.
        /// Returns -1 for a non-200 answer and -2 when an exception occurs.
        /// </summary>
        private static async Task<int> GetServiceDomainId(string ServiceURL, string APIKey, int KnowledgebaseId, string DomainName)
        {
            var domainId = -1;
            var Link = $"{ServiceURL}/KnowledgeBase/{KnowledgebaseId}/Domain/{DomainName}";
            Dictionary<string, string> headers = new Dictionary<string, string>()
        {
            { "api-key", APIKey}
        };

            try
            {
                HttpResponseMessage responseDomainId = RESTService.SendRequestToREST(HttpMethod.Get, Link, null, null, headers);
                string responseDomainIdJSON = await responseDomainId.Content.ReadAsStringAsync();
                if (responseDomainId.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    //Deserialize object
                    domainId = JsonConvert.DeserializeObject<int>(responseDomainIdJSON);
                }
            }
            catch (Exception ex)
            {
                return -2;
            }

            return domainId;
        }

        /// <summary>
        /// Starts a POST to the domain's validate endpoint and returns the pending task without
        /// awaiting it, leaving throttling and continuations to the caller. The body is the batch
        /// as a JSON string array, and run and threshold travel in the query. Example: values a and
        /// b with run R1 and threshold 80 send ["a","b"] to the service URL followed by
        /// /Domain/5/Validate?run=R1&amp;threshold=80.
        /// </summary>
        private Task<HttpResponseMessage> GetServiceBatchValidationResultAsync(string ServiceURL, string APIKey, int DomainId, string[] Values, string Run, int Threshold)
        {
            // Call the rest service
            var Link = $"{ServiceURL}/Domain/{DomainId}/Validate?run={System.Net.WebUtility.UrlEncode(Run)}&threshold={Threshold}";
            // A fresh header set is built for every request, which reads the cluster variables
            // again each time.
            Dictionary<string, string> headers = GetRestHeaders(APIKey);

            string payload = JsonConvert.SerializeObject(Values);
            Task<HttpResponseMessage> response = RESTService.SendRequestToRESTAsync(HttpMethod.Post, Link, payload, null, headers);

            return response;
        }

        /// <summary>
        /// Starts a POST of one composite batch to the composite domain's validate endpoint and
        /// returns the pending task.
        /// </summary>
        private Task<HttpResponseMessage> GetServiceBatchValidationCDResultAsync(string ServiceURL, string APIKey, int compositeDomainId, CompositeDomainValidateValues Values)
        {
            // Call the rest service
            var Link = $"{ServiceURL}/CompositeDomain/{compositeDomainId}/Validate";
            Dictionary<string, string> headers = GetRestHeaders(APIKey);

            // The id in the body is set from the id in the URL, replacing what the caller put
            // there; the caller's slice object is changed, not the shared mapping.
            Values.CompositeDomainId = compositeDomainId;
            var payload = JsonConvert.SerializeObject(Values);
            Task<HttpResponseMessage> response = RESTService.SendRequestToRESTAsync(HttpMethod.Post, Link, payload, null, headers);

            return response;
        }

        /// <summary>
        /// Builds the headers for validation requests: the API key, the cluster node count and id
        /// from the system variables, and whether a debugger is present. Header values are strings,
        /// so the count and the flag go through ToString, giving for example 0 and False.
        /// </summary>
        private Dictionary<string, string> GetRestHeaders(string APIKey)
        {
            var nodeCount = GetNodeCount();
            var clusterId = GetClusterId();
            // A debugger counts as present when one is attached or when the current process name
            // equals DtsDebugHost.
            bool isDebuggerPresent = System.Diagnostics.Debugger.IsAttached ||
                 System.Diagnostics.Process.GetCurrentProcess().ProcessName == "DtsDebugHost";

            Dictionary<string, string> headers = new Dictionary<string, string>
            {
                { "api-key", APIKey},
                { "nodeCount", nodeCount.ToString() },
                { "clusterId", clusterId },
                { "isDebuggerPresent", isDebuggerPresent.ToString() }
            };

            return headers;
        }

        #endregion Service Integration
    }
}
