/*
 * Describes one command an avatar can run and turns its parameter list into a JSON-Schema-style
 * object: each parameter becomes a property with its type and description, and the required ones
 * are gathered into a list.
 */
namespace FenraLin.Api;
 
using System.Text.Json.Nodes;


/// <summary>One thing an avatar can be asked to do.</summary>
public sealed record ApiCommand(string Name, string Permission, string Description,
    IReadOnlyList<ApiParam> Params, bool Changes, Func<ApiContext, ApiArgs, Task<JsonObject>> Run,
    bool OnHost = true)
{
    public JsonObject InputSchema()
    {
        var props = new JsonObject();
        foreach (var p in Params)
        {
            var prop = new JsonObject { ["type"] = p.Type, ["description"] = p.Description };
            // An "enum" is added only when the parameter has choices, so free-form parameters stay
            // unconstrained.
            if (p.Choices != null)
                prop["enum"] = new JsonArray(p.Choices.Select(c => (JsonNode)JsonValue.Create(c)!).ToArray());
            props[p.Name] = prop;
        }

        var schema = new JsonObject { ["type"] = "object", ["properties"] = props };
        var req = Params.Where(p => p.Required).Select(p => (JsonNode)JsonValue.Create(p.Name)!).ToArray();
        // With no required parameters, the "required" key is left out altogether rather than given
        // an empty array.
        if (req.Length > 0) schema["required"] = new JsonArray(req);
        return schema;
    }
}

 
 
/// <summary>One parameter.</summary>
public sealed record ApiParam(string Name, string Type, string Description, bool Required = false, string[]? Choices = null);
