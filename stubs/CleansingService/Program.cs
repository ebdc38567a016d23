// A small working replacement of the remote cleansing REST service that the component calls. It serves the
// knowledge bases of knowledgebases.json beside it. Start it with --urls http://127.0.0.1:PORT, and with
// --ApiKey KEY to answer 401 to a request whose api-key header differs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace obravia.heddaDomainCleansing.CleansingService
{
    public static class Program
    {
        public static void Main(string[] args) => Build(args).Run();

        public static WebApplication Build(string[] args)
        {
            WebApplication app = WebApplication.CreateBuilder(args).Build();
            List<KnowledgebaseData> knowledgebases = JsonSerializer.Deserialize<List<KnowledgebaseData>>(
                File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "knowledgebases.json")),
                new JsonSerializerOptions(JsonSerializerDefaults.Web));
            List<DomainData> domains = knowledgebases.SelectMany(a => a.Domains).ToList();

            string apiKey = app.Configuration["ApiKey"];
            if (!string.IsNullOrEmpty(apiKey))
            {
                app.Use(async (context, next) =>
                {
                    if (context.Request.Headers["api-key"] != apiKey)
                    {
                        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                        return;
                    }
                    await next();
                });
            }

            app.MapGet("/Knowledgebase/{name}", (string name) =>
                knowledgebases.FirstOrDefault(a => a.Name == name) is KnowledgebaseData kb
                    ? Results.Ok(new KnowledgebaseModel { KnowledgebaseId = kb.KnowledgebaseId, Name = kb.Name, Description = kb.Description, Version = kb.Version })
                    : Results.NotFound());

            app.MapGet("/KnowledgeBase/{knowledgebaseId:int}/Domain/{name}", (int knowledgebaseId, string name) =>
                knowledgebases.FirstOrDefault(a => a.KnowledgebaseId == knowledgebaseId)?.Domains.FirstOrDefault(a => a.Name == name) is DomainData domain
                    ? Results.Ok(domain.DomainId)
                    : Results.NotFound());

            app.MapPost("/Domain/{id:int}/Validate", (int id, int threshold, [FromBody] string[] values) =>
                domains.FirstOrDefault(a => a.DomainId == id && !a.IsCompositeDomain) is DomainData domain
                    ? Results.Ok(values.Select(a => domain.Validate(a, threshold)).ToList())
                    : Results.NotFound());

            app.MapPost("/CompositeDomain/{id:int}/Validate", (int id, CompositeDomainValidateValues body) =>
            {
                DomainData composite = domains.FirstOrDefault(a => a.DomainId == id && a.IsCompositeDomain);
                if (composite == null)
                {
                    return Results.NotFound();
                }
                List<DomainData> knowledgebaseDomains = knowledgebases.First(kb => kb.Domains.Contains(composite)).Domains;
                List<DomainData> members = composite.IncludedDomainNames.Select(name => knowledgebaseDomains.First(a => a.Name == name)).ToList();
                if (body.CompositeDomainDataRows.Any(row => row.DomainValuePairs.Any(pair => members.All(a => a.DomainId != pair.DomainId))))
                {
                    return Results.BadRequest($"A value is not for a member domain of {composite.Name}.");
                }
                return Results.Ok(body.CompositeDomainDataRows.Select(row => ValidateRow(composite, members, row)).ToList());
            });

            return app;
        }

        /// <summary>
        /// Judges each member value without a threshold; the row is valid when all of them are and, where the
        /// composite lists combinations, the corrected values form one of them.
        /// </summary>
        private static ServiceValidationCompleteCDModel ValidateRow(DomainData composite, List<DomainData> members, CompositeDomainDataRow row)
        {
            List<(DomainData Domain, DomainValuePair Pair, ServiceValidationModel Result)> results = row.DomainValuePairs
                .Select(pair =>
                {
                    DomainData domain = members.First(a => a.DomainId == pair.DomainId);
                    return (domain, pair, domain.Validate(pair.Value, null));
                })
                .ToList();
            List<string> notValid = results.Where(a => a.Result.ValidationStatusText != "Valid")
                .Select(a => $"{a.Domain.Name} is {a.Result.ValidationStatusText}.")
                .ToList();
            List<string> combination = composite.IncludedDomainNames
                .Select(name => results.Where(a => a.Domain.Name == name).Select(a => a.Result.ValidatedValue).FirstOrDefault())
                .ToList();
            if (notValid.Count == 0 && composite.Combinations.Count > 0 &&
                !composite.Combinations.Any(a => a.SequenceEqual(combination, StringComparer.OrdinalIgnoreCase)))
            {
                notValid.Add($"The combination {string.Join(", ", combination)} is not listed.");
            }

            return new ServiceValidationCompleteCDModel
            {
                OutputValue = string.Join(" ", results.Select(a => a.Result.ValidatedValue)),
                Description = notValid.Count == 0 ? null : string.Join(" ", notValid),
                IsValid = notValid.Count == 0,
                InputColumnValidationResults = results.Select(a => new ServiceValidationCDModel
                {
                    InputValue = a.Pair.Value,
                    OutputValue = a.Result.ValidatedValue,
                    Description = $"{a.Result.StatusText}, {a.Result.ValidationStatusText}",
                    IsValid = a.Result.ValidationStatusText == "Valid",
                    Threshold = a.Result.Threshold
                }).ToList()
            };
        }
    }
}
