namespace Melmedex.DataModel.Core
{
    /// <summary>
    /// Sort direction.
    /// </summary>
    public enum SortOrder
    {
        Ascending,
        Descending
    }

    /// <summary>
    /// Naming convention for user data model.
    /// </summary>
    public enum ConventionType
    {
        Standard,
        AssemblyQualifiedName
    }
}
