// Stand-in for the SSIS pipeline API (Microsoft.SqlServer.Dts.Pipeline): the base class of a data-flow component,
// its attribute and the buffer that carries rows, with only the members that the component calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SqlServer.Dts.Pipeline.Wrapper;
using Microsoft.SqlServer.Dts.Runtime.Wrapper;

namespace Microsoft.SqlServer.Dts.Pipeline
{
    public enum ComponentType { SourceAdapter, Transform, DestinationAdapter }

    [AttributeUsage(AttributeTargets.Class)]
    public class DtsPipelineComponentAttribute : Attribute
    {
        public string DisplayName { get; set; }

        public string Description { get; set; }

        public string UITypeName { get; set; }

        public string IconResource { get; set; }

        public int CurrentVersion { get; set; }

        public ComponentType ComponentType { get; set; }
    }

    /// <summary>
    /// Rows of one input or output. Values are kept by column index, in the order that the buffer manager
    /// gives; a null value is a NULL.
    /// </summary>
    public class PipelineBuffer
    {
        private readonly int _columnCount;
        private int _currentRow = -1;

        public PipelineBuffer(int columnCount, IEnumerable<object[]> rows = null, bool endOfRowset = false)
        {
            _columnCount = columnCount;
            Rows = rows?.ToList() ?? new List<object[]>();
            EndOfRowset = endOfRowset;
        }

        public List<object[]> Rows { get; }

        public int RowCount => Rows.Count;

        public bool EndOfRowset { get; private set; }

        public object this[int columnIndex]
        {
            get => Rows[_currentRow][columnIndex];
            set => Rows[_currentRow][columnIndex] = value;
        }

        public bool NextRow() => ++_currentRow < Rows.Count;

        public bool IsNull(int columnIndex) => this[columnIndex] == null;

        public void SetNull(int columnIndex) => this[columnIndex] = null;

        /// <summary>
        /// Adds an empty row and makes it the current one.
        /// </summary>
        public void AddRow()
        {
            Rows.Add(new object[_columnCount]);
            _currentRow = Rows.Count - 1;
        }

        public void SetEndOfRowset() => EndOfRowset = true;
    }

    /// <summary>
    /// Base of a data-flow component. The host sets the metadata, buffer manager and variables; the
    /// virtual methods do nothing of their own but what the host needs.
    /// </summary>
    public class PipelineComponent
    {
        public IDTSComponentMetaData100 ComponentMetaData { get; set; }

        public IDTSBufferManager100 BufferManager { get; set; }

        public IDTSVariableDispenser100 VariableDispenser { get; set; }

        protected void RemoveAllInputsOutputsAndCustomProperties()
        {
            ComponentMetaData.InputCollection.RemoveAll();
            ComponentMetaData.OutputCollection.RemoveAll();
            ComponentMetaData.CustomPropertyCollection.RemoveAll();
        }

        public virtual void ProvideComponentProperties() { }

        public virtual void ReinitializeMetaData() { }

        public virtual DTSValidationStatus Validate() => DTSValidationStatus.VS_ISVALID;

        public virtual void OnInputPathAttached(int inputID) { }

        public virtual void OnInputPathDetached(int inputID) { }

        public virtual IDTSInput100 InsertInput(DTSInsertPlacement insertPlacement, int inputID) => ComponentMetaData.InputCollection.New();

        public virtual IDTSOutput100 InsertOutput(DTSInsertPlacement insertPlacement, int outputID) => ComponentMetaData.OutputCollection.New();

        public virtual void PreExecute() { }

        public virtual void PrimeOutput(int outputs, int[] outputIDs, PipelineBuffer[] buffers) { }

        public virtual void ProcessInput(int inputID, PipelineBuffer buffer) { }
    }
}
