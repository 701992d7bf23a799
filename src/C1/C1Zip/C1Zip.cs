namespace C1.C1Zip
{
    /// <summary>
    /// Specifies a compression level.
    /// </summary>
    public enum CompressionLevelEnum
    {
        // Summary:
        //     No compression.
        NoCompression = 0,
        //
        // Summary:
        //     Best compression speed.
        BestSpeed = 1,
        //
        // Summary:
        //     Best compression.
        BestCompression = 9,
        //
        // Summary:
        //     Default compression level.
        DefaultCompression = -1,
    }
    // Represents a method that handles the ZipProgress event.
    //
    // Parameters:	 
    //   e:
    //     zip progress event args.
    public delegate void ZipProgressEventHandler(object sender, ZipProgressEventArgs e);
}
