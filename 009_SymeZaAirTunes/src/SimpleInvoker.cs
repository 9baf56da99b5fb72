namespace SymeZa.AirTunes
{
    /// <summary>
    /// Wrapper for serialized simple calls made on the background thread
    /// </summary>
    delegate void SimpleInvoker();
}
