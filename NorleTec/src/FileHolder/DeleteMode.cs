namespace FileHolder
{
    /// <summary>
    /// How a monitor removes an archive after unpacking it.
    /// </summary>
    public enum DeleteMode
    {
        Permanent,
        Recycle,
        Custom
    }
}
