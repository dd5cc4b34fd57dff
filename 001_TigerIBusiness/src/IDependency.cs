namespace Tiger.IBusiness
{
    /// <summary>
    /// Marker for services the host registers with Autofac by convention, as their interfaces.
    /// </summary>
    public interface IDependency
    {
    }
}
