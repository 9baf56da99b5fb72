/*
 * Returns the stored value for a key, or default(TValue) when the key is absent, because
 * TryGetValue sets its out argument to default on a miss.
 */
using System.Collections.Generic;

namespace SymeZa.Epidermis
{
    public static class DictionaryExtensions
    {
        public static TValue GetValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
        {
            TValue val;
            dictionary.TryGetValue(key, out val);
            return val;
        }
    }
}
