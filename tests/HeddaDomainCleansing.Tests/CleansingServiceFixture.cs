/*
 * Starts the cleansing web service in-process once for the xUnit "Service" collection and builds
 * data-flow hosts wired to it. The constructor lets the OS pick a free loopback port and reads the
 * bound address back from the app's URLs. Dispose stops the service once the collection's tests
 * are done. NewHost points a fresh component at that service, applies the default and caller
 * settings, attaches three string columns and validates, so the host returned already has its
 * result columns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.SqlServer.Dts.Runtime.Wrapper;
using SsisStandIn;
using Xunit;

namespace obravia.heddaDomainCleansing.Tests
{
    /// <summary>
    /// The cleansing service replacement, started in-process on a free loopback port with an API key.
    /// </summary>
    public sealed class CleansingServiceFixture : IDisposable
    {
        public const string ApiKey = "test-key";

        private readonly WebApplication _app;

        public CleansingServiceFixture()
        {
            // Port 0 lets the OS choose a free port, and Warning-level logging keeps test output
            // quiet.
            _app = CleansingService.Program.Build(new[] { "--urls", "http://127.0.0.1:0", "--ApiKey", ApiKey, "--Logging:LogLevel:Default=Warning" });
            // A constructor cannot await, and Url below is only known once the server has started,
            // so the start is waited on here.
            _app.StartAsync().GetAwaiter().GetResult();
            Url = _app.Urls.First();
        }

        public string Url { get; }

        /// <summary>
        /// A component on the Customers knowledge base, designed for the upstream columns Name, City and Country.
        /// </summary>
        public DataFlowHost NewHost(string mappingValues, string outputColumnValues, params (string Name, object Value)[] properties)
        {
            DataFlowHost host = new DataFlowHost(new HeddaDomainCleansing(), "Domain Cleansing");
            var settings = new (string Name, object Value)[]
            {
                ("ServiceUrl", Url), ("ServiceApiKey", ApiKey), ("KnowledgeBase", "Customers"), ("Run", "test"), ("Threshold", 80),
                ("MappingValues", mappingValues), ("OutputColumnValues", outputColumnValues)
            };
            // Caller properties come after the defaults, so a repeated name wins; for example
            // ("Threshold", null) replaces the default 80.
            foreach (var (name, value) in settings.Concat(properties))
            {
                host.MetaData.CustomPropertyCollection[name].Value = value;
            }
            host.AttachInput(("Name", DataType.DT_WSTR, 255), ("City", DataType.DT_WSTR, 255), ("Country", DataType.DT_WSTR, 255));
            // Validating here rebuilds the output metadata, so Execute can be called on the
            // returned host without further setup.
            host.Validate();
            return host;
        }

        public static object[] Row(string name, string city, string country) => new object[] { name, city, country };

        /// <summary>
        /// Reads column 0, which is the name passed first to Row.
        /// </summary>
        public static IEnumerable<string> Names(List<object[]> rows) => rows.Select(a => (string)a[0]);

        public void Dispose() => _app.StopAsync().GetAwaiter().GetResult();
    }

    /// <summary>
    /// Every class tagged [Collection("Service")] shares one fixture instance, so the service is
    /// started once for all of them.
    /// </summary>
    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<CleansingServiceFixture> { }
}
