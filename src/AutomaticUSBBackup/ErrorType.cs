namespace AutomaticUSBBackup
{
    /// <summary>
    /// The values 0, 1 and 2 come from the declaration order, so reordering changes what stored or
    /// compared values mean.
    /// </summary>
    public enum ErrorType { None, Error, Warning} //do not reorder
}
