namespace Quatetec.Encryption
{
  /// <summary>
  /// The header of an Encrypted Container.
  /// </summary>
  public struct ENCRYPTED_CONTAINER_HEADER
  {
    /// <summary>
    /// This is a value type, so copying a header copies the array references, not the arrays.
    /// </summary>
    public byte[] magic;
    public int flags;
    public int headersize;
    public int realdatasize;
    public int rounds;
    public byte[] salt;
    public byte[] iv;
    public byte[] verifier;
    public byte[] keydeviceguid;    
  }
}
