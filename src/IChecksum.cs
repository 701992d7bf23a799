/// <summary>
/// Folds count bytes from offset into a running checksum, returning the new value.
/// </summary>
internal interface IChecksum
{
    long Update(long checksum, byte[] buffer, int offset, int count);
}
