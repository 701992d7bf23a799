/// <summary>
/// Three archive modes: None, Standard and Extended, valued zero to two.
/// </summary>
internal enum ArchiveMode
{
    None = 0,
    Standard = 1,
    Extended = 2,
}
