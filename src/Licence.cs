/*
 * Answers the page's licence requests by their op. Status reports whether a licence file is
 * stored. Activate posts the trimmed key and the product version to the licence server, and on a
 * success status with ok true it stores the server's whole answer as that file. Every refusal
 * comes back as an object with ok false and an error text.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Lift3D;

/// <summary>The page's licence requests. A key is only ever accepted by the maker's licence server.</summary>
internal static class Licence
{
    /// <summary>
    /// A server that stays silent for 20 seconds makes the post throw, and the catch below turns
    /// that into a refusal.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    // The maker's licence server. LIFT3D_LICENCE_SERVER points it elsewhere.
    private static string Server => Environment.GetEnvironmentVariable("LIFT3D_LICENCE_SERVER") ?? "https://licence.valnovik.app/activate";

    // Where the licence that the server accepted is kept.
    private static string Stored => Path.Combine(Program.Paths.SettingsDir, "licence.json");

    public static async Task<JsonNode> Handle(JsonObject m)
    {
        // A missing op falls to default, while an op that is not a JSON string throws out of this
        // method.
        switch (m["op"]?.GetValue<string>())
        {
            case "status":
                // Only the file's presence counts; its contents are never read.
                return new JsonObject { ["licensed"] = File.Exists(Stored) };

            case "activate":
                {
                    var key = m["key"]?.GetValue<string>()?.Trim() ?? "";
                    if (key.Length == 0) return Refused("Enter a licence key.");
                    try
                    {
                        var ask = new JsonObject { ["key"] = key, ["version"] = Program.Product.Version };
                        using var r = await Http.PostAsync(Server, new StringContent(ask.ToJsonString(), Encoding.UTF8, "application/json"));
                        var answer = JsonNode.Parse(await r.Content.ReadAsStringAsync()) as JsonObject;
                        // A body that is not JSON throws and is reported as unreachable. A JSON
                        // answer that is not an object counts as a refusal with the default
                        // reason.
                        if (!r.IsSuccessStatusCode || answer?["ok"]?.GetValue<bool>() != true)
                            return Refused(answer?["reason"]?.GetValue<string>() ?? "The licence server refused the key.");
                        Directory.CreateDirectory(Program.Paths.SettingsDir);
                        File.WriteAllText(Stored, answer.ToJsonString());
                        return new JsonObject { ["ok"] = true, ["licensed"] = true };
                    }
                    catch (Exception ex)
                    {
                        return Refused("The licence server could not be reached: " + ex.Message);
                    }
                }

            default:
                return Refused("Unknown licence request.");
        }
    }

    private static JsonObject Refused(string why) => new() { ["ok"] = false, ["error"] = why };
}
