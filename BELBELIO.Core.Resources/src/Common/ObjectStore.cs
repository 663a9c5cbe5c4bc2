/*
 * Holds objects in one process-wide dictionary whose keys ignore case, so "Config" and "config"
 * name the same entry. Every read and write takes the same lock. No method throws on bad input;
 * each reports Invalid, Missing or Success through a ServiceResult whose message names the key.
 */
using BELBELIO.Core.Resources.Models;

namespace BELBELIO.Core.Resources.Common;

public static class ObjectStore
{
    private static readonly object _lock = new();
    private static readonly Dictionary<string, object> _store = new(
        StringComparer.OrdinalIgnoreCase);

    public static ServiceResult<object> Set(string key, object value)
    {
        if (string.IsNullOrEmpty(key))
            return new(ResultStatus.Invalid, null, "An object key is required.");

        if (value is null)
            return new(ResultStatus.Invalid, null, "An object value is required.");

        lock (_lock)
        {
            // Replaces any value already stored under the key. Null values are refused above, so
            // stored values are never null.
            _store[key] = value;
            return new(ResultStatus.Success, null, $"Stored object '{key}'.");
        }
    }

    public static ServiceResult<T> Get<T>(string key) where T : class
    {
        if (string.IsNullOrEmpty(key))
            return new(ResultStatus.Invalid, null, "An object key is required.");

        lock (_lock)
        {
            if (!_store.TryGetValue(key, out var value))
                return new(ResultStatus.Missing, null, $"Object '{key}' was not found.");

            // A value of another type yields Invalid with null data rather than Missing, so
            // callers can tell a wrong type from an absent key.
            if (value is not T typedValue)
                return new(ResultStatus.Invalid, null, $"Object '{key}' is not of type {typeof(T).Name}.");

            return new(ResultStatus.Success, typedValue, $"Found object '{key}'.");
        }
    }

    public static ServiceResult<T> TryGet<T>(string key, out T? value) where T : class
    {
        var result = Get<T>(key);
        // value is null whenever the status is not Success.
        value = result.Data;
        return result;
    }

    public static ServiceResult<object> Get(string key)
    {
        // Stored values are never null, so every present key matches object. Apart from Invalid
        // for an empty key, this returns only Missing or Success.
        return Get<object>(key);
    }

    public static ServiceResult<bool> Exists(string key)
    {
        if (string.IsNullOrEmpty(key))
            return new(ResultStatus.Invalid, false, "An object key is required.");

        lock (_lock)
        {
            return _store.ContainsKey(key)
                ? new(ResultStatus.Success, true, $"Object '{key}' exists.")
                : new(ResultStatus.Missing, false, $"Object '{key}' was not found.");
        }
    }

    public static ServiceResult<object> Remove(string key)
    {
        if (string.IsNullOrEmpty(key))
            return new(ResultStatus.Invalid, null, "An object key is required.");

        lock (_lock)
        {
            // An absent key makes Remove return false, which maps to Missing rather than an error.
            return _store.Remove(key)
                ? new(ResultStatus.Success, null, $"Removed object '{key}'.")
                : new(ResultStatus.Missing, null, $"Object '{key}' was not found.");
        }
    }

    public static ServiceResult<object> Clear()
    {
        lock (_lock)
        {
            _store.Clear();
            return new(ResultStatus.Success, null, "Cleared all shared objects.");
        }
    }

    public static ServiceResult<IReadOnlyDictionary<string, object>> GetAll()
    {
        lock (_lock)
        {
            // The returned view wraps a copy taken under the lock, so a caller can walk it while
            // other calls Set, Remove or Clear.
            return new(ResultStatus.Success, new Dictionary<string, object>(_store, _store.Comparer).AsReadOnly(), "Retrieved all shared objects.");
        }
    }
}
