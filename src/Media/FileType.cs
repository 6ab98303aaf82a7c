namespace App.Media
{
    /// <summary>
    /// The kind of a media item, from the "t" element of the phone's metadata.
    /// </summary>
    public enum FileType
    {
        None,
        Photo,
        Video,
        Audio,
    }
}
