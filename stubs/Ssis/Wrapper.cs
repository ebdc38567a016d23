// Stand-in for the SSIS pipeline metadata API (Microsoft.SqlServer.Dts.Pipeline.Wrapper). Plain classes take
// the place of the COM interfaces, with only the members that the component calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.SqlServer.Dts.Runtime.Wrapper;

namespace Microsoft.SqlServer.Dts.Pipeline.Wrapper
{
    #region Enumerations

    public enum DTSValidationStatus { VS_ISVALID, VS_ISBROKEN, VS_NEEDSNEWMETADATA, VS_ISCORRUPT }

    public enum DTSUsageType { UT_READONLY, UT_READWRITE, UT_IGNORED }

    public enum DTSCustomPropertyExpressionType { CPET_NONE, CPET_NOTIFY }

    public enum DTSInsertPlacement { IP_BEFORE, IP_AFTER }

    #endregion

    #region Objects and collections

    /// <summary>
    /// Base of every metadata object. Each new object gets an ID that no other object has.
    /// </summary>
    public class DtsObject
    {
        private static int _lastId;

        public int ID { get; } = Interlocked.Increment(ref _lastId);

        public string Name { get; set; }

        public string Description { get; set; }
    }

    public class DtsCollection<T> : IEnumerable where T : DtsObject, new()
    {
        protected readonly List<T> Items = new List<T>();

        public int Count => Items.Count;

        public T this[int index] => Items[index];

        /// <summary>
        /// Throws when no object has that name, as the host's collections do.
        /// </summary>
        public T this[string name] => Items.FirstOrDefault(a => a.Name == name)
            ?? throw new ArgumentException($"No object named \"{name}\" is in the collection.");

        public T New()
        {
            T item = new T();
            Items.Add(item);
            return item;
        }

        public T GetObjectByID(int id) => Items.First(a => a.ID == id);

        public void RemoveObjectByID(int id) => Items.RemoveAll(a => a.ID == id);

        public void RemoveAll() => Items.Clear();

        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }

    /// <summary>
    /// A column's type; lineage IDs are unique since they are the column's own ID.
    /// </summary>
    public class DtsColumn : DtsObject
    {
        public DtsColumn() { LineageID = ID; }

        public int LineageID { get; set; }

        public DataType DataType { get; set; }

        public int Length { get; set; }

        public int Precision { get; set; }

        public int Scale { get; set; }

        public int CodePage { get; set; }

        public void SetDataTypeProperties(DataType dataType, int length, int precision, int scale, int codePage)
        {
            DataType = dataType;
            Length = length;
            Precision = precision;
            Scale = scale;
            CodePage = codePage;
        }
    }

    public class IDTSCustomProperty100 : DtsObject
    {
        public object Value { get; set; }

        public DTSCustomPropertyExpressionType ExpressionType { get; set; }

        public string TypeConverter { get; set; }
    }

    public class IDTSVirtualInputColumn100 : DtsColumn { }

    public class IDTSInputColumn100 : DtsColumn
    {
        public DTSUsageType UsageType { get; set; }
    }

    public class IDTSOutputColumn100 : DtsColumn
    {
        public int ExternalMetadataColumnID { get; set; }
    }

    public class IDTSExternalMetadataColumn100 : DtsColumn { }

    public class IDTSVirtualInputColumnCollection100 : DtsCollection<IDTSVirtualInputColumn100>
    {
        public IDTSVirtualInputColumn100 GetVirtualInputColumnByLineageID(int lineageID) => Items.First(a => a.LineageID == lineageID);
    }

    public class IDTSInputColumnCollection100 : DtsCollection<IDTSInputColumn100> { }

    public class IDTSOutputColumnCollection100 : DtsCollection<IDTSOutputColumn100> { }

    public class IDTSExternalMetadataColumnCollection100 : DtsCollection<IDTSExternalMetadataColumn100> { }

    /// <summary>
    /// The upstream columns that an input can use.
    /// </summary>
    public class IDTSVirtualInput100
    {
        private readonly IDTSInput100 _input;

        public IDTSVirtualInput100(IDTSInput100 input) { _input = input; }

        public IDTSVirtualInputColumnCollection100 VirtualInputColumnCollection { get; } = new IDTSVirtualInputColumnCollection100();

        /// <summary>
        /// Adds, refreshes or, for UT_IGNORED, removes the input column of that upstream column.
        /// </summary>
        public void SetUsageType(int lineageID, DTSUsageType usageType)
        {
            IDTSVirtualInputColumn100 vColumn = VirtualInputColumnCollection.GetVirtualInputColumnByLineageID(lineageID);
            IDTSInputColumn100 column = _input.InputColumnCollection.Cast<IDTSInputColumn100>().FirstOrDefault(a => a.LineageID == lineageID);
            if (usageType == DTSUsageType.UT_IGNORED)
            {
                if (column != null) _input.InputColumnCollection.RemoveObjectByID(column.ID);
                return;
            }

            column = column ?? _input.InputColumnCollection.New();
            column.Name = vColumn.Name;
            column.LineageID = lineageID;
            column.UsageType = usageType;
            column.SetDataTypeProperties(vColumn.DataType, vColumn.Length, vColumn.Precision, vColumn.Scale, vColumn.CodePage);
        }
    }

