/*
 * Runs the component against the shared in-process service and checks which rows reach each
 * output. Each test builds a host through the fixture, feeds rows to Execute and gets back a map
 * from output name to rows. Each row holds the upstream values followed by the result columns. The
 * tests cover batching with parallel requests, statuses without a threshold, routing to the Error,
 * Invalid and New outputs, outputs with no path downstream, and composite domains. They also cover
 * service failures reported as error events and direct calls to the REST helper.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;
using static obravia.heddaDomainCleansing.Tests.CleansingServiceFixture;

namespace obravia.heddaDomainCleansing.Tests
{
    /// <summary>
    /// Run time against the service replacement.
    /// </summary>
    [Collection("Service")]
    public class RunTimeTests
    {
        private readonly CleansingServiceFixture _service;

        public RunTimeTests(CleansingServiceFixture service) { _service = service; }

        [Fact]
        public void EveryRowOfSeveralBatchesKeepsItsOwnResult()
        {
            // Each mapping entry is separated by ';' and has four '|' fields; here the third is
            // empty, while the composite test fills it with Address.
            var host = _service.NewHost(
                "Country|Country||false;City|City||false",
                "Country|ValidatedValue|CountryClean;Country|ValidatedValueId|CountryId;Country|Threshold|CountryScore;City|ValidatedValue|CityClean",
                ("BatchSize", 2), ("NumberParrallelExecutions", 2));

            var standard = host.Execute(new[]
            {
                Row("Anna", "Berlin", "Germany"), Row("Ben", "Muenchen", "DE"), Row("Carla", "wien", "Germny"),
                Row("Dora", "Paris", "FR"), Row("Emil", "Zurich", "switzerland")
            })["Standard Output"];

            // Each line is Name, City and Country followed by CountryClean, CountryId,
            // CountryScore and CityClean; for example DE becomes Germany with id 1 and score
            // 14.29, and Muenchen becomes Munich.
            Assert.Equal(new[]
            {
                "Anna Berlin Germany Germany 1 100 Berlin",
                "Ben Muenchen DE Germany 1 14.29 Munich",
                "Carla wien Germny Germany 1 85.71 Vienna",
                "Dora Paris FR France 4 33.33 Paris",
                "Emil Zurich switzerland Switzerland 3 100 Zurich"
            }, standard.Select(a => string.Join(" ", a)));
        }

        [Fact]
        public void WithoutAThresholdUnknownAndBlankValuesStayNewWhileASynonymIsCorrected()
        {
            // Passing null for Threshold overrides the fixture's default of 80.
            var host = _service.NewHost("Country|Country||false", "Country|ValidatedValue|CountryClean;Country|StatusText|CountryStatus", ("Threshold", null));

            var standard = host.Execute(new[] { Row("Carla", "Vienna", "Germny"), Row("Dario", "Zurich", ""), Row("Ben", "Muenchen", "DE") })["Standard Output"];

            // The blank country gives an empty CountryClean, so joining "", "" and New leaves
            // three spaces after Zurich. The unknown Germny keeps its own value, while DE is
            // corrected to Germany.
            Assert.Equal(new[] { "Carla Vienna Germny Germny New", "Dario Zurich   New", "Ben Muenchen DE Germany Corrected" },
                standard.Select(a => string.Join(" ", a)));
        }

        [Fact]
        public void RowsAreRoutedByTheirResultWhereThatOutputIsOn()
        {
            const string columns = "Country|ValidatedValue|CountryClean;Country|StatusText|CountryStatus;Country|ValidationStatusText|CountryValidation";
            var rows = new[] { Row("Anna", "Berlin", "Germany"), Row("Dario", "Zurich", ""), Row("Emma", "Paris", "Atlantis"), Row("Finn", "Berlin", "N/A") };

            // All three extra outputs are switched on.
            var outputs = _service.NewHost("Country|Country||false", columns, ("OutputToError", true), ("OutputToInvalid", true), ("OutputToNew", true)).Execute(rows);
            Assert.Equal(new[] { "Anna" }, Names(outputs["Standard Output"]));
            Assert.Equal(new[] { "Dario" }, Names(outputs["Error Output"]));
            Assert.Equal(new[] { "Finn" }, Names(outputs["Invalid Output"]));
            // Dario goes to both Error and New, so one row can be written to more than one output.
            Assert.Equal(new[] { "Dario", "Emma", "Finn" }, Names(outputs["New Output"]));

            // With every flag off, all rows stay in Standard Output in input order.
            Assert.Equal(Names(rows.ToList()), Names(_service.NewHost("Country|Country||false", columns).Execute(rows)["Standard Output"]));

            // With only an id column a new value has no result, and its row is written nowhere.
            var idOnly = _service.NewHost("Country|Country||false", "Country|ValidatedValueId|CountryId", ("OutputToNew", true)).Execute(rows);
            // Only Anna gets an id; the other three rows appear neither here nor in New Output.
            Assert.Equal(new[] { "Anna" }, Names(idOnly["Standard Output"]));
            Assert.Empty(idOnly["New Output"]);
        }

        [Fact]
        public void ARowKeepsTheRouteOfAnyOfItsDomainsAndGoesToErrorOutputOnlyWhenAlsoInvalid()
        {
            var host = _service.NewHost("Country|Country||false;City|City||false",
                "Country|StatusText|CountryStatus;Country|ValidationStatusText|CountryValidation;City|StatusText|CityStatus;City|ValidationStatusText|CityValidation",
                ("OutputToError", true), ("OutputToInvalid", true), ("OutputToNew", true));

            var outputs = host.Execute(new[]
            {
                Row("Anna", "Berlin", "Germany"), Row("Dario", "Zurich", ""), Row("Emma", "Paris", "Atlantis"), Row("Finn", "Berlin", "N/A"),
                Row("Hugo", "N/A", "")
            });

            Assert.Equal(new[] { "Anna" }, Names(outputs["Standard Output"]));
            // Hugo, with City N/A and a blank Country, lands in Error with Dario and not in
            // Invalid, while Finn, whose only odd value is Country N/A, lands in Invalid.
            Assert.Equal(new[] { "Dario", "Hugo" }, Names(outputs["Error Output"]));
            Assert.Equal(new[] { "Finn" }, Names(outputs["Invalid Output"]));
            Assert.Equal(new[] { "Dario", "Emma", "Finn", "Hugo" }, Names(outputs["New Output"]));
        }

        [Fact]
        public void AnOutputWithNoPathDownstreamGetsNoRowsWhileTheOthersGetTheirsAndEnd()
        {
            var host = _service.NewHost("Country|Country||false", "Country|ValidatedValue|CountryClean;Country|ValidationStatusText|CountryValidation", ("OutputToError", true));
            var rows = new[] { Row("Anna", "Berlin", "Germany"), Row("Dario", "Zurich", "") };

            // The second argument names an output with no downstream path. That output gets
            // nothing, the other output still gets its rows, and Execute returns.
            Assert.Equal(new[] { "Anna" }, Names(host.Execute(rows, "Error Output")["Standard Output"]));
            Assert.Equal(new[] { "Dario" }, Names(host.Execute(rows, "Standard Output")["Error Output"]));
        }

        [Fact]
        public void CompositeRowsFillTheCompositeAndMemberColumnsAndUnlistedCombinationsAreInvalid()
        {
            // Both columns map into the composite Address. The results ask for the composite's
            // IsValid and OutputValue plus values of the members.
            var host = _service.NewHost(
                "City|City|Address|true;Country|Country|Address|true",
                "Address|IsValid|AddressValid;Address|OutputValue|Address;Country|OutputValue|CountryClean;City|IsValid|CityValid",
                ("BatchSize", 2), ("OutputToInvalid", true));

            // BatchSize 2 splits the four rows into two batches.
            var outputs = host.Execute(new[] { Row("Anna", "Berlin", "Germany"), Row("Ben", "Muenchen", "de"), Row("Gina", "Vienna", "Germany"), Row("Finn", "Berlin", "N/A") });

            // Seven columns are joined: Name, City, Country, AddressValid, Address, CountryClean
            // and CityValid. Address holds the two members together, so Ben's row shows "Munich
            // Germany" in that column.
            Assert.Equal(new[] { "Anna Berlin Germany True Berlin Germany Germany True", "Ben Muenchen de True Munich Germany Germany True" },
                outputs["Standard Output"].Select(a => string.Join(" ", a)));
            // The member's IsValid true, later in the row, keeps the composite's false.
            Assert.Equal(new[] { "Gina Vienna Germany False Vienna Germany Germany True", "Finn Berlin N/A False Berlin N/A N/A True" },
                outputs["Invalid Output"].Select(a => string.Join(" ", a)));

            // With no rows there is no first row to give the members' order, and the outputs still end.
            Assert.Empty(host.Execute(new object[0][])["Invalid Output"]);
        }

        [Fact]
        public void ServiceFailuresEndInErrorEventsAndNoCleansedRows()
        {
            // Binding to port 0 and stopping at once yields a local port with nothing listening,
            // so the connection is refused.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string closedUrl = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
            listener.Stop();

            // Each case overrides one property; the third value is the text expected in the error
            // event.
            foreach (var (property, value, answer) in new[] { ("ServiceApiKey", "wrong-key", "\"Unauthorized\""), ("KnowledgeBase", "Suppliers", "\"NotFound\""), ("ServiceUrl", closedUrl, "Connection refused") })
            {
                var host = _service.NewHost("Country|Country||false", "Country|ValidatedValue|CountryClean", (property, value));

                var outputs = host.Execute(new[] { Row("Anna", "Berlin", "Germany") });

                // After a failed call no cleansed row reaches Standard Output.
                Assert.Empty(outputs["Standard Output"]);
                Assert.Contains(host.MetaData.Events, a => a.Kind == "Error" && a.Description.Contains(answer));
            }
        }

        [Fact]
        public async Task RestRequestsCarryTheirHeadersAndBodyAndABlankUrlIsRefusedLocally()
        {
            // A blank URL, or a null method, comes back as a 400 response rather than an
            // exception.
            Assert.Equal(HttpStatusCode.BadRequest, RESTService.SendRequestToREST(HttpMethod.Get, " ", null, null, null).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await RESTService.SendRequestToRESTAsync(null, _service.Url, null, null, null)).StatusCode);

            // Two extra slashes are added to the base before FormatUrl, and the request below
            // still has to reach the endpoint and succeed.
            string url = RESTService.FormatUrl(_service.Url + "//") + "/Domain/11/Validate?run=test&threshold=80";
            var headers = new Dictionary<string, string> { { "api-key", ApiKey } };
            // The body is a JSON array of values to validate, and the api-key goes in the headers
            // dictionary.
            HttpResponseMessage response = await RESTService.SendRequestToRESTAsync(HttpMethod.Post, url, "[\"DE\"]", "token", headers);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Contains("\"validatedValue\":\"Germany\"", await response.Content.ReadAsStringAsync());

            // The same call with a token but no headers is refused with 401, so the key only takes
            // effect through the headers.
            Assert.Equal(HttpStatusCode.Unauthorized, RESTService.SendRequestToREST(HttpMethod.Post, url, "[\"DE\"]", "token", null).StatusCode);
        }
    }
}
