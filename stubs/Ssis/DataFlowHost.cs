// Stand-in for the host that loads the component: the package designer's calls at design time and the data-flow
// engine's calls at run time, for one component with one upstream source.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SqlServer.Dts.Pipeline;
using Microsoft.SqlServer.Dts.Pipeline.Wrapper;
using Microsoft.SqlServer.Dts.Runtime.Wrapper;

namespace SsisStandIn
{
    public class DataFlowHost
    {
        /// <summary>
        /// Adds the component to a data flow: creates its metadata and lets it provide its properties.
        /// </summary>
        public DataFlowHost(PipelineComponent component, string name)
        {
            Component = component;
            MetaData = new IDTSComponentMetaData100 { Name = name };
            Component.ComponentMetaData = MetaData;
            Component.ProvideComponentProperties();
        }

        public PipelineComponent Component { get; }

        public IDTSComponentMetaData100 MetaData { get; }

        /// <summary>
        /// The package's variables by qualified name; a new package has none.
        /// </summary>
        public Dictionary<string, object> Variables { get; } = new Dictionary<string, object>();

        public IDTSInput100 Input => MetaData.InputCollection[0];

        #region Design time

        /// <summary>
        /// Attaches the path from upstream: its columns become the input's virtual columns.
        /// </summary>
        public void AttachInput(params (string Name, DataType DataType, int Length)[] upstreamColumns)
        {
            IDTSVirtualInputColumnCollection100 columns = Input.GetVirtualInput().VirtualInputColumnCollection;
            columns.RemoveAll();
            foreach (var upstreamColumn in upstreamColumns)
            {
                IDTSVirtualInputColumn100 column = columns.New();
                column.Name = upstreamColumn.Name;
                column.SetDataTypeProperties(upstreamColumn.DataType, upstreamColumn.Length, 0, 0, 0);
            }
            Component.OnInputPathAttached(Input.ID);
        }

        /// <summary>
        /// Detaches the path: its columns leave the input and its virtual input.
        /// </summary>
        public void DetachInput()
        {
            Input.GetVirtualInput().VirtualInputColumnCollection.RemoveAll();
            Input.InputColumnCollection.RemoveAll();
            Component.OnInputPathDetached(Input.ID);
        }

        /// <summary>
        /// The designer's loop: it rebuilds the metadata while the component asks for it, a few times at most.
        /// </summary>
        public DTSValidationStatus Validate()
        {
            DTSValidationStatus status = Component.Validate();
            for (int i = 0; i < 10 && status == DTSValidationStatus.VS_NEEDSNEWMETADATA; i++)
            {
                Component.ReinitializeMetaData();
                status = Component.Validate();
            }
            return status;
        }

        #endregion

        #region Run time

        /// <summary>
        /// Runs a new instance of the component on the designed metadata, with the upstream rows in the
        /// order of the input's virtual columns. Gives each attached output's rows by output name; the
        /// outputs named as unattached have no path downstream and get no buffer.
        /// </summary>
        public Dictionary<string, List<object[]>> Execute(IEnumerable<object[]> rows, params string[] unattachedOutputs)
        {
            PipelineComponent component = (PipelineComponent)Activator.CreateInstance(Component.GetType());
            component.ComponentMetaData = MetaData;
            component.BufferManager = new IDTSBufferManager100(MetaData);
            component.VariableDispenser = new IDTSVariableDispenser100(Variables);

            DTSValidationStatus status = component.Validate();
            if (status != DTSValidationStatus.VS_ISVALID)
            {
                throw new InvalidOperationException($"The component {MetaData.Name} cannot run: {status}.");
            }
            component.PreExecute();

            List<IDTSOutput100> outputs = MetaData.OutputCollection.Cast<IDTSOutput100>().Where(a => !unattachedOutputs.Contains(a.Name)).ToList();
            PipelineBuffer[] buffers = outputs.Select(a => new PipelineBuffer(a.OutputColumnCollection.Count)).ToArray();
            component.PrimeOutput(outputs.Count, outputs.Select(a => a.ID).ToArray(), buffers);

            int inputColumnCount = Input.GetVirtualInput().VirtualInputColumnCollection.Count;
            component.ProcessInput(Input.ID, new PipelineBuffer(inputColumnCount, rows));
            component.ProcessInput(Input.ID, new PipelineBuffer(inputColumnCount, null, true));

            // The engine waits until every primed output has its end of rowset.
            IDTSOutput100 waiting = outputs.Where((output, i) => !buffers[i].EndOfRowset).FirstOrDefault();
            if (waiting != null)
            {
                throw new InvalidOperationException($"The data flow would wait forever: {MetaData.Name} ended no rowset on {waiting.Name}.");
            }

            return outputs.Select((output, i) => (output.Name, buffers[i].Rows)).ToDictionary(a => a.Name, a => a.Rows);
        }

        #endregion
    }
}
