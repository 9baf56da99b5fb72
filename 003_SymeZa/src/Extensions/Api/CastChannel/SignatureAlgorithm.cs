using pbr = global::Google.Protobuf.Reflection;

namespace Extensions.Api.CastChannel {
  #region Enums
  /// <summary>
  /// Describes what digital signature algorithm should be used to calculate
  /// signature_bytes of the DeviceAuthMessage.
  /// </summary>
  public enum SignatureAlgorithm {
    /// <summary>
    /// Unspecified, default to RSASSA_PKCS1v15.
    /// </summary>
    [pbr::OriginalName("UNSPECIFIED")] Unspecified = 0,
    /// <summary>
    /// Use RSASSA-PKCS1-v1_5 with SHA-1.
    /// </summary>
    [pbr::OriginalName("RSASSA_PKCS1v15")] RsassaPkcs1V15 = 1,
    /// <summary>
    /// Use RSASSA-PSS with SHA-256.
    /// </summary>
    [pbr::OriginalName("RSASSA_PSS")] RsassaPss = 2,
  }
  #endregion
}
