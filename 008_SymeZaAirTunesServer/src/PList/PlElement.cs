/*
 * Contract for a named element that converts to and from a string.
 */
using System;

namespace SymeZa.AirTunes.Server.PList {
    public interface PLElement {
        String ElementName { get; }
        String ElementString { get; }
        void Parse (String value);
    }
}