    public class IDTSInput100 : DtsObject
    {
        private IDTSVirtualInput100 _virtualInput;

        public bool HasSideEffects { get; set; }

        /// <summary>
        /// The buffer that the engine hands to this input; its handle is the input's ID.
        /// </summary>
        public int Buffer => ID;

        public IDTSInputColumnCollection100 InputColumnCollection { get; } = new IDTSInputColumnCollection100();

        public IDTSVirtualInput100 GetVirtualInput() => _virtualInput = _virtualInput ?? new IDTSVirtualInput100(this);
    }

    public class IDTSOutput100 : DtsObject
    {
        public int SynchronousInputID { get; set; }

        public bool IsSorted { get; set; }

        public bool IsErrorOut { get; set; }

        public int Buffer => ID;

        public IDTSOutputColumnCollection100 OutputColumnCollection { get; } = new IDTSOutputColumnCollection100();

        public IDTSExternalMetadataColumnCollection100 ExternalMetadataColumnCollection { get; } = new IDTSExternalMetadataColumnCollection100();
    }

    /// <summary>
    /// One event that the component fired: Error, Warning, Information or Progress.
    /// </summary>
    public record DtsEvent(string Kind, string SubComponent, string Description);

    public class IDTSComponentMetaData100 : DtsObject
    {
        public DtsCollection<IDTSInput100> InputCollection { get; } = new DtsCollection<IDTSInput100>();

        public DtsCollection<IDTSOutput100> OutputCollection { get; } = new DtsCollection<IDTSOutput100>();

        public DtsCollection<IDTSCustomProperty100> CustomPropertyCollection { get; } = new DtsCollection<IDTSCustomProperty100>();

        public DtsCollection<DtsObject> RuntimeConnectionCollection { get; } = new DtsCollection<DtsObject>();

        /// <summary>
        /// The events fired so far. The component fires them from several threads at once.
        /// </summary>
        public List<DtsEvent> Events { get; } = new List<DtsEvent>();

        /// <summary>
        /// Holds while every input column still reads a column that is upstream.
        /// </summary>
        public bool AreInputColumnsValid => InputCollection.Cast<IDTSInput100>().All(input =>
            input.InputColumnCollection.Cast<IDTSInputColumn100>().All(column =>
                input.GetVirtualInput().VirtualInputColumnCollection.Cast<IDTSVirtualInputColumn100>().Any(a => a.LineageID == column.LineageID)));

        public void FireError(int errorCode, string subComponent, string description, string helpFile, int helpContext, out bool pbCancel)
        {
            AddEvent("Error", subComponent, description);
            pbCancel = false;
        }

        public void FireWarning(int warningCode, string subComponent, string description, string helpFile, int helpContext)
        {
            AddEvent("Warning", subComponent, description);
        }

        public void FireInformation(int informationCode, string subComponent, string description, string helpFile, int helpContext, ref bool pbFireAgain)
        {
            AddEvent("Information", subComponent, description);
        }

        public void FireProgress(string progressDescription, int percentComplete, int progressCountLow, int progressCountHigh, string subComponent, ref bool pbFireAgain)
        {
            AddEvent("Progress", subComponent, $"{progressDescription} ({percentComplete}%)");
        }

        private void AddEvent(string kind, string subComponent, string description)
        {
            lock (Events)
            {
                Events.Add(new DtsEvent(kind, subComponent, description));
            }
        }
    }

    /// <summary>
    /// Finds a column in the buffer of an input (its upstream columns) or of an output (its columns), in the
    /// order that the engine lays them out.
    /// </summary>
    public class IDTSBufferManager100
    {
        private readonly IDTSComponentMetaData100 _metaData;

        public IDTSBufferManager100(IDTSComponentMetaData100 metaData) { _metaData = metaData; }

        public int FindColumnByLineageID(int hBuffer, int lineageID)
        {
            IEnumerable<DtsColumn> columns = _metaData.InputCollection.Cast<IDTSInput100>()
                .Where(a => a.Buffer == hBuffer)
                .SelectMany(a => a.GetVirtualInput().VirtualInputColumnCollection.Cast<DtsColumn>())
                .Concat(_metaData.OutputCollection.Cast<IDTSOutput100>()
                    .Where(a => a.Buffer == hBuffer)
                    .SelectMany(a => a.OutputColumnCollection.Cast<DtsColumn>()));
            return columns.Select(a => a.LineageID).ToList().IndexOf(lineageID);
        }
    }

    #endregion
}
