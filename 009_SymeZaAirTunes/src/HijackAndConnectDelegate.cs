namespace SymeZa.AirTunes
{
    /// <summary>
    /// delegate the client must provide to take ownership
    /// of the remote speaker. The callee must return promptly.
    /// Once the hijack event occurs the client may connect and/or
    /// send controls at its leisure.
    /// If an error occurs the mSpeaker object will always be NULL
    /// </summary>
    /// <param name="speaker">
    /// A speaker object that the client may connect with.
    /// </param>
    public delegate void HijackAndConnectDelegate(Speaker speaker);
}
