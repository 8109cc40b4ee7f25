namespace WarrantyObjectChecker
{
    /// <summary>
    /// A yes/no condition that Main tests, such as AttachedDevicesPassEOSDate.
    /// </summary>
    internal interface ICheck
    {
        bool Check();
    }
}
