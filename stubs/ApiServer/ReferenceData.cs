// Replacement for the office API server's reference data (law codes, useful phones): read from
// referencedata.json at start; rows carry updated_at / deleted_at, hard deletions are listed by uuid.
using System.Text.Json.Nodes;

namespace ApiServer;

public sealed class ReferenceData
{
    private readonly Store _store;
    private readonly Dictionary<string, List<JsonObject>> _rows = new();
    private readonly Dictionary<string, List<string>> _hardDeleted = new();

    public ReferenceData(Store store, string path)
    {
        _store = store;
        var root = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
        foreach (var (entity, rows) in root)
        {
            var list = new List<JsonObject>();
            int id = 0;
            foreach (var row in rows!.AsArray())
            {
                var obj = row!.AsObject().DeepClone().AsObject();
                obj["id"] = ++id;
                obj["uuid"] ??= Guid.NewGuid().ToString();
                obj["updated_at"] = Store.Format(store.NextStamp());
                obj["deleted_at"] = null;
                list.Add(obj);
            }
            _rows[entity] = list;
            _hardDeleted[entity] = new List<string>();
        }
    }

    public JsonArray Changes(string entity, DateTimeOffset? updatedAfter)
    {
        lock (_store.Gate)
            return new JsonArray(_rows[entity]
                .Where(r => updatedAfter is null || DateTimeOffset.Parse((string)r["updated_at"]!) > updatedAfter)
                .Select(r => (JsonNode)r.DeepClone())
                .ToArray());
    }

    public JsonArray HardDeleted(string entity)
    {
        lock (_store.Gate) return new JsonArray(_hardDeleted[entity].Select(u => (JsonNode)JsonValue.Create(u)!).ToArray());
    }

    public JsonObject Find(string entity, Func<JsonObject, bool> match)
    {
        lock (_store.Gate) return _rows[entity].First(match);
    }

    /// <summary>Edits a row (the office's master data changing).</summary>
    public void Update(string entity, string uuid, string field, string value)
    {
        lock (_store.Gate)
        {
            var row = _rows[entity].First(r => (string?)r["uuid"] == uuid);
            row[field] = value;
            row["updated_at"] = Store.Format(_store.NextStamp());
        }
    }

    public void SoftDelete(string entity, string uuid)
    {
        lock (_store.Gate)
        {
            var row = _rows[entity].First(r => (string?)r["uuid"] == uuid);
            var stamp = Store.Format(_store.NextStamp());
            row["updated_at"] = stamp;
            row["deleted_at"] = stamp;
        }
    }

    public void HardDelete(string entity, string uuid)
    {
        lock (_store.Gate)
        {
            _rows[entity].RemoveAll(r => (string?)r["uuid"] == uuid);
            _hardDeleted[entity].Add(uuid);
        }
    }
}
