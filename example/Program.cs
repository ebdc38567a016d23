using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.SqlServer.Dts.Pipeline.Wrapper;
using Microsoft.SqlServer.Dts.Runtime.Wrapper;
using SsisStandIn;

namespace obravia.heddaDomainCleansing.Example
{
    /// <summary>
    /// Does the host's part for one CSV file: its header names the columns, each DT_WSTR 255. The arguments
    /// after the file set the component's custom properties as Name=Value.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("Usage: dotnet run --project example -- FILE.csv [Property=Value ...]");
                return 2;
            }

            // Blank lines are dropped, so the header is the first non-empty line and no empty row
            // is executed.
            string[] lines = File.ReadAllLines(args[0]).Where(a => a.Length > 0).ToArray();
            DataFlowHost host = new DataFlowHost(new HeddaDomainCleansing(), "Domain Cleansing");
            foreach (string argument in args.Skip(1))
            {
                // Splits at the first '=', so A=B=C sets property A to B=C; a name the collection
                // lacks throws.
                int split = argument.IndexOf('=');
                host.MetaData.CustomPropertyCollection[argument.Substring(0, split)].Value = argument.Substring(split + 1);
            }
            host.AttachInput(lines[0].Split(',').Select(a => (a, DataType.DT_WSTR, 255)).ToArray());

            DTSValidationStatus status = host.Validate();
            // Each data line becomes one row of strings in header order, which is the order of the
            // virtual columns that Execute expects.
            Dictionary<string, List<object[]>> outputs = status == DTSValidationStatus.VS_ISVALID
                ? host.Execute(lines.Skip(1).Select(a => a.Split(',').Cast<object>().ToArray()))
                : new Dictionary<string, List<object[]>>();

            Console.WriteLine($"Validate: {status}");
            foreach (DtsEvent item in host.MetaData.Events)
            {
                Console.WriteLine($"{item.Kind}: {item.Description}");
            }
            foreach (var output in outputs)
            {
                IDTSOutput100 metaData = host.MetaData.OutputCollection[output.Key];
                Console.WriteLine();
                Console.WriteLine($"{output.Key}: {output.Value.Count} rows");
                Console.WriteLine(string.Join(" | ", metaData.OutputColumnCollection.Cast<IDTSOutputColumn100>().Select(a => a.Name)));
                foreach (object[] row in output.Value)
                {
                    // A null value is printed as NULL.
                    Console.WriteLine(string.Join(" | ", row.Select(a => a ?? "NULL")));
                }
            }
            return status == DTSValidationStatus.VS_ISVALID ? 0 : 1;
        }
    }
}
