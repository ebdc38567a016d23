// Stand-in for the SSIS runtime API (Microsoft.SqlServer.Dts.Runtime.Wrapper): column data types and the package
// variables, with only the members that the component calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.SqlServer.Dts.Runtime.Wrapper
{
    public enum DataType
    {
        DT_BOOL, DT_BYTES, DT_CY, DT_DATE, DT_DBDATE, DT_DBTIME, DT_DBTIME2, DT_DBTIMESTAMP, DT_DBTIMESTAMP2,
        DT_DBTIMESTAMPOFFSET, DT_DECIMAL, DT_FILETIME, DT_GUID, DT_I1, DT_I2, DT_I4, DT_I8, DT_IMAGE, DT_NTEXT,
        DT_NUMERIC, DT_R4, DT_R8, DT_STR, DT_TEXT, DT_UI1, DT_UI2, DT_UI4, DT_UI8, DT_WSTR
    }

    public class IDTSVariable100
    {
        public string QualifiedName { get; set; }

        public object Value { get; set; }
    }

    /// <summary>
    /// The variables locked by one GetVariables call.
    /// </summary>
    public class IDTSVariables100 : IEnumerable
    {
        private readonly List<IDTSVariable100> _variables;

        public IDTSVariables100(List<IDTSVariable100> variables) { _variables = variables; }

        public void Unlock() => _variables.Clear();

        public IEnumerator GetEnumerator() => _variables.GetEnumerator();
    }

    /// <summary>
    /// Hands out the package's variables by name, such as "System::ClusterID". Locking one that the package
    /// does not have throws.
    /// </summary>
    public class IDTSVariableDispenser100
    {
        private readonly Dictionary<string, object> _packageVariables;
        private readonly List<IDTSVariable100> _locked = new List<IDTSVariable100>();

        public IDTSVariableDispenser100(Dictionary<string, object> packageVariables) { _packageVariables = packageVariables; }

        public void LockForRead(string variable)
        {
            if (!_packageVariables.TryGetValue(variable, out object value))
            {
                throw new ArgumentException($"The variable \"{variable}\" was not found.");
            }
            _locked.Add(new IDTSVariable100 { QualifiedName = variable, Value = value });
        }

        public void GetVariables(out IDTSVariables100 variables)
        {
            variables = new IDTSVariables100(_locked.ToList());
            _locked.Clear();
        }
    }
}
