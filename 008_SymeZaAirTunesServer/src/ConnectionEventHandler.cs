namespace SymeZa.AirTunes.Server {
    /// <summary>
    /// Handler shape taking the sender and a ConnectionEventArgs instance.
    /// </summary>
    public delegate void ConnectionEventHandler (object sender, ConnectionEventArgs e);
}
